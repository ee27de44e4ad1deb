/*
 * Fixed names and file name for the Windows service, plus the modes None, Auto and Prompt with
 * explicit values 0 to 2.
 */
using System;
using Microsoft.Win32;
using static System.Environment;
using System.Net.Http;

namespace BriraRex.Analyzer.Service.Shared.Settings;

public static class ServiceSettings
{
    public const string DisplayName = "BriraRex Analyze Service";
    public const string Name        = "BriraRexAnalyze";
    public const string Descrption  = "BriraRex Analyze Image Processing Service";
    public const string Filename    = "BriraRex.Analyzer.Service.exe";
}

public enum UpdateMode
{
    None   = 0,
    Auto   = 1,
    Prompt = 2,
}
