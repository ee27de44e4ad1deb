// Stand-in for fo-dicom's DicomFile, which the NuGet registry here does not serve: only the
// HasValidHeader check that FileHelper.IsDicomFile calls.
namespace FellowOakDicom;

public static class DicomFile
{
    private const int PreambleLength = 128;

    /// <summary>
    /// True when the file holds a DICOM Part 10 header: a 128-byte preamble followed by "DICM".
    /// </summary>
    public static bool HasValidHeader(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[PreambleLength + 4];
        return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
            && header.AsSpan(PreambleLength).SequenceEqual("DICM"u8);
    }
}
