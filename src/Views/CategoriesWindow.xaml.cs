using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

/// <summary>
/// Renames or deletes a category across all its products. Changed tells the products page that
/// its catalogue must be reloaded.
/// </summary>
public partial class CategoriesWindow : Window
{
    private readonly CategoryRepository _repository = new(DatabaseService.Instance);

    public bool Changed { get; private set; }

    public CategoriesWindow()
    {
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        CategoryList.ItemsSource = _repository.GetAll();
        NameBox.Clear();
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        if (CategoryList.SelectedItem is CategoryItem category)
            NameBox.Text = category.Name;
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (CategoryList.SelectedItem is not CategoryItem category) return;

        var result = _repository.Rename(category.Name, NameBox.Text);
        if (result == CategoryRepository.RenameResult.Renamed)
        {
            Changed = true;
            Reload();
            return;
        }

        // NotFound means the category vanished meanwhile (its products were changed elsewhere), so
        // the list is refreshed first; the refresh clears the selection and with it the message.
        if (result == CategoryRepository.RenameResult.NotFound)
            CategoryList.ItemsSource = _repository.GetAll();
        ErrorText.Text = LocalizationService.Get(result == CategoryRepository.RenameResult.Invalid
            ? "Categories.InvalidName" : "Categories.NotFound");
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (CategoryList.SelectedItem is not CategoryItem category) return;

        // Products are not deleted: they move to the "—" category.
        if (_repository.Delete(category.Name) > 0)
            Changed = true;
        Reload();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
