/*
 * Shows a module card whose title and description follow the given resource keys through dynamic
 * references, plus a literal icon text.
 */
using System.Windows.Controls;

namespace QuaneZa.Views;

public partial class SimpleModuleView : UserControl
{
    public SimpleModuleView(string titleResourceKey, string descriptionResourceKey, string icon)
    {
        InitializeComponent();
        TitleText.SetResourceReference(TextBlock.TextProperty, titleResourceKey);
        DescriptionText.SetResourceReference(TextBlock.TextProperty, descriptionResourceKey);
        IconText.Text = icon;
    }
}
