/*
 * Adds a header button that opens the logs folder in Explorer. The folder is the logs subfolder of
 * the process's current working directory, so the folder it opens follows that directory.
 */
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using Caliburn.Micro;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Header;

[Export(typeof(IRightHeaderItem)), Name(nameof(ExportLogsViewModel)), Order(nameof(AlertsViewModel), ""), PartCreationPolicy(CreationPolicy.Shared)]
public class ExportLogsViewModel : PropertyChangedBase, IRightHeaderItem
{
    [ImportingConstructor]
    public ExportLogsViewModel() { }

    public bool IsEnabled { get; set; } = true;

    public void ShowLogs()
    {
        Process.Start(new ProcessStartInfo("explorer.exe", Environment.CurrentDirectory + "\\logs")
            { UseShellExecute = true });
    }
}
