/*
 * Drives FileWatcher against TestApi using real temporary folders. Plain files are uploaded as
 * they are, and DICOM files as scrubbed copies named by a new GUID. A file is deleted only after
 * its upload succeeds. TestApi.Until returns silently on timeout, so the assertions after it are
 * what fail.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using BriraRex.Analyzer.Service.Shared;
using BriraRex.Analyzer.Service.Shared.Settings;
using BriraRex.Analyzer.Service.Workers;
using Xunit;

namespace BriraRex.Analyzer.Service.Tests;

public class FileWatcherTests
{
    /// <summary>
    /// Points WatcherPath at the given folder and gives the watcher its own ApiClient. beforeStart
    /// runs after construction and before StartAsync, which the third test uses to delete the
    /// folder.
    /// </summary>
    private static FileWatcher StartWatcher(TestApi api, string watcherPath, Action beforeStart = null)
    {
        var settings = api.Settings(("WatcherPath", watcherPath));
        var watcher = new FileWatcher(NullLogger<FileWatcher>.Instance, settings,
            new ApiClient(NullLogger<ApiClient>.Instance, settings), null);
        beforeStart?.Invoke();
        watcher.StartAsync(CancellationToken.None);
        return watcher;
    }

    [Fact]
    public async Task UploadsOtherFilesUnchangedAndDicomFilesScrubbedThenDeletesThem()
    {
        using var api = new TestApi();
        var watcherPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(watcherPath, "report.txt"), "plain report");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "sample.dcm"), Path.Combine(watcherPath, "image.dcm"));
        // A file without an extension is expected to stay untouched, so one file remains after
        // both uploads.
        File.WriteAllText(Path.Combine(watcherPath, "in-progress"), "no extension");

        var watcher = StartWatcher(api, watcherPath);
        await TestApi.Until(() => api.Requests.Count == 2 && Directory.GetFiles(watcherPath).Length == 1);
        // Stopping is not awaited, since the assertions only read what has already happened.
        _ = watcher.StopAsync(CancellationToken.None);

        Assert.Equal(["in-progress"], Directory.GetFiles(watcherPath).Select(Path.GetFileName));
        Assert.All(api.Requests, r => Assert.Equal("/v1/analyze/uploads", r.Url.AbsolutePath));
        var report = Assert.Single(api.Requests, r => r.Text.Contains("filename=report.txt"));
        Assert.Contains("plain report", report.Text);

        // The scrubbed file keeps its DICM marker but holds neither the patient name nor the ID
        // from the sample.
        var image = Assert.Single(api.Requests, r => r.Text.Contains("Content-Type: application/dicom"));
        Assert.Contains("DICM", image.Text);
        Assert.DoesNotContain("Doe^Jane", image.Text);
        Assert.DoesNotContain("PID-0001", image.Text);
        // The GUID's hex groups and hyphens match [\w-]+, and the captured name must parse as a
        // Guid.
        var scrubbed = Regex.Match(image.Text, @"filename=([\w-]+\.dcm)").Groups[1].Value;
        Assert.True(Guid.TryParse(Path.GetFileNameWithoutExtension(scrubbed), out _));
        // The scrubbed copy under WorkingDir/DICOMAnonymizer is removed once it has been uploaded.
        Assert.False(File.Exists(Path.Combine(AnalyzerSettings.WorkingDir, "DICOMAnonymizer", scrubbed)));
    }

    [Fact]
    public async Task RetriesServerErrorsButNotClientErrorsAndKeepsTheFilesButNoScrubbedCopy()
    {
        using var api = new TestApi();
        // server.txt always gets 500, and every other upload gets 400.
        api.Answer = request => request.Text.Contains("filename=server.txt") ? (500, "down") : (400, "refused");
        var watcherPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(watcherPath, "server.txt"), "server");
        File.WriteAllText(Path.Combine(watcherPath, "client.txt"), "client");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "sample.dcm"), Path.Combine(watcherPath, "client.dcm"));
        int Uploads(string name) => api.Requests.Count(r => r.Text.Contains("filename=" + name));
        // Created so GetFiles works on a first run. Comparing this snapshot afterwards shows that
        // a failed DICOM upload leaves no new scrubbed copy behind.
        var scrubbedCopies = Directory.CreateDirectory(Path.Combine(AnalyzerSettings.WorkingDir, "DICOMAnonymizer")).FullName;
        var copiesBefore = Directory.GetFiles(scrubbedCopies);

        var watcher = StartWatcher(api, watcherPath);
        await TestApi.Until(() => Uploads("server.txt") >= 3 && api.Requests.Any(r => r.Text.Contains("application/dicom")));
        _ = watcher.StopAsync(CancellationToken.None);

        Assert.True(Uploads("server.txt") >= 3);
        // A 4xx answer is not retried, so client.txt is sent once, while server.txt is sent again
        // and again. No file is deleted after a failed upload.
        Assert.Equal(1, Uploads("client.txt"));
        Assert.True(File.Exists(Path.Combine(watcherPath, "server.txt")));
        Assert.True(File.Exists(Path.Combine(watcherPath, "client.txt")));
        Assert.True(File.Exists(Path.Combine(watcherPath, "client.dcm")));
        Assert.Equal(copiesBefore, Directory.GetFiles(scrubbedCopies));
    }

    [Fact]
    public async Task KeepsPollingAfterTheWatchFolderWasGone()
    {
        using var api = new TestApi();
        var watcherPath = Directory.CreateTempSubdirectory().FullName;

        var watcher = StartWatcher(api, watcherPath, () => Directory.Delete(watcherPath));
        // The watcher has to survive starting without its folder; the folder comes back half a
        // second later.
        await Task.Delay(500);
        Directory.CreateDirectory(watcherPath);
        File.WriteAllText(Path.Combine(watcherPath, "later.txt"), "later");
        // Waits up to 20 seconds instead of the default 15.
        await TestApi.Until(() => api.Requests.Count == 1, 20);
        _ = watcher.StopAsync(CancellationToken.None);

        Assert.Contains("filename=later.txt", Assert.Single(api.Requests).Text);
    }
}
