/*
 * Converts between BrowserPreferences and a JSON settings file under local application data. Load
 * never throws for a missing, unreadable or malformed file; it returns the defaults. Each absent
 * field falls back on its own: string values go through each codec's default, missing flags
 * default to false, except that quick links are visible and locked by default. Save normalizes the
 * preferences, writes a .tmp file and moves it over settings.json. Its I/O errors reach the
 * caller.
 */
using System.IO;
using System.Text.Json;
using Pelbevio.Browser.Core;

namespace Pelbevio.Browser.Windows;

/// <summary>Loads and atomically writes Pelbevio's small outside-page settings object.</summary>
internal sealed class LocalSettingsStore
{
    private readonly string _path;

    public LocalSettingsStore()
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _path = Path.Combine(root, "Pelbevio Browser", "settings.json");
    }

    public BrowserPreferences Load()
    {
        try
        {
            if (!File.Exists(_path)) return BrowserPreferences.Default;
            // When the file holds only the JSON literal null, raw is null and every field below
            // takes its default.
            Settings? raw = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_path));
            CausePreference cause = CausePreferenceCodec.ParseOrDefault(raw?.Cause);
            ThemePreference theme = ThemePreferenceCodec.ParseOrDefault(raw?.Theme);
            // Zoom is passed through the zoom policy even when the value is missing, so an
            // out-of-range stored number does not reach the preferences unchecked.
            int zoom = PageZoomPolicy.Normalize(raw?.PageZoomPercent);
            bool reducedMotion = raw?.ReducedMotion ?? false;
            bool highContrast = raw?.HighContrast ?? false;
            bool quickLinksVisible = raw?.QuickLinksVisible ?? true;
            QuickLinksPlacement quickLinksPlacement = QuickLinksPlacementCodec.ParseOrDefault(raw?.QuickLinksPlacement);
            bool quickLinksLocked = raw?.QuickLinksLocked ?? true;
            bool historyEnabled = raw?.HistoryEnabled ?? false;
            StartupMode startupMode = StartupModeCodec.ParseOrDefault(raw?.StartupMode);
            SearchEnginePreference searchEngine = SearchEnginePreferenceCodec.ParseOrDefault(raw?.SearchEngine);
            return new BrowserPreferences(
                cause, theme, zoom, reducedMotion, highContrast,
                quickLinksVisible, quickLinksPlacement, quickLinksLocked, historyEnabled, startupMode, searchEngine);
        }
        catch (Exception exception) when (
            exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return BrowserPreferences.Default;
        }
    }

    public void Save(BrowserPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)
            ?? throw new InvalidOperationException("Settings directory is unavailable."));

        string temporaryPath = _path + ".tmp";
        // Normalizing before writing keeps the file in the same bounded form that Load produces.
        BrowserPreferences normalized = preferences.Normalize();
        Settings settings = new(
            CausePreferenceCodec.ToWireValue(normalized.Cause),
            ThemePreferenceCodec.ToWireValue(normalized.Theme),
            normalized.PageZoomPercent,
            normalized.ReducedMotion,
            normalized.HighContrast,
            normalized.QuickLinksVisible,
            QuickLinksPlacementCodec.ToWireValue(normalized.QuickLinksPlacement),
            normalized.QuickLinksLocked,
            normalized.HistoryEnabled,
            StartupModeCodec.ToWireValue(normalized.StartupMode),
            SearchEnginePreferenceCodec.ToWireValue(normalized.SearchEngine));
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings));
        File.Move(temporaryPath, _path, overwrite: true);
    }

    /// <summary>
    /// Every field is nullable, so a file written with fewer fields, or one with some fields
    /// missing, still deserializes. Default serializer options are used both ways, so the JSON
    /// property names are these parameter names.
    /// </summary>
    private sealed record Settings(
        string? Cause = null,
        string? Theme = null,
        int? PageZoomPercent = null,
        bool? ReducedMotion = null,
        bool? HighContrast = null,
        bool? QuickLinksVisible = null,
        string? QuickLinksPlacement = null,
        bool? QuickLinksLocked = null,
        bool? HistoryEnabled = null,
        string? StartupMode = null,
        string? SearchEngine = null);
}
