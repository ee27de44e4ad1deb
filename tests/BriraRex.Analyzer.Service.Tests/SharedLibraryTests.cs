/*
 * Covers the shared helpers: the stored client secret, the DICOM header check, saving the settings
 * file and the health payload. The Save test swaps the static WorkingDir and restores it in
 * finally, because other tests read it.
 */
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using BriraRex.Analyzer.Service.Shared;
using BriraRex.Analyzer.Service.Shared.ApiModels;
using BriraRex.Analyzer.Service.Shared.Settings;
using Xunit;

namespace BriraRex.Analyzer.Service.Tests;

public class SharedLibraryTests
{
    [Fact]
    public void SecretIsStoredEncryptedWithTheDeviceIdAndReadBackOnANewInstance()
    {
        // The setter alone stores the secret; this instance is then discarded.
        new AuthenticationSettings { Secret = "s3cret-value" };

        var readBack = new AuthenticationSettings();
        Assert.Equal("s3cret-value", readBack.Secret);
        // DeviceId stays the same across fresh instances.
        Assert.Equal(readBack.DeviceId, new AuthenticationSettings().DeviceId);

        // The raw stored value must not contain the secret in clear text.
        var stored = DeviceStorageHelper.GetValue("ClientKey", null);
        Assert.DoesNotContain("s3cret-value", stored);
        string wrongPassword;
        // With a wrong key, AES-CBC decryption mostly fails on the padding and throws. It can also
        // yield garbage that passes the padding check, so both outcomes are accepted as long as
        // the secret is not returned.
        try { wrongPassword = CryptoManager.DecryptWithPassword(stored, "another-device"); }
        catch (CryptographicException) { wrongPassword = null; }
        Assert.NotEqual("s3cret-value", wrongPassword);
    }

    [Fact]
    public void IsDicomFileTellsPart10FilesFromOthers()
    {
        var text = Path.GetTempFileName();
        // DICM at offset 200 instead of 128 must not pass.
        File.WriteAllText(text, new string('x', 200) + "DICM");

        Assert.True(FileHelper.IsDicomFile(Path.Combine(AppContext.BaseDirectory, "data", "sample.dcm")));
        Assert.False(FileHelper.IsDicomFile(text));
        // A missing file must give false rather than throw.
        Assert.False(FileHelper.IsDicomFile(text + ".missing"));
    }

    [Fact]
    public void SaveRewritesTheAnalyzeSectionKeepsTheOthersAndLeavesTheSecretOut()
    {
        var workingDir = AnalyzerSettings.WorkingDir;
        AnalyzerSettings.WorkingDir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var file = Path.Combine(AnalyzerSettings.WorkingDir, AnalyzerSettings.SettingsFile);
            // The Logging section must survive Save, while the Analyze section is rewritten, with
            // AETitle going from OLD to NEW.
            File.WriteAllText(file, """{ "Logging": { "LogLevel": { "Default": "Warning" } }, "Analyze": { "AETitle": "OLD" } }""");

            new AnalyzerSettings
            {
                AETitle = "NEW",
                StorePort = 11112,
                Authentication = new AuthenticationSettings { ClientId = "client-1", Secret = "saved-secret" }
            }.Save();

            var text = File.ReadAllText(file);
            var json = JObject.Parse(text);
            Assert.Equal("Warning", (string)json["Logging"]["LogLevel"]["Default"]);
            Assert.Equal("NEW", (string)json["Analyze"]["AETitle"]);
            Assert.Equal(11112, (int)json["Analyze"]["StorePort"]);
            Assert.Equal("client-1", (string)json["Analyze"]["Authentication"]["ClientId"]);
            // The secret is kept out of the file entirely, not even as a key name.
            Assert.DoesNotContain("Secret", text);
        }
        finally
        {
            AnalyzerSettings.WorkingDir = workingDir;
        }
    }

    [Fact]
    public void HealthPayloadReportsTheHost()
    {
        var payload = HealthPayload.Current();

        Assert.Equal(AnalyzerSettings.Version, payload.ClientVersion);
        Assert.Equal(Environment.MachineName, payload.HostName);
        Assert.False(string.IsNullOrWhiteSpace(payload.OperatingSystem));
        // The disk text must contain "/=", and RamBytes must parse as a positive number.
        Assert.Contains("/=", payload.DiskSpaceBytes);
        Assert.True(long.Parse(payload.RamBytes) > 0);
    }
}
