using Microsoft.UI.Xaml.Controls;

namespace EvleVex.Services;

/// <summary>Runs a page's operation; when it throws, shows why in a dialog on the page and returns false.</summary>
public static class PageOperationService
{
    public static async Task<bool> RunAsync(Page page, string failureTitle, Func<Task> operation)
    {
        try
        {
            await operation();
            return true;
        }
        catch (Exception exception)
        {
            await new ContentDialog { XamlRoot = page.XamlRoot, Title = failureTitle, Content = exception.Message, CloseButtonText = "OK" }.ShowAsync();
            return false;
        }
    }
}
