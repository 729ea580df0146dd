/*
 * Walks up from the given path, or the current directory, to the nearest directory that holds a
 * .sln file, and returns null if no ancestor has one.
 */
namespace TransApp.Utils;

internal class VisualStudioProviderUtil
{
    public static DirectoryInfo? TryGetSolutionDirectoryInfo(string? currentPath = null)
    {
        var directory = new DirectoryInfo(currentPath ?? Directory.GetCurrentDirectory());
        while (directory != null && !directory.GetFiles("*.sln").Any())
        {
            directory = directory.Parent;
        }

        return directory;
    }
}
