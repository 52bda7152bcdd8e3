// Stand-in for the CommunityToolkit.Maui package's FileSaver, which the registry does not serve: instead of
// asking where to save with the platform's dialog, it writes the stream to that file name in Folder.
namespace CommunityToolkit.Maui.Storage;

public static class FileSaver
{
    public static string Folder { get; set; } = Environment.CurrentDirectory;

    public static async Task<string> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(Folder, fileName);
        await using var file = File.Create(path);
        await stream.CopyToAsync(file, cancellationToken);
        return path;
    }
}
