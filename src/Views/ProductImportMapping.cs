using System;
using System.Collections.Generic;
using System.ComponentModel;
using QuaneZa.Models;

namespace QuaneZa.Views
{
    /// <summary>
    /// One row of the mapping step: a target field, the spreadsheet column chosen for
    /// it and a sample value from that column.
    /// </summary>
    public sealed class MappingRow : INotifyPropertyChanged
    {
        private readonly Func<int, string> _sampleProvider;
        private ColumnOption _selected;

        public MappingRow(ImportField field, string label, string hint, bool required,
            IReadOnlyList<ColumnOption> options, ColumnOption selected, Func<int, string> sampleProvider)
        {
            Field = field;
            Label = label;
            Hint = hint;
            Required = required;
            Options = options;
            _sampleProvider = sampleProvider;
            _selected = selected;
            // A negative index means no column, so there is no sample to look up and the provider
            // is never called with it.
            Sample = selected.Index < 0 ? string.Empty : sampleProvider(selected.Index);
        }

        public ImportField Field { get; }
        public string Label { get; }
        public string Hint { get; }
        public bool Required { get; }
        public string RequiredMark => Required ? " *" : string.Empty;
        public IReadOnlyList<ColumnOption> Options { get; }
        public bool IsMissing => Required && _selected.Index < 0;

        public ColumnOption Selected
        {
            get => _selected;
            set
            {
                // Null is ignored, which can come from the combo box while its items are replaced,
                // so the current mapping is kept.
                if (value is null || value == _selected) return;
                _selected = value;
                // Sample is set before any notice goes out so listeners to Selected already read
                // the matching sample.
                Sample = _selected.Index < 0 ? string.Empty : _sampleProvider(_selected.Index);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Sample)));
                // IsMissing depends on the selection, so it is raised here; it has no setter of
                // its own.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMissing)));
            }
        }

        public string Sample { get; private set; } = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>An entry of the mapping combo box: either a column or no column at all.</summary>
    public sealed class ColumnOption
    {
        public ColumnOption(int index, string display)
        {
            Index = index;
            Display = display;
        }

        /// <summary>Zero-based column index; negative when no column is chosen.</summary>
        public int Index { get; }

        public string Display { get; }

        /// <summary>
        /// The combo box shows ToString when no display member path is set, so this keeps the
        /// column name visible.
        /// </summary>
        public override string ToString() => Display;
    }
}
