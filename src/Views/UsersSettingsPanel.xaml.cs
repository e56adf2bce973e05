/*
 * A WPF settings panel that lists user accounts, edits one at a time in a form, saves it through
 * UserRepository and can switch the session to the selected user. The fields _editingId, _role and
 * _isActive hold the editor's state: picking a user or starting a new one loads them, the role and
 * active buttons change them, and Save or Switch reads them. Refresh reloads the list and the
 * current-user line, then repaints the role and active buttons from that state. Results reach the
 * host only as localized strings through ToastRequested.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class UsersSettingsPanel : UserControl
{
    private readonly UserRepository _repository = new(DatabaseService.Instance);
    /// <summary>
    /// Null means Save creates a user. After a successful add it holds the new id, so a second Save
    /// updates that user instead of adding another.
    /// </summary>
    private long? _editingId;
    private string _role = "Cashier";
    private bool _isActive = true;

    public UsersSettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
        // The static event is subscribed on Loaded and removed on Unloaded, so the handler only
        // runs while the panel is in the visual tree.
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    public event EventHandler<string>? ToastRequested;

    /// <summary>
    /// Refreshing re-reads the active button's text, which is set in code rather than by resource
    /// reference.
    /// </summary>
    private void LocalizationService_LanguageChanged(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        UsersList.ItemsSource = _repository.GetAll();
        CurrentUserText.Text = UserSessionService.CurrentUser is null
            ? "—"
            : UserSessionService.CurrentUser.DisplayName + " · " + UserSessionService.CurrentUser.RoleName;
        // Save_Click checks the permission again, so disabling the button is not the only guard.
        SaveButton.IsEnabled = UserSessionService.CanManageUsers;
        UpdateRoleVisuals();
        UpdateActiveVisual();
    }

    private void User_Click(object sender, RoutedEventArgs e)
    {
        // Each list row's button carries its UserAccount in Tag.
        if (sender is not Button button || button.Tag is not UserAccount user) return;
        _editingId = user.Id;
        NameBox.Text = user.DisplayName;
        // The PIN is never loaded. Left empty, an update keeps the stored PIN.
        PinBox.Clear();
        _role = user.RoleCode;
        _isActive = user.IsActive;
        EditorTitle.SetResourceReference(TextBlock.TextProperty, "Users.EditTitle");
        UpdateRoleVisuals();
        UpdateActiveVisual();
    }

    private void NewUser_Click(object sender, RoutedEventArgs e)
    {
        _editingId = null;
        NameBox.Clear();
        PinBox.Clear();
        _role = "Cashier";
        _isActive = true;
        EditorTitle.SetResourceReference(TextBlock.TextProperty, "Users.NewTitle");
        UpdateRoleVisuals();
        UpdateActiveVisual();
        NameBox.Focus();
    }

    private void Role_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string role })
        {
            _role = role;
            UpdateRoleVisuals();
        }
    }

    private void Active_Click(object sender, RoutedEventArgs e)
    {
        _isActive = !_isActive;
        UpdateActiveVisual();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!UserSessionService.CanManageUsers)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.AccessDenied"));
            return;
        }

        var name = NameBox.Text.Trim();
        var pin = PinBox.Password.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.NameRequired"));
            return;
        }
        // A new user needs a trimmed PIN of at least 4 characters. An edit passes an empty PIN as
        // null to Update and passes any non-empty PIN whatever its length.
        if (_editingId is null && pin.Length < 4)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.PinRequired"));
            return;
        }

        try
        {
            if (_editingId is null) _editingId = _repository.Add(name, _role, pin, _isActive, false);
            else _repository.Update(_editingId.Value, name, _role, _isActive, string.IsNullOrWhiteSpace(pin) ? null : pin);
            PinBox.Clear();
            Refresh();
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.Saved"));
        }
        catch (InvalidOperationException ex) when (ex.Message == "LAST_ACTIVE_ADMIN")
        {
            // Only an InvalidOperationException whose message is exactly LAST_ACTIVE_ADMIN maps to
            // this text.
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.LastAdmin"));
        }
        catch
        {
            // Every other failure, of any exception type, gets the same generic message.
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.SaveError"));
        }
    }

    private void SwitchUser_Click(object sender, RoutedEventArgs e)
    {
        if (_editingId is null)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.SelectFirst"));
            return;
        }
        // Unlike Save, the PIN is passed untrimmed.
        if (!UserSessionService.TrySwitch(_editingId.Value, PinBox.Password))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.WrongPin"));
            return;
        }
        PinBox.Clear();
        Refresh();
        ToastRequested?.Invoke(this, LocalizationService.Format("Users.Switched", UserSessionService.CurrentUser?.DisplayName ?? ""));
    }

    private void UpdateRoleVisuals()
    {
        // One button is highlighted for each of the three codes. Any other role code leaves all
        // three plain.
        ApplyChoice(AdminRole, _role == "Admin");
        ApplyChoice(ManagerRole, _role == "Manager");
        ApplyChoice(CashierRole, _role == "Cashier");
    }

    private void UpdateActiveVisual()
    {
        ActiveButton.Content = LocalizationService.Get(_isActive ? "Users.Active" : "Users.Inactive");
        ActiveButton.Background = (System.Windows.Media.Brush)FindResource(_isActive ? "SuccessSurfaceBrush" : "DangerSurfaceBrush");
        ActiveButton.Foreground = (System.Windows.Media.Brush)FindResource(_isActive ? "SuccessBrush" : "DangerBrush");
    }

    private void ApplyChoice(Button button, bool selected)
    {
        button.Background = (System.Windows.Media.Brush)FindResource(selected ? "PrimaryGradientBrush" : "ControlSurfaceBrush");
        button.Foreground = selected ? System.Windows.Media.Brushes.White : (System.Windows.Media.Brush)FindResource("InkBrush");
    }
}
