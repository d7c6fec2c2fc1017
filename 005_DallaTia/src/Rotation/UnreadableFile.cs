namespace DallaTia.Rotation;

/// <summary>Why a song's file couldn't be opened, in words for the host.</summary>
public static class UnreadableFile
{
    public static string? Reason(Exception ex) => ex switch
    {
        FileNotFoundException or DirectoryNotFoundException => "the file is missing",
        UnauthorizedAccessException => "DallaTia isn't allowed to open the file",
        IOException => "the file can't be read (" + ex.Message + ")",
        _ => ex.Message,
    };
}
