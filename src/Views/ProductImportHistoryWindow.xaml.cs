/*
 * Shows past product imports in a list, with the details of the selected import beside it. Reload
 * reads the history from ProductImportRepository into ImportHistoryRow wrappers and selects the
 * first one. Select marks exactly one row and calls ShowDetails, which fills the text fields and
 * tiles and then loads that import's per-row problems in a second repository query. Read failures
 * are logged and lead to an empty list or a shorter problem list instead of an error escaping the
 * window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views
{
    /// <summary>One row of the import history list.</summary>
    public sealed class ImportHistoryRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public ImportHistoryRow(ProductImportLogItem item)
        {
            Item = item;
        }

        public ProductImportLogItem Item { get; }

        public string Title => string.IsNullOrWhiteSpace(Item.FileName) ? "—" : Item.FileName;

        /// <summary>
        /// When no user was recorded, the user name and its separator are left out.
        /// </summary>
        public string WhenText => string.IsNullOrWhiteSpace(Item.UserName)
            ? Item.CreatedAt.ToString("dd.MM.yyyy HH:mm")
            : $"{Item.CreatedAt:dd.MM.yyyy HH:mm} · {Item.UserName}";

        public string SummaryText => LocalizationService.Format("ProductImport.HistSummary",
            Item.Added, Item.Updated, Item.Skipped, Item.Errors);

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping equal values means a new selection notifies only the rows whose state
                // really changes.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>Who, when and what was imported; errors and problems per row.</summary>
    public partial class ProductImportHistoryWindow : Window
    {
        private readonly ProductImportRepository _repository = new(DatabaseService.Instance);
        private System.Collections.Generic.List<ImportHistoryRow> _rows = new();

        public ProductImportHistoryWindow()
        {
            InitializeComponent();
            Reload();
        }

        private void Reload()
        {
            try
            {
                // Each log item is wrapped so the list can bind to its display text and selection.
                // On any failure the list falls back to empty, so the window still opens and shows
                // the empty panel.
                _rows = _repository.GetHistory(200).Select(item => new ImportHistoryRow(item)).ToList();
            }
            catch (Exception ex)
            {
                AppLog.Write("ProductImport.History", ex);
                _rows = new System.Collections.Generic.List<ImportHistoryRow>();
            }

            // _rows is replaced rather than changed in place, so ItemsSource is set again on every
            // reload.
            ImportList.ItemsSource = _rows;
            TotalText.Text = LocalizationService.Format("ProductImport.HistTotal", _rows.Count);

            bool hasRows = _rows.Count > 0;
            BodyGrid.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            EmptyPanel.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            // The first returned entry is selected, so the detail side is filled whenever there
            // are rows.
            if (hasRows)
                Select(_rows[0]);
        }

        // One row is selected at a time; its details fill the right side.
        private void Select(ImportHistoryRow row)
        {
            // Rows compare by reference, so only the passed row ends up selected and every other
            // row is cleared.
            foreach (ImportHistoryRow candidate in _rows)
                candidate.IsSelected = candidate == row;

            ShowDetails(row.Item);
        }

        private void ShowDetails(ProductImportLogItem item)
        {
            DetailFile.Text = string.IsNullOrWhiteSpace(item.FileName) ? "—" : item.FileName;
            DetailDate.Text = item.CreatedAt.ToString("dd.MM.yyyy HH:mm");
            DetailUser.Text = string.IsNullOrWhiteSpace(item.UserName) ? "—" : item.UserName;
            DetailSheet.Text = string.IsNullOrWhiteSpace(item.SheetName) ? "—" : item.SheetName;
            DetailMode.Text = LocalizationService.Get(item.UpdateExisting
                ? "ProductImport.HistModeUpdate"
                : "ProductImport.HistModeSkip");

            TileRows.Text = item.TotalRows.ToString("N0");
            TileAdded.Text = item.Added.ToString("N0");
            TileUpdated.Text = item.Updated.ToString("N0");
            TileSkipped.Text = item.Skipped.ToString("N0");
            TileErrors.Text = item.Errors.ToString("N0");
            // SetResourceReference follows later changes to the brush resources instead of a
            // single lookup. Any error count above zero switches both the tile and its text to the
            // danger colors.
            TileErrorsBorder.SetResourceReference(Border.BackgroundProperty,
                item.Errors > 0 ? "DangerSurfaceBrush" : "SurfaceMutedBrush");
            TileErrors.SetResourceReference(TextBlock.ForegroundProperty,
                item.Errors > 0 ? "DangerBrush" : "InkBrush");

            TilePieces.Text = item.Pieces.ToString("N0");
            // Amounts are kept in minor units and divided by 100, so 12345 is formatted as 123.45.
            // A null purchase amount shows a dash instead.
            TilePurchase.Text = item.PurchaseMinor is null
                ? "—"
                : CurrencyService.Format(item.PurchaseMinor.Value / 100m);
            TileRetail.Text = CurrencyService.Format(item.RetailMinor / 100m);

            if (string.IsNullOrWhiteSpace(item.NewCategories))
            {
                DetailCategories.Visibility = Visibility.Collapsed;
            }
            else
            {
                DetailCategories.Text = LocalizationService.Format(
                    "ProductImport.HistNewCategories", item.NewCategories);
                DetailCategories.Visibility = Visibility.Visible;
            }

            var problems = new System.Collections.Generic.List<string>();
            try
            {
                // Problems are loaded by the import's Id. A problem with no Arg uses the plain
                // text for its key, and otherwise the argument is formatted into that text.
                foreach (ImportLogProblem problem in _repository.GetProblems(item.Id))
                {
                    string detail = problem.Arg is null
                        ? LocalizationService.Get(problem.Key)
                        : LocalizationService.Format(problem.Key, problem.Arg);
                    problems.Add(LocalizationService.Format("ProductImport.ProblemLine", problem.Row, detail));
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, and the list keeps whatever lines were built before it.
                AppLog.Write("ProductImport.HistoryProblems", ex);
            }

            // The stored problems can be fewer than the error count, and the gap becomes one
            // summary line: Errors = 350 with 300 lines listed adds a line for 50. With no lines
            // at all nothing is added, and the no-problems text shows.
            if (item.Errors > problems.Count && problems.Count > 0)
                problems.Add(LocalizationService.Format("ProductImport.MoreProblems", item.Errors - problems.Count));
            ProblemList.ItemsSource = problems;
            NoProblemsText.Visibility = problems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element) return;
            // The clicked element's DataContext is the row it was generated for.
            if (element.DataContext is ImportHistoryRow row)
                Select(row);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Escape closes the window, and marking the key handled keeps it from going further.
            e.Handled = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
