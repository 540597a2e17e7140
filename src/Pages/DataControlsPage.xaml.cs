using Microsoft.UI.Xaml.Controls;

namespace EvleVex.Pages;

public sealed partial class DataControlsPage : Page
{
    public DataControlsPage() => InitializeComponent();
}
