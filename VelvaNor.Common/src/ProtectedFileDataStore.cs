using System.Text;
using System.Text.Json;
using Google.Apis.Json;
using Google.Apis.Util.Store;

namespace VelvaNor.Common;

/// <summary>
/// Google's token store for the calendar sign-in, in one machine-wide folder. Each value is a file
/// named as Google's plain <see cref="FileDataStore"/> names it, holding the same JSON protected
/// with DPAPI (<see cref="ConfigProtection.ProtectBytes"/>), so a copy taken off the bay does not
/// read. Every write goes to a ".tmp" file first, which is then renamed over the old file.
/// </summary>
public sealed class ProtectedFileDataStore : IDataStore
{
    private readonly string _folder;

    /// <summary>The folder is created when missing.</summary>
    public ProtectedFileDataStore(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    public Task StoreAsync<T>(string key, T value)
    {
        WriteProtected(PathOf<T>(key), NewtonsoftJsonSerializer.Instance.Serialize(value));
        return Task.CompletedTask;
    }

    public Task DeleteAsync<T>(string key)
    {
        File.Delete(PathOf<T>(key));
        return Task.CompletedTask;
    }

    /// <summary>The stored value, or the type's default when there is none.</summary>
    public Task<T> GetAsync<T>(string key)
    {
        string path = PathOf<T>(key);
        if (!File.Exists(path)) return Task.FromResult(default(T)!);
        string json = Encoding.UTF8.GetString(ConfigProtection.UnprotectBytes(File.ReadAllBytes(path)));
        return Task.FromResult(NewtonsoftJsonSerializer.Instance.Deserialize<T>(json));
    }

    public Task ClearAsync()
    {
        foreach (string file in Directory.GetFiles(_folder)) File.Delete(file);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Protects, in place, the plain JSON token files that Google's <see cref="FileDataStore"/>
    /// left in <paramref name="folder"/>; files already protected are left as they are.
    /// </summary>
    public static void MigrateFolder(string folder)
    {
        foreach (string file in Directory.GetFiles(folder))
        {
            if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                byte[] bytes = File.ReadAllBytes(file);
                // A plain file is JSON text; protected bytes never parse as JSON.
                try { using (JsonDocument.Parse(bytes)) { } }
                catch (JsonException) { continue; }
                WriteProtected(file, Encoding.UTF8.GetString(bytes));
            }
            catch (IOException) { /* in use or unreadable: the next connect tries again */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    private string PathOf<T>(string key) => Path.Combine(_folder, FileDataStore.GenerateStoredKey(key, typeof(T)));

    private static void WriteProtected(string path, string json)
    {
        File.WriteAllBytes(path + ".tmp", ConfigProtection.ProtectBytes(Encoding.UTF8.GetBytes(json)));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
