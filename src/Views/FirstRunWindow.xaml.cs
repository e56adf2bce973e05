/*
 * Runs first-start setup as a four-step wizard: language, store details, administrator account,
 * then receipt printer and paper width. _step selects the visible panel. Back and Next keep it
 * within 0 to 3, and UpdateStep redraws the panels, step dots, button label and choice highlights
 * from the fields. Next validates the current step before moving on. On the last step it passes
 * every gathered value to FirstRunService.Instance.Complete, then sets DialogResult to true on
 * success, or shows an error and stays on the printer step on failure. Printers are read once on
 * load and cycled by NextPrinter_Click.
 */
using QuaneZa.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaneZa.Views
{
    public partial class FirstRunWindow : Window
    {
        /// <summary>
        /// Current wizard step: 0 language, 1 store, 2 admin, 3 printer.
        /// </summary>
        private int _step;
        private string _selectedPrinter = string.Empty;
        /// <summary>
        /// Starts at -1 so the first NextPrinter_Click picks the first installed printer.
        /// </summary>
        private int _printerIndex = -1;
        /// <summary>
        /// Receipt width, kept at either 58 or 80 by Width_Click; 80 until changed.
        /// </summary>
        private int _receiptWidth = 80;
        /// <summary>
        /// Empty until Window_Loaded fills it, so a press of NextPrinter before then reports no
        /// printers.
        /// </summary>
        private IReadOnlyList<string> _printers = Array.Empty<string>();

        public FirstRunWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowBackdropService.Apply(this);
            ThemeService.NormalizeVisualTree(this);

            // Store name and currency start from saved settings, while the warehouse starts at the
            // localized default name and the admin name at "Admin".
            var settings = StoreSettingsService.Instance.Load();

            StoreNameBox.Text = settings.StoreName;
            CurrencyBox.Text = settings.CurrencySymbol;
            WarehouseBox.Text =
                LocalizationService.Get("Setup.DefaultWarehouse");

            AdminNameBox.Text = "Admin";

            _printers =
                PrintSettingsService.Instance
                    .GetInstalledPrinters();

            UpdateStep();
        }

        private void Language_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.Tag is string language)
            {
                // A warehouse name left at its default follows the language.
                var defaultWarehouse = WarehouseBox.Text == LocalizationService.Get("Setup.DefaultWarehouse");
                // The match has to be taken before SetLanguage, because afterwards Get returns the
                // default name in the new language and an untouched name would no longer match it.
                LocalizationService.SetLanguage(language);
                if (defaultWarehouse) WarehouseBox.Text = LocalizationService.Get("Setup.DefaultWarehouse");
                UpdateLanguageButtons();
            }
        }

        private void Width_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.Tag is string text &&
                int.TryParse(text, out var width))
            {
                // Any parsed tag other than 58 falls back to 80.
                _receiptWidth = width == 58 ? 58 : 80;
                UpdateWidthButtons();
            }
        }

        private void NextPrinter_Click(object sender, RoutedEventArgs e)
        {
            // With no printers the selection is cleared and the text shows the no-printers message
            // instead of a name.
            if (_printers.Count == 0)
            {
                _selectedPrinter = string.Empty;
                SelectedPrinterText.Text =
                    LocalizationService.Get("Setup.NoPrinters");
                return;
            }

            // Wraps around the list: with three printers the index runs -1, 0, 1, 2, 0.
            _printerIndex =
                (_printerIndex + 1) % _printers.Count;

            _selectedPrinter =
                _printers[_printerIndex];

            SelectedPrinterText.Text =
                _selectedPrinter;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility =
                Visibility.Collapsed;

            // At step 0 Back only hides the error.
            if (_step > 0)
            {
                _step--;
                UpdateStep();
            }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility =
                Visibility.Collapsed;

            // ValidateStep has no checks for steps 0 and 3, so those always pass.
            if (!ValidateStep())
            {
                return;
            }

            // Only once step 3 passes validation does Next save instead of advancing.
            if (_step < 3)
            {
                _step++;
                UpdateStep();
                return;
            }

            try
            {
                FirstRunService.Instance.Complete(
                    StoreNameBox.Text,
                    CurrencyBox.Text,
                    WarehouseBox.Text,
                    AdminNameBox.Text,
                    AdminPinBox.Password,
                    _selectedPrinter,
                    _receiptWidth);

                // Tells the caller that setup finished; not reached if Complete throws.
                DialogResult = true;
            }
            catch
            {
                // Any exception becomes the generic save error, and _step stays at 3 so Finish can
                // be pressed again.
                ShowError(
                    LocalizationService.Get("Setup.SaveError"));
            }
        }

        private bool ValidateStep()
        {
            if (_step == 1)
            {
                if (string.IsNullOrWhiteSpace(
                        StoreNameBox.Text) ||
                    string.IsNullOrWhiteSpace(
                        CurrencyBox.Text) ||
                    string.IsNullOrWhiteSpace(
                        WarehouseBox.Text))
                {
                    ShowError(
                        LocalizationService.Get(
                            "Setup.RequiredFields"));

                    return false;
                }
            }

            if (_step == 2)
            {
                if (string.IsNullOrWhiteSpace(
                    AdminNameBox.Text))
                {
                    ShowError(
                        LocalizationService.Get(
                            "Setup.RequiredFields"));

                    return false;
                }

                // Counts only the characters in the password box; there is no upper limit or digit
                // rule here.
                if (AdminPinBox.Password.Length < 4)
                {
                    ShowError(
                        LocalizationService.Get(
                            "Setup.PinTooShort"));

                    return false;
                }
            }

            return true;
        }

        private void ShowError(string text)
        {
            ErrorText.Text = text;
            ErrorText.Visibility =
                Visibility.Visible;
        }

        private void UpdateStep()
        {
            StepLanguage.Visibility =
                _step == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            StepStore.Visibility =
                _step == 1
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            StepAdmin.Visibility =
                _step == 2
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            StepPrinter.Visibility =
                _step == 3
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            // Hidden, unlike Collapsed, keeps the button's layout space on the first step.
            BackButton.Visibility =
                _step == 0
                    ? Visibility.Hidden
                    : Visibility.Visible;

            // Set as a resource reference, so the label keeps following the resource key instead
            // of holding a copied string.
            NextButton.SetResourceReference(
                ContentControl.ContentProperty,
                _step == 3
                    ? "Setup.Finish"
                    : "Common.Continue");

            foreach (var item in
                     new[]
                     {
                         (StepDot0, 0),
                         (StepDot1, 1),
                         (StepDot2, 2),
                         (StepDot3, 3)
                     })
            {
                var dot = item.Item1;
                var stepIndex = item.Item2;

                // The current step's dot is filled; steps already reached stay fully opaque and
                // later ones are dimmed to 0.48.
                dot.Background =
                    stepIndex == _step
                        ? (Brush)
                            FindResource(
                                "InfoSurfaceStrongBrush")
                        : Brushes.Transparent;

                dot.Opacity =
                    stepIndex <= _step
                        ? 1
                        : .48;
            }

            UpdateLanguageButtons();
            UpdateWidthButtons();

            // Shows the chosen printer again on each step change, or the not-selected text when
            // none is chosen.
            SelectedPrinterText.Text =
                string.IsNullOrWhiteSpace(
                    _selectedPrinter)
                    ? LocalizationService.Get(
                        "Setup.NotSelected")
                    : _selectedPrinter;
        }

        private void UpdateLanguageButtons()
        {
            // Matches by prefix, ignoring case, so a code such as "ru-RU" still marks the RU
            // button.
            ApplyChoice(
                AzButton,
                LocalizationService.CurrentLanguage
                    .StartsWith(
                        "az",
                        StringComparison.OrdinalIgnoreCase));

            ApplyChoice(
                RuButton,
                LocalizationService.CurrentLanguage
                    .StartsWith(
                        "ru",
                        StringComparison.OrdinalIgnoreCase));
        }

        private void UpdateWidthButtons()
        {
            ApplyChoice(
                Width58Button,
                _receiptWidth == 58);

            ApplyChoice(
                Width80Button,
                _receiptWidth == 80);
        }

        /// <summary>
        /// Selected buttons get the primary gradient with white text; unselected ones the control
        /// surface with ink text.
        /// </summary>
        private void ApplyChoice(
            Button button,
            bool selected)
        {
            button.Background =
                selected
                    ? (Brush)
                        FindResource(
                            "PrimaryGradientBrush")
                    : (Brush)
                        FindResource(
                            "ControlSurfaceBrush");

            button.Foreground =
                selected
                    ? Brushes.White
                    : (Brush)
                        FindResource(
                            "InkBrush");
        }

        private void TitleBar_MouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            // Moves the window from the title bar; DragMove is called only for the left button,
            // which it requires to be pressed.
            if (e.ChangedButton ==
                MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Close_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
