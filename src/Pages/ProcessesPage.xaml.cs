/*
 * Shows the latest runtime report's process groups as a list that can be filtered and sorted, and
 * redraws it whenever the report changes or the user edits the search or sort controls. The page
 * listens for report changes only while it is loaded. Each redraw rebuilds the whole row array
 * from the current report.
 */
using ZENDADOR.PCSteward.Core.Models;
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace EvleVex.Pages;
public sealed partial class ProcessesPage:Page{private sealed record ProcessRow(string Name,string Company,int Count,string CpuText,string MemoryText,string Detail,string Signature,string Signer,string Path);
/// <summary>
/// The report event is unsubscribed on unload so the shared runtime does not keep calling an
/// unloaded page, and Render is queued onto the page's dispatcher.
/// </summary>
public ProcessesPage(){InitializeComponent();Loaded+=ProcessesPage_Loaded;Unloaded+=ProcessesPage_Unloaded;}void ProcessesPage_Loaded(object sender,RoutedEventArgs e){AppRuntime.Current.ReportChanged+=Runtime_ReportChanged;Render();}void ProcessesPage_Unloaded(object sender,RoutedEventArgs e)=>AppRuntime.Current.ReportChanged-=Runtime_ReportChanged;void Runtime_ReportChanged(object? sender,EventArgs e)=>DispatcherQueue.TryEnqueue(Render);
void Render()
{
    // With no report yet, the list is cleared.
    if(AppRuntime.Current.Report is not {} report){ProcessList.ItemsSource=null;return;}
    string search=SearchBox.Text?.Trim()??string.Empty;
    // An empty search matches every group. Null fields join as empty text, so "micro" matches a
    // name, company or signer containing it.
    IEnumerable<ProcessGroupSnapshot> rows=report.Processes.Where(item=>string.Join(' ',item.Name,item.CompanyName,item.SignerSubject).Contains(search,StringComparison.OrdinalIgnoreCase));
    // A missing or unknown sort tag falls back to working-set order.
    rows=((SortBox.SelectedItem as ComboBoxItem)?.Tag?.ToString())switch{"cpu"=>rows.OrderByDescending(item=>item.MachineCpuPercent),"count"=>rows.OrderByDescending(item=>item.Count),"handles"=>rows.OrderByDescending(item=>item.HandleCount),_=>rows.OrderByDescending(item=>item.WorkingSetMiB)};
    // For example, 12.345 CPU becomes "12.3%" and 1234.6 MiB becomes "1,235 MiB".
    var items=rows.Select(item=>new ProcessRow(item.Name,string.IsNullOrWhiteSpace(item.CompanyName)?"Not reported":item.CompanyName,item.Count,$"{item.MachineCpuPercent:0.0}%",$"{item.WorkingSetMiB:N0} MiB",$"{item.ThreadCount:N0} threads · {item.HandleCount:N0} handles",item.SignatureStatus,string.IsNullOrWhiteSpace(item.SignerSubject)?"No signer subject available":item.SignerSubject,string.IsNullOrWhiteSpace(item.ExecutablePath)?"Executable path unavailable":item.ExecutablePath)).ToArray();
    ProcessList.ItemsSource=items;SubtitleText.Text=$"{items.Length:N0} process families · {report.System.ProcessCount:N0} processes · live sample from {report.CapturedAt:h:mm:ss tt}";
}
/// <summary>
/// Sort changes raised before the page has loaded are ignored.
/// </summary>
void SearchBox_TextChanged(object sender,TextChangedEventArgs e)=>Render();void SortBox_SelectionChanged(object sender,SelectionChangedEventArgs e){if(IsLoaded)Render();}
/// <summary>
/// The rescan runs through the shared operation service, which is given this failure message.
/// </summary>
async void RefreshButton_Click(object sender,RoutedEventArgs e)=>await PageOperationService.RunAsync(this,"Process refresh could not finish",async()=>{await AppRuntime.Current.ScanAsync();Render();});
}
