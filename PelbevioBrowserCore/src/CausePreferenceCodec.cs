/*
 * Converts CausePreference to and from the lowercase header value "human" or "cat". Parsing
 * ignores case, and any other value, null included, reads as Cat.
 */
namespace Pelbevio.Browser.Core;

public enum CausePreference
{
    Cat,
    Human
}

public static class CausePreferenceCodec
{
    public const string HeaderName = "X-Cause-Preference";

    public static string ToWireValue(this CausePreference preference) =>
        preference == CausePreference.Human ? "human" : "cat";

    public static CausePreference ParseOrDefault(string? value) =>
        string.Equals(value, "human", StringComparison.OrdinalIgnoreCase)
            ? CausePreference.Human
            : CausePreference.Cat;
}
