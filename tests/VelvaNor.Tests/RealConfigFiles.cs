using VelvaNor.Common;

namespace VelvaNor.Tests;

/// <summary>
/// The machine-wide config.json and config.lastgood, taken aside while a test uses the real
/// config path (which starts with neither) and put back afterwards.
/// </summary>
internal sealed class RealConfigFiles : IDisposable
{
    private readonly Dictionary<string, byte[]?> _saved = new();

    public RealConfigFiles()
    {
        string folder = Directory.CreateDirectory(Path.GetDirectoryName(AppConfig.GetConfigFilePath())!).FullName;
        foreach (string name in new[] { "config.json", "config.lastgood" })
        {
            string path = Path.Combine(folder, name);
            _saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            File.Delete(path);
        }
    }

    public void Dispose()
    {
        foreach ((string path, byte[]? bytes) in _saved)
        {
            if (bytes == null) File.Delete(path);
            else File.WriteAllBytes(path, bytes);
        }
    }
}
