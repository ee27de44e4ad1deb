/*
 * Updater phases, with Unknown as the zero default.
 */
namespace BriraRex.Analyzer.Service.Shared.Models;

public enum UpdaterMode
{
    Unknown = 0,
    Download,
    
    Install,
    
    CleanUp
}
