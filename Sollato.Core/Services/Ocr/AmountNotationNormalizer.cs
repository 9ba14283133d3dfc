/*
 * Turns dot-grouped thousands such as 1.234.567 into 1,234,567 and leaves all other text
 * unchanged.
 */
using System.Text.RegularExpressions;

namespace Sollato.Core.Services.Ocr;

public static partial class AmountNotationNormalizer
{
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return MisrecognizedThousandsSeparatorPattern().Replace(
            text,
            static match => match.Value.Replace('.', ','));
    }

    /// <summary>
    /// The lookarounds reject a run that touches another digit or dot, so 3.14, 1.2345 and 1234.567
    /// stay unchanged.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])\d{1,3}(?:\.\d{3})+(?![\d.])")]
    private static partial Regex MisrecognizedThousandsSeparatorPattern();
}
