using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using BriraRex.Analyzer.Service.Shared.Settings;

namespace BriraRex.Analyzer.Service.Shared;

public static class DeviceStorageHelper
{
    private const string RootRegistryKey = @"Software\BriraRex\Analyze\";

    public static string GetValue(string name, Func<string> whenNull)
    {
        object val;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            using var key = Registry.LocalMachine.CreateSubKey(RootRegistryKey);
            val = key.GetValue(name);

            if (val == null && whenNull != null)
            {
                val = whenNull();
                key.SetValue(name, val);
            }


            return val?.ToString();
        }
        else
        {
            throw new NotImplementedException();
        }
    }

    public static string SetValue(string name, string value)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            using var key = Registry.LocalMachine.CreateSubKey(RootRegistryKey);

            if (string.IsNullOrWhiteSpace(value))
                key.DeleteValue(name, false);
            else
                key.SetValue(name, value);

            return value;
        }
        else
        {
            throw new NotImplementedException();
        }
    }
}
