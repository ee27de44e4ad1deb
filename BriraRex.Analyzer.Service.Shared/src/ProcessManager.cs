using System.Diagnostics;
using BriraRex.Analyzer.Service.Shared.Models;
using BriraRex.Analyzer.Service.Shared.Settings;

namespace BriraRex.Analyzer.Service.Shared;

public static class ProcessManager
{
    public static bool StartUpdater(UpdaterArguments arguments, string workingDir = null)
    {
        if (string.IsNullOrWhiteSpace(workingDir))
        {
            workingDir = AnalyzerSettings.WorkingDir;
        }

        using Process delProc = new Process()
        {
            StartInfo =
            {
                UseShellExecute = false,
                FileName = Path.Combine(workingDir, "BriraRex Updater.exe")
            }
        };

        delProc.StartInfo.ArgumentList.Add($"{arguments.Mode.ToString()[0]}");
        delProc.StartInfo.ArgumentList.Add($"{arguments.StartService}");
        delProc.StartInfo.ArgumentList.Add($"{arguments.StartConFig}");
        delProc.StartInfo.ArgumentList.Add($"{arguments.OldVersion}");
        delProc.StartInfo.ArgumentList.Add($"{arguments.NewVersion}");
        delProc.StartInfo.ArgumentList.Add($"{arguments.DownloadUrl}");
        return delProc.Start();
    }
}
