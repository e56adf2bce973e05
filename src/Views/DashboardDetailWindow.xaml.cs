/*
 * Shows a titled list of detail rows in a window, with the row count and the currency-formatted
 * sum of their amounts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class DashboardDetailWindow : Window
{
    public DashboardDetailWindow(string title, IReadOnlyList<DashboardDetailRow> rows)
    {
        InitializeComponent();

        Title = title;
        TitleText.Text = title;
        RowsList.ItemsSource = rows;
        CountText.Text = rows.Count.ToString();
        TotalText.Text = CurrencyService.Format(rows.Sum(r => r.Amount));
        // With zero rows the total formats a sum of zero and the empty message is shown.
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
