/*
 * Forwards edited text to Number's parsing and validation, naming the bounds minValue and maxValue
 * and the decimal limit maxDecimals.
 */
namespace SoftwareCommon.Utilities;

/// <summary>
/// Number's checks and parsing as extensions of the edited text.
/// </summary>
public static class StringExtensions
{
    public static string? Validate(this string? text, string unit = "", int maxDecimals = 0, double? minValue = null, double? maxValue = null)
        => Number.Validate(text, unit, maxDecimals, min: minValue, max: maxValue);

    /// <summary>
    /// anyDecimals is not passed through, so the decimal check always applies here.
    /// </summary>
    public static string? ValidateArithmetic(this string? text, string unit = "", int maxDecimals = 0, double? minValue = null, double? maxValue = null)
        => Number.ValidateArithmetic(text, unit, maxDecimals, minValue, maxValue);

    public static double ParseDoubleArithmetic(this string? text) => Number.ParseDoubleArithmetic(text);

    public static int ParseIntArithmetic(this string? text) => Number.ParseIntArithmetic(text);
}
