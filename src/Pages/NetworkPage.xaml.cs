/*
 * Code-behind for a XAML page; the constructor only loads its markup.
 */
using Microsoft.UI.Xaml.Controls;

namespace EvleVex.Pages;

public sealed partial class NetworkPage : Page
{
    public NetworkPage() => InitializeComponent();
}
