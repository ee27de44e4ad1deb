/*
 * Launches the updater executable from the working directory, passing the update details as
 * positional arguments, and does not wait for it to finish.
 */
using System.Diagnostics;
using BriraRex.Analyzer.Service.Shared.Models;
using BriraRex.Analyzer.Service.Shared.Settings;

namespace BriraRex.Analyzer.Service.Shared;

public static class ProcessManager
{
    public static bool StartUpdater(UpdaterArguments arguments, string workingDir = null)
    {
        // A null or blank directory falls back to the configured WorkingDir.
        if (string.IsNullOrWhiteSpace(workingDir))
        {
            workingDir = AnalyzerSettings.WorkingDir;
        }

        using Process updaterProcess = new Process()
        {
            StartInfo =
            {
                UseShellExecute = false,
                FileName = Path.Combine(workingDir, AnalyzerSettings.UpdaterExeName)
            }
        };

        // Only the first character of the mode's name is passed, so a member named Update would be
        // sent as "U".
        updaterProcess.StartInfo.ArgumentList.Add($"{arguments.Mode.ToString()[0]}");
        updaterProcess.StartInfo.ArgumentList.Add($"{arguments.StartService}");
        updaterProcess.StartInfo.ArgumentList.Add($"{arguments.StartConFig}");
        updaterProcess.StartInfo.ArgumentList.Add($"{arguments.OldVersion}");
        updaterProcess.StartInfo.ArgumentList.Add($"{arguments.NewVersion}");
        updaterProcess.StartInfo.ArgumentList.Add($"{arguments.DownloadUrl}");
        // Returns Process.Start's result; disposing the Process object afterwards releases only
        // the handle and leaves the child running.
        return updaterProcess.Start();
    }
}
