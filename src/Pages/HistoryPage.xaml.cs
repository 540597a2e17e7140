/*
 * Shows up to 100 journal entries as rows when the page loads, turning success into a status
 * label, known action ids into readable names and the completion time into text, and shows an
 * empty-state message when there are none.
 */
using System;
using System.Linq;
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvleVex.Pages;

public sealed partial class HistoryPage : Page
{
    public HistoryPage()
    {
        InitializeComponent();
        // The rows are rebuilt on every Loaded event, not once in the constructor.
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        var rows = ActionJournal.Read(100)
            .Select(item => new HistoryRow(item.Succeeded ? "Completed" : "Not completed", FriendlyAction(item.ActionId), item.Target, item.Result, item.CompletedAt.ToString("MMM d, yyyy · h:mm tt")))
            .ToArray();
        HistoryList.ItemsSource = rows;
        EmptyText.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Unknown action ids fall through unchanged, so they still appear as their raw id.
    /// </summary>
    private static string FriendlyAction(string value) => value switch
    {
        "set-task-enabled" => "Scheduled task",
        "logoff-session" => "Session sign-out",
        "stop-security-remnant" => "Security remnant",
        _ => value
    };

    private sealed record HistoryRow(string Status, string Action, string Target, string Result, string When);
}
