/*
 * Builds a grid of permission switches, one card per page group, with an Admin badge and a Manager
 * and a Cashier toggle for each page, and writes every click straight to RolePermissionService.
 * Build reads each role's effective permissions once and stores the current value in each toggle's
 * Tag as a ToggleState. Toggle_Click flips that Tag and repaints the button, so the Tag, not a
 * fresh read, drives the next click. Build runs on every Loaded, on language changes while loaded
 * and after a role reset, and it clears the host first.
 */
using QuaneZa.Services;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static QuaneZa.Services.RolePermissionService;

namespace QuaneZa.Views
{
    /// <summary>
    /// For each role — Manager and Cashier — a switch per control page.
    /// Admin is always allowed. Every change is saved straight away.
    /// </summary>
    public partial class PermissionsSettingsPanel : UserControl
    {
        /// <summary>
        /// Raised with an already localized message, both for denials and for successful saves.
        /// </summary>
        public event EventHandler<string>? ToastRequested;

        public PermissionsSettingsPanel()
        {
            InitializeComponent();
            // Build runs on each Loaded, not once in the constructor, so the panel is rebuilt
            // whenever it is shown again.
            Loaded += (_, _) => Build();
            // The static LanguageChanged event is joined on Loaded and left on Unloaded, so a
            // panel taken off screen no longer rebuilds on language changes.
            Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
            Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
        }

        private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
        {
            // Rebuilding regenerates every localized text, including group headers, page names and
            // toggle captions.
            Build();
        }

        // Grouped control pages with a switch per role.
        private void Build()
        {
            // Without the host there is nowhere to add cards, so nothing is built.
            if (GroupsHost is null) return;
            // Clearing first matters because Build runs again on reloads, language changes and
            // resets, and without it the cards would stack up.
            GroupsHost.Children.Clear();

            // Each effective map is read once per build. Every page code in Pages must be a key in
            // both maps, because BuildRow indexes them directly and a missing code throws
            // KeyNotFoundException.
            var managerEffective = GetEffective("Manager");
            var cashierEffective = GetEffective("Cashier");

            // Groups fixes the card order. A page whose GroupKey matches no entry in Groups gets
            // no row, and a group with no pages gets no card.
            foreach ((string groupKey, string headerKey) in Groups)
            {
                List<PageInfo> groupPages = Pages.Where(p => p.GroupKey == groupKey).ToList();
                if (groupPages.Count == 0) continue;

                var card = new StackPanel();
                card.Children.Add(new TextBlock
                {
                    Text = LocalizationService.Get(headerKey),
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("InkBrush"),
                    Margin = new Thickness(0, 0, 0, 10)
                });

                foreach (PageInfo page in groupPages)
                    card.Children.Add(BuildRow(page, managerEffective, cashierEffective));

                GroupsHost.Children.Add(new Border
                {
                    Style = (Style)FindResource("GlassCard"),
                    CornerRadius = new CornerRadius(22),
                    Padding = new Thickness(20),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = card
                });
            }
        }

        // One row: the page, a fixed badge for Admin, then a switch per role.
        // Columns mirror the header — page | Admin | Manager | Cashier.
        private Grid BuildRow(PageInfo page,
            Dictionary<string, bool> managerEffective, Dictionary<string, bool> cashierEffective)
        {
            var row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

            var title = new TextBlock
            {
                Text = LocalizationService.Get(page.NameKey),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5
            };
            Grid.SetColumn(title, 0);
            row.Children.Add(title);

            // Admin is always allowed — a static badge in every row.
            var adminBadge = new Border
            {
                Background = (Brush)FindResource("SurfaceMutedBrush"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6, 10, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = LocalizationService.Get("Permissions.Always"),
                    FontSize = 10,
                    Foreground = (Brush)FindResource("MutedBrush")
                }
            };
            Grid.SetColumn(adminBadge, 1);
            row.Children.Add(adminBadge);

            // Each toggle starts from the effective value read in Build. Columns 2 and 3 line up
            // with the Manager and Cashier header columns.
            row.Children.Add(BuildToggle(page.Code, "Manager", managerEffective[page.Code], 2));
            row.Children.Add(BuildToggle(page.Code, "Cashier", cashierEffective[page.Code], 3));

            return row;
        }

        private Button BuildToggle(string page, string role, bool allowed, int column)
        {
            var button = new Button
            {
                Style = (Style)FindResource("HyperButton"),
                Height = 36,
                MinWidth = 120,
                HorizontalAlignment = HorizontalAlignment.Center,
                Tag = new ToggleState(page, role, allowed)
            };
            ApplyToggleVisual(button, allowed);
            button.Click += Toggle_Click;
            Grid.SetColumn(button, column);
            return button;
        }

        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            // The permission check comes first, so a denied user changes neither the stored value
            // nor the button.
            if (!UserSessionService.CanManagePermissions)
            {
                ToastRequested?.Invoke(this, LocalizationService.Get("Users.AccessDenied"));
                return;
            }
            // Only toggles made by BuildToggle carry a ToggleState Tag, and any other sender is
            // ignored.
            if (sender is not Button button || button.Tag is not ToggleState state) return;

            // The new value comes from the Tag, not from the service. For example, a Tag with
            // Allowed = false stores true and turns the button green.
            bool newValue = !state.Allowed;
            RolePermissionService.SetAllowed(state.Role, state.Page, newValue);

            // The with expression copies the record with Allowed flipped. The Tag must be replaced
            // so the next click flips back from the saved value, not from the original one.
            button.Tag = state with { Allowed = newValue };
            ApplyToggleVisual(button, newValue);
            ToastRequested?.Invoke(this, LocalizationService.Get("Permissions.Saved"));
        }

        // Green "Allowed" / red "Denied".
        private void ApplyToggleVisual(Button button, bool allowed)
        {
            button.Content = LocalizationService.Get(allowed ? "Permissions.Allowed" : "Permissions.Denied");
            button.Background = (Brush)FindResource(allowed ? "SuccessSurfaceBrush" : "DangerSurfaceBrush");
            button.Foreground = (Brush)FindResource(allowed ? "SuccessBrush" : "DangerBrush");
        }

        private void ResetManager_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResetRole("Manager");
        private void ResetCashier_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResetRole("Cashier");

        private void ResetRole(string role)
        {
            if (!UserSessionService.CanManagePermissions)
            {
                ToastRequested?.Invoke(this, LocalizationService.Get("Users.AccessDenied"));
                return;
            }
            // After a reset the Tags of the existing toggles no longer match the stored values, so
            // the whole panel is rebuilt from fresh effective maps.
            RolePermissionService.ResetToDefaults(role);
            Build();
            ToastRequested?.Invoke(this, LocalizationService.Get("Permissions.Saved"));
        }

        /// <summary>
        /// Per-button state: which page and role the toggle writes, and the value it currently
        /// shows.
        /// </summary>
        private sealed record ToggleState(string Page, string Role, bool Allowed);
    }
}
