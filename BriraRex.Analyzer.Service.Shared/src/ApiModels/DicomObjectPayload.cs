/*
 * Carries one named file's raw bytes as an API payload.
 */
namespace BriraRex.Analyzer.Service.Shared.ApiModels;

    public class DicomObjectPayload
    {
        public string FileName { get; set; }
        public byte[] FileContent { get; set; }
    }
