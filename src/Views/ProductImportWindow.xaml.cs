/*
 * Runs a three-step wizard that brings products in from an .xlsx sheet. Step 1 picks a file, a
 * sheet and a header option and reads them into an ExcelTable; step 2 maps each import field to a
 * column; step 3 builds a ProductImportPlan against a fresh catalog snapshot, summarizes it and
 * executes it after a backup. The fields _step, _table, _rows and _plan and the flags _loading,
 * _mappingBuilt and _running are shared by all steps, and UpdateNavigation reads them after each
 * change to enable Next and Back. The mapping is rebuilt only after the table is read again, while
 * the plan is rebuilt on every move from step 2 to step 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Win32;

namespace QuaneZa.Views
{
    /// <summary>
    /// Asistente para traer productos desde Excel (.xlsx).
    /// </summary>
    public partial class ProductImportWindow : Window
    {
        /// <summary>
        /// Also limits how many rows Sample scans for example values.
        /// </summary>
        private const int MaxListedProblems = 300;  // tope de filas problemáticas que se detallan en pantalla

        private readonly ProductImportRepository _repository = new ProductImportRepository(DatabaseService.Instance);
        private readonly List<MappingRow> _rows = new List<MappingRow>();

        private string _path;                 // archivo abierto; null = no hay
        private ExcelTable _table;            // contenido leído del archivo elegido
        private ExistingCatalog _catalog;     // foto de la base tomada antes de importar
        private ProductImportPlan _plan;      // plan que se aplica al confirmar

        private int _step = 1;                // 1 archivo, 2 columnas, 3 resumen
        private bool _loading;                // evita que handlers se disparen durante precarga
        private bool _mappingBuilt;           // las combos del paso actual ya existen
        private bool _running;                // hay una importación en curso
        private bool _canUpdate;              // el operador puede corregir precios/costos

        /// <summary>True si se importó algo. Se consulta luego de ShowDialog.</summary>
        public bool Imported { get; private set; }

        /// <summary>Resumen del último aplicado. Null si no se importó.</summary>
        public ProductImportResult Result { get; private set; }

        public ProductImportWindow()
        {
            InitializeComponent();

            // Index 0 means the first row holds headers. ReloadTable passes SelectedIndex == 0 as
            // that flag, so the order of these two entries matters.
            FirstRowCombo.ItemsSource = new[]
            {
                LocalizationService.Get("ProductImport.FirstRowHeaders"),
                LocalizationService.Get("ProductImport.FirstRowData")
            };
            FirstRowCombo.SelectedIndex = 0;

            FileNameText.Text = LocalizationService.Get("ProductImport.NoFile");
            // Step 1 starts with Next disabled, because no table has been read yet.
            ShowStep(1);
        }

        #region Archivo (paso 1)

        private void ChooseFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true) return;

            LoadFile(dialog.FileName);
        }

        private void LoadFile(string path)
        {
            IReadOnlyList<string> sheets;
            try
            {
                // Only the sheet names are read at first. An unreadable file, or one with no
                // sheets, resets the file state so no earlier file stays selected.
                sheets = ExcelTableReader.GetSheetNames(path);
            }
            catch (Exception ex)
            {
                AppLog.Write("ProductImport.Open", ex, path);
                ResetFile();
                ShowFileError(LocalizationService.Get("ProductImport.ReadError"));
                return;
            }

            if (sheets.Count == 0)
            {
                ResetFile();
                ShowFileError(LocalizationService.Get("ProductImport.ReadError"));
                return;
            }

            _path = path;
            FileNameText.Text = Path.GetFileName(path);

            // _loading silences the selection handler while the sheet list is filled. The table is
            // then read once, by the explicit ReloadTable below, instead of once per selection
            // change.
            _loading = true;
            SheetCombo.ItemsSource = sheets;
            SheetCombo.SelectedIndex = 0;
            // The sheet picker appears only when there is a choice; a single sheet is index 0.
            SheetPanel.Visibility = sheets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            FileOptionsPanel.Visibility = Visibility.Visible;
            _loading = false;

            ReloadTable();
        }

        private void ResetFile()
        {
            // Clearing _table and _mappingBuilt disables Next on step 1 and makes the next file
            // rebuild the mapping.
            _path = null;
            _table = null;
            _mappingBuilt = false;
            FileNameText.Text = LocalizationService.Get("ProductImport.NoFile");
            FileInfoText.Text = string.Empty;
            FileOptionsPanel.Visibility = Visibility.Collapsed;
            UpdateNavigation();
        }

        private void FileOption_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during LoadFile's preload and before any file has been chosen.
            if (_loading || _path == null) return;
            ReloadTable();
        }

        private void ReloadTable()
        {
            if (_path == null) return;

            FileErrorBox.Visibility = Visibility.Collapsed;
            _mappingBuilt = false;           // las combos nacen de la planilla leída
            // The table is cleared before reading, so a failed read leaves no stale table and Next
            // stays disabled.
            _table = null;
            try
            {
                // SelectedIndex is -1 when the combo has no selection, and Math.Max maps that to
                // the first sheet.
                _table = ExcelTableReader.Read(_path,
                    Math.Max(0, SheetCombo.SelectedIndex),
                    FirstRowCombo.SelectedIndex == 0);
            }
            catch (ImportFileException ex)
            {
                // ImportFileException carries a localization key and its arguments, which are
                // shown without logging. Other failures are logged and get the generic read error.
                FileInfoText.Text = string.Empty;
                ShowFileError(LocalizationService.Format(ex.Key, ex.Args));
                UpdateNavigation();
                return;
            }
            catch (Exception ex)
            {
                AppLog.Write("ProductImport.Read", ex, _path);
                FileInfoText.Text = string.Empty;
                ShowFileError(LocalizationService.Get("ProductImport.ReadError"));
                UpdateNavigation();
                return;
            }

            // An empty sheet still leaves a table object, but with zero rows Next stays disabled,
            // because step 1 requires Rows.Count > 0.
            if (_table.Rows.Count == 0)
            {
                FileInfoText.Text = string.Empty;
                ShowFileError(LocalizationService.Get("ProductImport.FileEmpty"));
            }
            else
            {
                FileInfoText.Text = LocalizationService.Format("ProductImport.FileInfo",
                    _table.Rows.Count, _table.ColumnCount);
            }
            UpdateNavigation();
        }

        private void ShowFileError(string text)
        {
            FileErrorText.Text = text;
            FileErrorBox.Visibility = Visibility.Visible;
        }

        private void DownloadTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                FileName = LocalizationService.Get("ProductImport.TemplateFileName"),
                DefaultExt = ".xlsx",
                Filter = "Excel (*.xlsx)|*.xlsx"
            };
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                // The success note reuses FileInfoText and replaces any file summary shown there.
                ExcelTableReader.WriteTemplate(dialog.FileName);
                FileErrorBox.Visibility = Visibility.Collapsed;
                FileInfoText.Text = LocalizationService.Get("ProductImport.TemplateSaved");
            }
            catch (Exception ex)
            {
                AppLog.Write("ProductImport.Template", ex, dialog.FileName);
                ShowFileError(LocalizationService.Get("ProductImport.TemplateError"));
            }
        }

        #endregion

        #region Mapeo de columnas (paso 2)

        /// <summary>Letra de columna de Excel: 0=A, 25=Z, 26=AA.</summary>
        private static string ColumnLetter(int index)
        {
            var letters = string.Empty;
            // Bijective base 26: the loop works on index + 1 and adds one letter per pass. For
            // index 27, n = 28 gives 27 % 26 = 1, so 'B'; then n = 27 / 26 = 1 gives 0, so 'A' is
            // prepended, giving AB.
            for (var n = index + 1; n > 0; n = (n - 1) / 26)
            {
                var c = (char)('A' + (n - 1) % 26);
                letters = c + letters;
            }
            return letters;
        }

        /// <summary>Hasta 3 valores distintos de la columna, como ayuda al operador.</summary>
        private string Sample(int column)
        {
            if (_table == null) return string.Empty;

            var seen = new List<string>();
            // Scans at most MaxListedProblems rows, skipping rows shorter than the column and
            // empty cells.
            foreach (var row in _table.Rows.Take(MaxListedProblems))
            {
                if (column >= row.Cells.Length) continue;
                var text = row.Cells[column];
                if (text.Length == 0) continue;

                // Text longer than 26 characters is cut to 26 plus an ellipsis. Duplicates are
                // judged on that shortened text, so two long values with the same first 26
                // characters count as one.
                var shown = text.Length > 26 ? text.Substring(0, 26) + "…" : text;
                if (seen.Contains(shown)) continue;

                seen.Add(shown);
                // Stops after three distinct samples.
                if (seen.Count == 3) break;
            }

            return seen.Count == 0
                ? string.Empty
                : LocalizationService.Format("ProductImport.Samples", string.Join("  ·  ", seen));
        }

        private void BuildMapping()
        {
            if (_table == null) return;

            // AutoMap guesses a column index per field from the header texts. A field without a
            // guess starts on the no-column entry.
            var guessed = ProductImportService.AutoMap(_table.Headers);
            _rows.Clear();

            foreach (var field in ProductImportService.FieldOrder)
            {
                var required = ProductImportService.IsRequired(field);

                // Each field gets its own options list. Entry 0 has Index -1 and reads "choose"
                // for required fields and "not used" for optional ones.
                var options = new List<ColumnOption>
                {
                    new ColumnOption(-1, LocalizationService.Get(required
                        ? "ProductImport.ChooseColumn"
                        : "ProductImport.NotUsed"))
                };
                for (var c = 0; c < _table.ColumnCount; c++)
                {
                    var header = _table.Headers[c];
                    // A column with a header shows its letter and header, for example "B — Price".
                    // A blank header falls back to a localized label with only the letter.
                    var name = header.Length > 0
                        ? ColumnLetter(c) + " — " + header
                        : LocalizationService.Format("ProductImport.Column", ColumnLetter(c));
                    options.Add(new ColumnOption(c, name));
                }

                // Because entry 0 is the no-column option, column g sits at options[g + 1], so a
                // guess of 2 (column C) selects options[3]. A guess outside 0 to ColumnCount - 1
                // would throw here.
                var first = guessed.TryGetValue(field, out var g) ? options[g + 1] : options[0];

                // The Sample method is passed as the provider, so samples come from the table as
                // read now.
                _rows.Add(new MappingRow(field,
                    LocalizationService.Get(ExcelTableReader.FieldKey(field)),
                    FieldHint(field), required, options, first, Sample));
            }

            // _rows is the same list instance every time, so ItemsSource is cleared first.
            // Assigning the same reference again would not refresh the list.
            MappingList.ItemsSource = null;
            MappingList.ItemsSource = _rows;

            // Without the PriceChange permission the combo offers only "skip", so "update" at
            // index 1 cannot be chosen, and a note is shown.
            _canUpdate = SecurityService.IsAllowed("PriceChange");
            ExistingCombo.ItemsSource = _canUpdate
                ? new[] { LocalizationService.Get("ProductImport.ExistingSkip"),
                          LocalizationService.Get("ProductImport.ExistingUpdate") }
                : new[] { LocalizationService.Get("ProductImport.ExistingSkip") };
            // The existing-products choice resets to "skip" on every rebuild.
            ExistingCombo.SelectedIndex = 0;
            UpdateRestrictedText.Visibility = _canUpdate ? Visibility.Collapsed : Visibility.Visible;

            // Marked as built, so going back to step 1 and forward again keeps the operator's
            // choices until the table is read again.
            _mappingBuilt = true;
            RefreshMappingState();
        }

        private static string FieldHint(ImportField field)
        {
            // Only some fields have a hint; every other field gets an empty string.
            switch (field)
            {
                case ImportField.Barcode: return LocalizationService.Get("ProductImport.HintBarcode");
                case ImportField.Sku: return LocalizationService.Get("ProductImport.HintSku");
                case ImportField.Category: return LocalizationService.Get("ProductImport.HintCategory");
                case ImportField.CostPrice: return LocalizationService.Get("ProductImport.HintCost");
                case ImportField.WholesalePrice: return LocalizationService.Get("ProductImport.HintWholesale");
                case ImportField.Quantity: return LocalizationService.Get("ProductImport.HintQuantity");
                default: return string.Empty;
            }
        }

        private void MappingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo's DataContext is the MappingRow it belongs to, and the row's setter
            // ignores null and unchanged values.
            if (sender is ComboBox combo
                && combo.DataContext is MappingRow row
                && combo.SelectedItem is ColumnOption option)
            {
                row.Selected = option;
            }
            // The error box and Next are refreshed after every selection change, even when the
            // pattern above does not match.
            RefreshMappingState();
        }

        /// <summary>El problema del mapeo actual, o null si se puede seguir.</summary>
        private string MappingProblem()
        {
            // Returns a localization key, not text. A missing required column is reported before
            // any duplicate.
            if (_rows.Any(r => r.IsMissing)) return "ProductImport.ErrMissingRequired";

            // Entries with Index -1 are left out, so several unused fields are never duplicates.
            // Two fields on column 2 give [2, 2], Distinct leaves one value, and ErrSameColumn is
            // returned.
            var used = _rows.Where(r => r.Selected.Index >= 0).Select(r => r.Selected.Index).ToList();
            if (used.Count != used.Distinct().Count()) return "ProductImport.ErrSameColumn";
            return null;
        }

        private void RefreshMappingState()
        {
            // Does nothing outside step 2, so it can be called after any step change without
            // showing mapping errors on other steps.
            if (_step != 2) return;

            var problem = MappingProblem();
            MapErrorBox.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
            if (problem != null) MapErrorText.Text = LocalizationService.Get(problem);
            UpdateNavigation();
        }

        private IReadOnlyDictionary<ImportField, int> CurrentMap()
        {
            // Unused fields map to -1. ToDictionary throws on a repeated key, so each field may
            // appear in _rows only once.
            return _rows.ToDictionary(r => r.Field, r => r.Selected.Index);
        }

        #endregion

        #region Resumen (paso 3)

        private void BuildSummary()
        {
            if (_table == null) return;

            // The catalog is reloaded on every move to step 3, so the plan is compared with the
            // database as it is now.
            _catalog = _repository.LoadCatalog();
            // Update mode needs both the permission and the second combo entry. RunImport works
            // out the same value again for the log.
            var updateExisting = _canUpdate && ExistingCombo.SelectedIndex == 1;

            _plan = ProductImportService.BuildPlan(_table, CurrentMap(), updateExisting, _catalog);
            var plan = _plan;

            SumRowsText.Text = plan.TotalRows.ToString();
            SumAddText.Text = plan.ToAdd.ToString();
            SumExistingLabel.Text = LocalizationService.Get(updateExisting
                ? "ProductImport.SumUpdate" : "ProductImport.SumSkipped");
            // The existing-products figure follows the mode: products to update in update mode,
            // and skipped products otherwise.
            SumExistingText.Text = (updateExisting ? plan.ToUpdate : plan.SkippedExisting).ToString();
            SumErrorsText.Text = plan.ErrorCount.ToString();
            SumErrorsText.Foreground = plan.ErrorCount > 0
                ? (System.Windows.Media.Brush)FindResource("DangerBrush")
                : (System.Windows.Media.Brush)FindResource("InkBrush");
            SumCategoriesText.Text = plan.NewCategories.Count.ToString();
            SumPiecesText.Text = plan.Pieces.ToString("N0");
            // The purchase total shows a dash when the plan has no cost data.
            SumPurchaseText.Text = plan.HasCost ? CurrencyService.Format(plan.PurchaseTotal) : "—";
            SumRetailText.Text = CurrencyService.Format(plan.RetailTotal);

            if (plan.NewCategories.Count > 0)
            {
                // At most ten category names are listed. With 13 new categories, ten are shown
                // plus a note for the other 3.
                var shown = string.Join(", ", plan.NewCategories.Take(10));
                if (plan.NewCategories.Count > 10)
                    shown += LocalizationService.Format("ProductImport.AndMore", plan.NewCategories.Count - 10);
                NewCategoriesText.Text = LocalizationService.Format("ProductImport.NewCategories", shown);
                NewCategoriesText.Visibility = Visibility.Visible;
            }
            else NewCategoriesText.Visibility = Visibility.Collapsed;

            if (plan.GeneratedBarcodes > 0)
            {
                GeneratedBarcodesText.Text = LocalizationService.Format("ProductImport.GeneratedBarcodes",
                    plan.GeneratedBarcodes);
                GeneratedBarcodesText.Visibility = Visibility.Visible;
            }
            else GeneratedBarcodesText.Visibility = Visibility.Collapsed;

            // Only rows whose action is Error become lines. A null ErrorKey falls back to ErrName,
            // and ErrorArg, when present, is formatted into the text.
            var problems = plan.Rows
                .Where(r => r.Action == ImportRowAction.Error)
                .Select(r => LocalizationService.Format("ProductImport.ProblemLine", r.RowNumber,
                    r.ErrorArg == null
                        ? LocalizationService.Get(r.ErrorKey ?? "ProductImport.ErrName")
                        : LocalizationService.Format(r.ErrorKey ?? "ProductImport.ErrName", r.ErrorArg)))
                .ToList();

            // The list holds at most MaxListedProblems lines plus one line counting the rest,
            // while the title shows the full count.
            var shownProblems = problems.Take(MaxListedProblems).ToList();
            if (problems.Count > MaxListedProblems)
                shownProblems.Add(LocalizationService.Format("ProductImport.MoreProblems",
                    problems.Count - MaxListedProblems));
            ProblemsList.ItemsSource = shownProblems;
            ProblemsTitle.Text = problems.Count == 0
                ? LocalizationService.Get("ProductImport.NoErrors")
                : LocalizationService.Get("ProductImport.ProblemsTitle") + $" ({problems.Count}). "
                  + LocalizationService.Get("ProductImport.ErrorsNote");
            ProblemsTitle.Foreground = problems.Count == 0
                ? (System.Windows.Media.Brush)FindResource("InkBrush")
                : (System.Windows.Media.Brush)FindResource("DangerBrush");

            // With nothing to add or update the box says so, and UpdateNavigation keeps the run
            // button disabled.
            if (!plan.HasWork)
            {
                ImportErrorText.Text = LocalizationService.Get("ProductImport.NothingToImport");
                ImportErrorBox.Visibility = Visibility.Visible;
            }
            else ImportErrorBox.Visibility = Visibility.Collapsed;
            UpdateNavigation();
        }

        private void RunImport()
        {
            // Returns without running when there is no plan, when the plan has nothing to do, or
            // when a run is already in progress.
            if (_plan == null || _running || !_plan.HasWork) return;

            // _running disables Next and Back before the work starts. The finally block clears it
            // and restores the cursor, also after the early return on a failed backup.
            _running = true;
            UpdateNavigation();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                try
                {
                    // The backup comes first; if it fails, the import is not executed and an error
                    // is shown instead.
                    BackupService.Instance.CreateBackup();
                }
                catch (Exception ex)
                {
                    AppLog.Write("ProductImport.Backup", ex);
                    ImportErrorText.Text = LocalizationService.Get("ProductImport.BackupError");
                    ImportErrorBox.Visibility = Visibility.Visible;
                    return;
                }

                var updateExisting = _canUpdate && ExistingCombo.SelectedIndex == 1;
                // The log keeps only the file name, not its folder. The user id is null when there
                // is no current user.
                var info = new ImportLogInfo(
                    _path != null ? Path.GetFileName(_path) : string.Empty,
                    _table?.SheetName ?? string.Empty,
                    updateExisting,
                    UserSessionService.CurrentUser?.Id);

                // Executes the plan built in BuildSummary as it is, without rebuilding it.
                var result = _repository.Execute(_plan, DatabaseService.DefaultWarehouseId, info);

                // The audit entry records the four result counts as key=value pairs.
                AuditRepository.TryLog("ProductsImported", "Product", null,
                    $"added={result.Added};updated={result.Updated};skipped={result.Skipped};errors={result.Errors}");

                // Result and Imported are set only after Execute returns; the caller reads them
                // after ShowDialog.
                Result = result;
                Imported = true;
                // Skipped rows and error rows are reported together as one not-imported number.
                DoneText.Text = LocalizationService.Format("ProductImport.DoneText",
                    result.Added, result.Updated, result.Skipped + result.Errors);
                DoneLayer.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                AppLog.Write("ProductImport.Execute", ex);
                ImportErrorText.Text = LocalizationService.Format("ProductImport.ImportError", ex.Message);
                ImportErrorBox.Visibility = Visibility.Visible;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _running = false;
                UpdateNavigation();
            }
        }

        #endregion

        #region Navegación

        private void ShowStep(int step)
        {
            _step = step;
            Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3Panel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            // Hidden rather than Collapsed, so Back keeps its layout space on step 1.
            BackButton.Visibility = step == 1 ? Visibility.Hidden : Visibility.Visible;

            // Earlier steps are painted as done, the current step as active and later steps as
            // muted. Step 3 is never marked done.
            PaintPill(Step1Pill, Step1Text, step == 1, step > 1);
            PaintPill(Step2Pill, Step2Text, step == 2, step > 2);
            PaintPill(Step3Pill, Step3Text, step == 3, false);

            // The caption is set by resource key, so it follows resource changes. On step 3 the
            // button runs the import.
            NextButton.SetResourceReference(ContentProperty,
                step == 3 ? "ProductImport.Run" : "ProductImport.Next");
            UpdateNavigation();
        }

        private void PaintPill(Border pill, TextBlock text, bool active, bool done)
        {
            pill.Background = (System.Windows.Media.Brush)FindResource(
                active ? "PrimaryBrush" : (done ? "InfoSurfaceBrush" : "SurfaceMutedBrush"));
            text.Foreground = active
                ? System.Windows.Media.Brushes.White
                : (System.Windows.Media.Brush)FindResource(done ? "PrimaryBrush" : "MutedBrush");
        }

        private void UpdateNavigation()
        {
            // Each step has its own condition: a table with rows, a complete mapping with no
            // shared columns, or a plan with work to do.
            var canContinue = _step switch
            {
                1 => _table != null && _table.Rows.Count > 0,
                2 => _rows.Count > 0 && MappingProblem() == null,
                _ => _plan != null && _plan.HasWork
            };
            // Both buttons stay disabled while an import runs.
            NextButton.IsEnabled = canContinue && !_running;
            BackButton.IsEnabled = !_running;
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            switch (_step)
            {
                case 1:
                    // Checked again because the Enter key also reaches this method.
                    if (_table == null || _table.Rows.Count == 0) return;
                    // The mapping is built only after the table has been read again, so going back
                    // to step 1 and forward keeps the operator's selections.
                    if (!_mappingBuilt) BuildMapping();
                    ShowStep(2);
                    // Must come after ShowStep, since RefreshMappingState does nothing until _step
                    // is 2.
                    RefreshMappingState();
                    break;

                case 2:
                    if (MappingProblem() != null) return;
                    // The old import error is hidden before BuildSummary, which shows it again
                    // when the plan has nothing to do.
                    ImportErrorBox.Visibility = Visibility.Collapsed;
                    BuildSummary();
                    ShowStep(3);
                    break;

                default:
                    // On step 3, Next runs the import.
                    RunImport();
                    break;
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_step <= 1 || _running) return;
            ImportErrorBox.Visibility = Visibility.Collapsed;
            // RefreshMappingState then redraws the mapping error on landing on step 2, and does
            // nothing on step 1.
            ShowStep(_step - 1);
            RefreshMappingState();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter is left alone while a combo item has focus or a dropdown is open, so it still
            // picks the item there.
            if (e.Key == Key.Enter && !_running
                && !(Keyboard.FocusedElement is ComboBoxItem)
                && !(Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen))
            {
                // Marked handled so the key goes no further once it has acted as Next or Close.
                e.Handled = true;
                // Enter works as the Next button, and as Close once the import is done.
                if (DoneLayer.Visibility == Visibility.Visible) Close();
                else if (NextButton.IsEnabled) Next_Click(NextButton, e);
            }
        }

        /// <summary>
        /// This button does nothing while an import is running.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { if (!_running) Close(); }
        #endregion
    }
}
