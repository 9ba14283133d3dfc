namespace Sollato.Core.Indexing;

/// <summary>
/// Tells cloud placeholders (OneDrive and the like) whose content is not on disk, so that reading
/// them does not start a download.
/// </summary>
public static class CloudFileStatus
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    public static bool IsCloudOnly(string path)
    {
        var info = new FileInfo(path);
        // A file that is not there is not a placeholder either.
        if (!info.Exists)
        {
            return false;
        }

        return (info.Attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
    }
}
