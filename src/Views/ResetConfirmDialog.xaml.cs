/*
 * A modal window that lets the user confirm only after typing a given word. It reports the choice
 * through DialogResult: true on confirm, false on cancel.
 */
using QuaneZa.Services;
using System.Windows;

namespace QuaneZa.Views;

public partial class ResetConfirmDialog : Window
{
    private readonly string _confirmWord;

    public ResetConfirmDialog(string title, string hint, string confirmWord)
    {
        InitializeComponent();
        _confirmWord = confirmWord;
        TitleText.Text = title;
        HintText.Text = hint;
        ConfirmLabel.Text = LocalizationService.Format("Reset.TypeToConfirm", confirmWord);
        Loaded += (_, _) => ConfirmBox.Focus();
    }

    private void ConfirmBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Case and surrounding spaces are ignored, so " Reset " matches a word of "reset".
        ConfirmButton.IsEnabled = string.Equals(ConfirmBox.Text.Trim(), _confirmWord, StringComparison.OrdinalIgnoreCase);
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
