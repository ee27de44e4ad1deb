/*
 * Gathers details about the host for reporting: administrator rights, OS name, user, machine,
 * domain, IPv4 addresses and ready drives. Nothing is cached, so every read queries the system
 * again. Most getters catch any exception and return "Unknown" or an empty drive list so that one
 * failed lookup does not stop the report. IpAddress instead returns the exception's message.
 * IsAdministrator and OperatingSystem have no catch, so their failures propagate to the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace BriraRex.Analyzer.Service.Shared.Settings;

public class ComputerSettings
{
    public static bool IsAdministrator()
    {
        // Uses the Windows identity of the current process.
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }     

    public static string OperatingSystem
    {
        get
        {
            // On Windows the product name comes from the registry's CurrentVersion key; on other
            // platforms the runtime's OS description is used.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
#pragma warning disable CA1416 // Validate platform compatibility
                return Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion").GetValue("productName").ToString();
#pragma warning restore CA1416 // Validate platform compatibility
            }
            return RuntimeInformation.OSDescription;
        }
    }

    public static string UserName
    {
        get
        {
            try
            {
                return Environment.UserName;
            }
            catch (Exception e)
            {
                return "Unknown";
            }
        }
    }

    public static string MachineName
    {
        get
        {
            try
            {
                return Environment.MachineName;
            }
            catch (Exception e)
            {
                return "Unknown";
            }
        }
    }

    public static string Domain
    {
        get
        {
            try
            {
                return Environment.UserDomainName;
            }
            catch (Exception e)
            {
                return "Unknown";
            }
        }
    }

    public static string IpAddress
    {
        get
        {
            try
            {
                var host = Dns.GetHostName();
                // Keeps only IPv4 (InterNetwork) addresses and drops IPv6 addresses.
                var ip = Dns.GetHostAddresses(host).Where(i => i.AddressFamily == AddressFamily.InterNetwork);
                // Several addresses become one string separated by ';'; if there are no IPv4
                // addresses, the result is an empty string.
                return ip is null ? null : String.Join(';', ip);
            }
            catch (Exception e)
            {
                // On failure the exception message is returned in place of the address list.
                return e.Message;
            }
        }
    }

    public static IEnumerable<DriveSettings> HardDrives
    {
        get
        {
            try
            {
                // The IsReady filter leaves out drives, such as an empty removable drive, whose
                // size properties cannot be read.
                return DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new DriveSettings()
                {
                    Name = d.Name,
                    AvailableFreeSpace = d.AvailableFreeSpace,
                    TotalSize = d.TotalSize
                }).ToList();
            }
            catch (Exception e)
            {
                return Array.Empty<DriveSettings>();
            }
        }
    }
}

/// <summary>
/// Sizes are in bytes, as DriveInfo reports them.
/// </summary>
public class DriveSettings
{
    public string Name { get; set; }
    public long TotalSize { get; set; }
    public long AvailableFreeSpace { get; set; }
}
