/*
 * Code-behind for a XAML page; the constructor only loads its markup.
 */
using Microsoft.UI.Xaml.Controls;

namespace EvleVex.Pages;

public sealed partial class TrendsPage : Page
{
    public TrendsPage() => InitializeComponent();
}
