/*
 * Holds a version string and a download URL returned by the server.
 */
namespace BriraRex.Analyzer.Service.Shared.ApiModels;

public class HealthResponse
{
    public string NewVersion  { get; set; }
    public string DownloadUrl { get; set; }
}
