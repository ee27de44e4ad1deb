/*
 * Bit-flag service type values that match the Windows service type constants.
 */
namespace BriraRex.Analyzer.Service.Shared;

public enum ServiceType : uint
{
    KernelDriver      = 0x01,
    FileSystemDriver  = 0x02,
    Adapter           = 0x04,
    RecognizerDriver  = 0x08,
    OwnProcess        = 0x10,
    ShareProcess      = 0x20,
    Interactive       = 0x100,
}
