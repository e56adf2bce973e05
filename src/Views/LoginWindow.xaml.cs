/*
 * Lists the active users with the first one preselected and signs the chosen one in through
 * UserSessionService.TrySwitch with the typed PIN. After a successful switch the dialog either
 * closes with DialogResult true or, when the user's MustChangePinAtLogin is set, hides the sign-in
 * panel and shows the change-PIN panel. There the new PIN is checked and stored through
 * UserRepository, and only then does the dialog close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaneZa.Data;
using QuaneZa.Services;

namespace QuaneZa.Views;

/// <summary>
/// Signs a user in by PIN, at the start and when the main window switches user. DialogResult is
/// true only once UserSessionService.CurrentUser is set; a user who must change the seeded PIN does
/// so here before going on.
/// </summary>
public partial class LoginWindow : Window
{
    private const int MinPinLength = 4;

    public LoginWindow()
    {
        InitializeComponent();
        ThemeService.NormalizeVisualTree(this);
        var users = UserSessionService.GetActiveUsers();
        UsersList.ItemsSource = users;
        // With no active users nothing is selected, and SignIn then returns without doing
        // anything.
        UsersList.SelectedIndex = users.Count > 0 ? 0 : -1;
        Loaded += (_, _) => PinBox.Focus();
    }

    /// <summary>
    /// Choosing another user hides any earlier error and empties the PIN box.
    /// </summary>
    private void UsersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        PinBox.Clear();
        PinBox.Focus();
    }

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) SignIn();
    }

    private void SignIn_Click(object sender, RoutedEventArgs e) => SignIn();

    private void SignIn()
    {
        // Without a selected user the Enter key and the button do nothing.
        if (UsersList.SelectedItem is not Models.UserAccount user) return;
        if (!UserSessionService.TrySwitch(user.Id, PinBox.Password))
        {
            SoundService.PlayError();
            ErrorText.Text = LocalizationService.Get("Users.WrongPin");
            ErrorText.Visibility = Visibility.Visible;
            PinBox.Clear();
            PinBox.Focus();
            return;
        }

        // The user is already signed in at this point; the dialog stays open until the new PIN is
        // saved.
        if (UserSessionService.CurrentUser is { MustChangePinAtLogin: true })
        {
            SignInPanel.Visibility = Visibility.Collapsed;
            ChangePinPanel.Visibility = Visibility.Visible;
            NewPinBox.Focus();
            return;
        }
        DialogResult = true;
    }

    private void ConfirmPinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) SavePin();
    }

    private void SavePin_Click(object sender, RoutedEventArgs e) => SavePin();

    /// <summary>The new PIN is digits only, at least four of them; saving it clears the must-change flag.</summary>
    private void SavePin()
    {
        var pin = NewPinBox.Password;
        string? error = null;
        // The rule is checked before the match: "123" or "12a4" gives Login.PinRule, and "1234"
        // with "1235" as confirmation gives Login.PinMismatch.
        if (pin.Length < MinPinLength || !pin.All(char.IsAsciiDigit)) error = "Login.PinRule";
        else if (pin != ConfirmPinBox.Password) error = "Login.PinMismatch";
        // A valid PIN with nobody signed in is shown as the generic save error.
        if (error is not null || UserSessionService.CurrentUser is not { } user)
        {
            ChangeErrorText.Text = LocalizationService.Get(error ?? "Users.SaveError");
            ChangeErrorText.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            // The user's current name, role and active flag are passed back unchanged, so only the
            // PIN differs.
            new UserRepository(DatabaseService.Instance).Update(user.Id, user.DisplayName, user.RoleCode, user.IsActive, pin);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            AppLog.Write("Login.ChangePin", ex);
            ChangeErrorText.Text = LocalizationService.Get("Users.SaveError");
            ChangeErrorText.Visibility = Visibility.Visible;
        }
    }
}
