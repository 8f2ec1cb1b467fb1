namespace ezsshShared.Services;

public static class FileService
{
    /// <summary>
    /// Creates the folder under the user's local application data if it is missing. An empty file
    /// name returns the folder itself.
    /// </summary>
    public static string CreateFilePath(string fileName, string folderName)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folderName);
        Directory.CreateDirectory(folder);
        return string.IsNullOrEmpty(fileName) ? folder : Path.Combine(folder, fileName);
    }
}
