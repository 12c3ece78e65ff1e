namespace Oblatix.ManicTime.Infrastructure.Paths;

/// <summary>
/// The folder that holds the server's data files; made and filled from the shipped defaults on first use.
/// </summary>
public class DataFolder
{
    public string Path { get; }

    public DataFolder(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(Path);
        foreach (var file in Directory.GetFiles(System.IO.Path.Combine(AppContext.BaseDirectory, "Defaults")))
        {
            var target = System.IO.Path.Combine(Path, System.IO.Path.GetFileName(file));
            if (!File.Exists(target))
                File.Copy(file, target);
        }
    }

    public string GetFile(string fileName) => System.IO.Path.Combine(Path, fileName);
}
