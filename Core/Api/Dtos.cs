/*
 * Plain data shapes sent to and read from the service with the web JSON options, so each property
 * maps to a camelCase key. Only PlanDefinition computes anything: display strings and a savings
 * figure from its string amounts, parsed with the invariant culture so a dot is always the decimal
 * separator.
 */
using System.Globalization;

namespace CalbeRen.Core.Api;

public sealed class AppConfig
{
    /// <summary>
    /// An empty list rather than null when the JSON omits plans.
    /// </summary>
    public List<PlanDefinition> Plans { get; set; } = [];
}

// One plan of the pricing page; amounts are decimal strings such as "9.99".
public sealed class PlanDefinition
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public string? Label { get; set; }
    public string? Description { get; set; }
    public string? CtaText { get; set; }
    public string? TagText { get; set; }
    public string? CheckoutMonthly { get; set; }
    public string? CheckoutYearly { get; set; }
    public string? PricingMonthlyAmount { get; set; }
    public string? PricingYearlyAmount { get; set; }
    public string CurrencySymbol { get; set; } = "$";
    public List<string>? Features { get; set; }
    public bool? RequiresAuth { get; set; }
    public int? DisplayOrder { get; set; }

    /// <summary>
    /// A plan offers yearly billing when it has either a yearly checkout or a yearly price, even if
    /// the other is missing.
    /// </summary>
    public bool HasYearly => !string.IsNullOrEmpty(CheckoutYearly) || !string.IsNullOrEmpty(PricingYearlyAmount);

    // Whole percent saved by one yearly payment against twelve monthly ones.
    public int YearlySavingsPercent =>
        Amount(PricingMonthlyAmount) is > 0 and var monthly && Amount(PricingYearlyAmount) is { } yearly
            ? Math.Max(0, (int)Math.Round((1 - yearly / (12 * monthly)) * 100, MidpointRounding.AwayFromZero))
            : 0;

    /// <summary>
    /// Concatenates the raw string without parsing or formatting, so a missing amount shows the
    /// symbol alone.
    /// </summary>
    public string MonthlyPriceDisplay => CurrencySymbol + PricingMonthlyAmount;
    public string YearlyPriceDisplay => CurrencySymbol + PricingYearlyAmount;

    /// <summary>
    /// Feeds YearlySavingsPercent. With monthly "10" and yearly "96", 1 − 96/120 = 0.2 gives 20. A
    /// monthly amount that is missing, unparsable or not above zero gives 0, and a yearly price
    /// above twelve monthly ones is clamped to 0 instead of going negative.
    /// </summary>
    static decimal? Amount(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
}

// What the selection bubble asks of the service.
public sealed class TransformRequest
{
    public string Text { get; set; } = "";
    /// <summary>
    /// Used when the caller sets no mode.
    /// </summary>
    public string TransformMode { get; set; } = "direct";
    public string? Tone { get; set; }
    public string? ReadingLevel { get; set; }
    public string? TargetLanguage { get; set; }
    public string? InputLanguage { get; set; }
    public bool InputAlreadyMetered { get; set; }
    public string? CustomPrompt { get; set; }
    public string? PromptMode { get; set; }
    public List<string>? PreserveTerms { get; set; }
    public Dictionary<string, string>? Glossary { get; set; }
    public string? AppContext { get; set; }
    public string? Context { get; set; }
    public string? AlternateLanguage { get; set; }
}

public sealed class TransformResponse
{
    public string? Text { get; set; }
    public string? Language { get; set; }
}

public sealed class TranscriptionOptions
{
    public string? InputLanguage { get; set; }
    public string? OutputLanguage { get; set; }
    public string? TransformMode { get; set; }
    public string? Tone { get; set; }
    public string? CustomPrompt { get; set; }
    public string? PromptMode { get; set; }
    /// <summary>
    /// The dictation controller fills this with the settings' ActiveVocabulary query, which is
    /// enumerated into a JSON array when the request body is serialized.
    /// </summary>
    public IEnumerable<string>? Vocabulary { get; set; }
    public Dictionary<string, string>? Glossary { get; set; }
}

// What was heard, what to insert, its meaning in the spoken language, and the spoken language.
public sealed class TranscriptionResult
{
    /// <summary>
    /// Transcript and Text fall back to empty strings when the answer omits them; Meaning and
    /// Language stay null.
    /// </summary>
    public string Transcript { get; set; } = "";
    public string Text { get; set; } = "";
    public string? Meaning { get; set; }
    public string? Language { get; set; }
}

public sealed class AccountInfo
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Plan { get; set; }
}
