/*
 * Reports whether a path holds a valid DICOM header, returning false on any error.
 */
namespace BriraRex.Analyzer.Service.Shared;

public static class FileHelper
{
    public static bool IsDicomFile(string filePath)
    {
        try
        {
            return FellowOakDicom.DicomFile.HasValidHeader(filePath);
        }
        catch(Exception)
        {
            return false;
        }
    }
}
