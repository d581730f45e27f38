/*
 * Reads, writes and removes one JSON value per file path. A save writes to a sibling ".tmp" file
 * and then moves it over the target, and Delete removes both the target and that temporary name.
 */
using System.Text.Json;

namespace Pelbevio.Browser.Windows;

/// <summary>Small local-JSON helper: missing and corrupt files are empty.</summary>
internal static class AtomicJsonFile
{
    public static T? Load<T>(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path))
                : default;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return default;
        }
    }

    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Local data directory is unavailable."));
        // Serializing the whole value into the temporary file first means the target is replaced
        // only by a completely written file, through the overwriting move.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value));
        File.Move(temporaryPath, path, overwrite: true);
    }

    public static void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
        var temp = path + ".tmp";
        if (File.Exists(temp)) File.Delete(temp);
    }
}
