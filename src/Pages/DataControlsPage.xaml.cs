using Microsoft.UI.Xaml.Controls;

namespace EvleVex.Pages;

// The committed CsWinRT vtable details (src/WinRT) describe this page's exposed interfaces.
[WinRT.WinRTExposedType(typeof(WinRT.EvleVexVtableClasses.EvleVex_Pages_DataControlsPageWinRTTypeDetails))]
public sealed partial class DataControlsPage : Page
{
    public DataControlsPage() => InitializeComponent();
}
