/*
 * Describes this machine and process for a health report, with every measurement stored as text.
 * Current is the only builder shown: it reads static values from AnalyzerSettings and
 * ComputerSettings and samples the running process. LastHeartbeat is stamped with local time and
 * its offset.
 */
using System;
using System.Diagnostics;
using System.Linq;
using BriraRex.Analyzer.Service.Shared.Settings;

namespace BriraRex.Analyzer.Service.Shared.ApiModels;

public class HealthPayload
{
    public string ClientVersion    { get; set; }
    public string IpAddress        { get; set; }

    public string HostName         { get; set; }

    public string UserName         { get; set; }

    public string OperatingSystem  { get; set; }
    
    public string DiskSpaceBytes   { get; set; }
    public string RamBytes         { get; set; }
    
    public DateTimeOffset? LastHeartbeat { get; set; }

    /// <summary>
    /// RamBytes is the process's private memory in decimal bytes. DiskSpaceBytes joins each drive
    /// as Name=free bytes, separated by semicolons. For example, two drives with 1024 and 2048 free
    /// give "C:\=1024;D:\=2048".
    /// </summary>
    public static HealthPayload Current()
    {
        // The process handle is disposed on return, after the memory figure has already been read
        // into the payload.
        using var process = Process.GetCurrentProcess();
        return new HealthPayload
        {
            ClientVersion   = AnalyzerSettings.Version,
            OperatingSystem = ComputerSettings.OperatingSystem,
            HostName        = ComputerSettings.MachineName,
            UserName        = ComputerSettings.UserName,
            IpAddress       = ComputerSettings.IpAddress,
            LastHeartbeat   = DateTimeOffset.Now,
            RamBytes        = process.PrivateMemorySize64.ToString(),
            DiskSpaceBytes  = string.Join(";", ComputerSettings.HardDrives.Select(hdd => $"{hdd.Name}={hdd.AvailableFreeSpace}"))
        };
    }
}
