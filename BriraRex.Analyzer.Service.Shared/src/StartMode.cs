/*
 * Service start modes, implicitly numbered 0 to 4 in order.
 */
namespace BriraRex.Analyzer.Service.Shared;

public enum StartMode
{
    Boot,
    System,
    Auto,
    Manual,
    Disabled
}
