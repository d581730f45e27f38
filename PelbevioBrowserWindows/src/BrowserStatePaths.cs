namespace Pelbevio.Browser.Windows;

internal static class BrowserStatePaths
{
    /// <summary>
    /// Per user, e.g. "b.json" gives LocalApplicationData\Pelbevio Browser\b.json.
    /// </summary>
    public static string Get(string fileName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Pelbevio Browser", fileName);
}
