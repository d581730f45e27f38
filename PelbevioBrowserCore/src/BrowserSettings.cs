namespace Pelbevio.Browser.Core;

/// <summary>
/// Reordering members of these enums changes their numeric values.
/// </summary>
public enum ThemePreference
{
    System,
    Light,
    Dark
}

/// <summary>
/// Which search engine new searches should use.
/// </summary>
public enum SearchEnginePreference
{
    Pelbevio,
    Brave
}

public enum StartupMode
{
    NewTab,
    RestorePreviousSession,
    SpecificPages
}

public enum QuickLinksPlacement
{
    Left,
    Top
}

public enum BookmarkTransferFormat
{
    PelbevioJson,
    BrowserHtml
}
