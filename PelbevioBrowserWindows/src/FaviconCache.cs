/*
 * Caches one icon per website origin as a file under a local directory, so every page on the same
 * scheme, host and port shares an icon. TryGetCachePath turns a page URI into a hashed file path,
 * and both TryLoad and StoreAsync rely on it, giving up when it rejects the URI. StoreAsync checks
 * the download's size and first-frame dimensions, skips writes that would not change the file, and
 * replaces the file through a temporary copy. TryLoad decodes the stored file into a frozen image
 * and returns null on a missing file or a read error.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace Pelbevio.Browser.Windows;

/// <summary>Local, bounded website-icon cache keyed by origin rather than exact page URL.</summary>
internal sealed class FaviconCache
{
    /// <summary>
    /// Upper limit on a downloaded icon, 262,144 bytes; StoreAsync rejects the whole download as
    /// soon as the running total would pass it.
    /// </summary>
    private const int MaximumFaviconBytes = 256 * 1024;
    private readonly string _directory;

    /// <summary>
    /// A null, empty or whitespace directory falls back to the favicons folder under local
    /// application data. The folder is not created here; only StoreAsync creates it.
    /// </summary>
    public FaviconCache(string? directory = null)
    {
        if (!string.IsNullOrWhiteSpace(directory))
        {
            _directory = directory;
            return;
        }

        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _directory = Path.Combine(root, "Pelbevio Browser", "favicons");
    }

    public System.Windows.Media.ImageSource? TryLoad(Uri pageUri)
    {
        if (!TryGetCachePath(pageUri, out string path) || !File.Exists(path))
            return null;

        try
        {
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards
            // and a later StoreAsync can replace it.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Bypasses WPF's image cache by URI, so an icon file replaced at the same path is read
            // again rather than served from an earlier load.
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Decodes the image down to 32 pixels wide, keeping its aspect ratio, which keeps
            // memory small for large icons.
            image.DecodePixelWidth = 32;
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            // Freezing makes the image read-only and usable from threads other than the one that
            // created it.
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    public async Task<bool> StoreAsync(Uri pageUri, Stream faviconStream)
    {
        ArgumentNullException.ThrowIfNull(faviconStream);
        if (!TryGetCachePath(pageUri, out string path))
            return false;

        string? temporaryPath = null;
        try
        {
            using MemoryStream content = new();
            byte[] buffer = new byte[8 * 1024];
            while (true)
            {
                int read = await faviconStream.ReadAsync(buffer.AsMemory(0, buffer.Length));
                if (read == 0) break;
                // Example: after 32 full 8 KiB reads the total is exactly 262,144; any further
                // byte makes this check fail and returns false.
                if (content.Length + read > MaximumFaviconBytes)
                    return false;
                await content.WriteAsync(buffer.AsMemory(0, read));
            }
            if (content.Length == 0)
                return false;

            byte[] bytes = content.ToArray();
            using (MemoryStream decodeStream = new(bytes, writable: false))
            {
                BitmapDecoder decoder = BitmapDecoder.Create(
                    decodeStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapFrame? frame = decoder.Frames.FirstOrDefault();
                // Only the first frame is checked. It must be between 1 and 2048 pixels on each
                // side, or nothing is stored.
                if (frame is null || frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ||
                    frame.PixelWidth > 2048 || frame.PixelHeight > 2048)
                {
                    return false;
                }
            }

            // False here means "nothing written": the same bytes are already cached.
            if (File.Exists(path) && (await File.ReadAllBytesAsync(path)).AsSpan().SequenceEqual(bytes))
                return false;

            Directory.CreateDirectory(_directory);
            temporaryPath = path + ".tmp";
            await File.WriteAllBytesAsync(temporaryPath, bytes);
            // Writing to a .tmp file and then moving it over the target means a reader sees either
            // the old complete file or the new one, never a partial write.
            File.Move(temporaryPath, path, overwrite: true);
            // Clearing the path tells the finally block that the move succeeded and there is no
            // temporary file to delete.
            temporaryPath = null;
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            NotSupportedException or ArgumentException)
        {
            return false;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); }
                catch (Exception cleanupException) when (
                    cleanupException is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private bool TryGetCachePath(Uri pageUri, out string path)
    {
        path = string.Empty;
        // Only absolute http and https URIs get a cache path; other schemes and relative URIs make
        // both callers return early.
        if (!pageUri.IsAbsoluteUri || pageUri.Scheme is not ("http" or "https"))
            return false;

        string port = pageUri.IsDefaultPort ? string.Empty : $":{pageUri.Port}";
        string origin = pageUri.Scheme.ToLowerInvariant() + "://" + pageUri.IdnHost.ToLowerInvariant() + port;
        // The lowercase hex SHA-256 of the origin string gives a 64-character file name that is
        // valid on disk whatever characters the host holds.
        string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin))).ToLowerInvariant();
        path = Path.Combine(_directory, name + ".png");
        return true;
    }
}
