/*
 * Matches omnibox text on the device against a fixed rule table and returns at most one internal
 * promotion. All promotions share the same label.
 */
namespace Pelbevio.Browser.Core;

/// <summary>
/// A browser-owned Pelbevio promotion.
/// </summary>
public sealed record InternalPromotion(
    string Id,
    string Label,
    string Title,
    Uri Url);

/// <summary>
/// Treats omnibox text as private local input. The matching happens on
/// device against a fixed set of rules.
/// </summary>
public sealed class ContextualPromotionEngine
{
    private const string Label = "Pelbevio recommendation";

    /// <summary>
    /// Each rule holds an id, lowercase terms, a title and a target. Rules are checked in array
    /// order, so the first rule with any matching term wins.
    /// </summary>
    private static readonly (string Id, string[] Terms, string Title, string Url)[] Rules =
    [
        ("allergy-translator", ["allergy", "allergies", "pollen"], "Understand an allergy report", "https://tools.pelbevio.example/allergy"),
        ("pregnancy-log", ["pregnancy", "prenatal"], "Private pregnancy log", "https://tools.pelbevio.example/pregnancy"),
        ("feline-wellness", ["feline care", "cat health", "cat wellness"], "Feline wellness guide", "https://tools.pelbevio.example/feline")
    ];

    public InternalPromotion? Match(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        // Lowercasing the trimmed query lets the ordinal substring test match terms in any case,
        // so "Cat Health tips" matches the feline rule. A term also matches inside a longer word.
        var normalized = query.Trim().ToLowerInvariant();
        foreach (var rule in Rules)
        {
            if (rule.Terms.Any(term => normalized.Contains(term, StringComparison.Ordinal)))
            {
                return new InternalPromotion(rule.Id, Label, rule.Title, new Uri(rule.Url));
            }
        }

        return null;
    }
}
