/*
 * Parses and checks numbers typed in edit fields. ParseDoubleArithmetic runs the recursive-descent
 * Parser over the whole text and rejects leftover characters or a non-finite result;
 * ParseIntArithmetic rounds that value. Validate accepts only a plain invariant-culture number,
 * while ValidateArithmetic accepts an expression and checks its decimals by rounding. Both then
 * pass the value to CheckRange, which builds the message.
 */
using System.Globalization;

namespace SoftwareCommon.Utilities;

/// <summary>
/// Numbers typed in edit fields. The Arithmetic forms also take an expression of numbers with
/// + - * / and parentheses ("2*150+0.5"). Validate returns the message to show, null when valid.
/// </summary>
public static class Number
{
    public static double ParseDoubleArithmetic(string? text)
    {
        // Null text becomes empty, which ParseFactor rejects because no digits are found.
        var parser = new Parser(text ?? "");
        var value = parser.ParseExpression();
        // AtEnd skips trailing spaces first, so "2 3" fails here after reading 2. "1/0" gives
        // infinity and is rejected as non-finite.
        if (!parser.AtEnd || !double.IsFinite(value)) throw new FormatException($"'{text}' is not a valid number or expression.");
        return value;
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 becomes 2. The checked cast throws
    /// OverflowException outside the int range.
    /// </summary>
    public static int ParseIntArithmetic(string? text) => checked((int)System.Math.Round(ParseDoubleArithmetic(text)));

    /// <summary>
    /// text must be a plain number with at most decimals decimals (0: an integer) within
    /// [min, max].
    /// </summary>
    public static string? Validate(string? text, string unit = "", int decimals = 0, double? min = null, double? max = null)
    {
        var trimmed = text?.Trim() ?? "";
        // With decimals 0, "1.0" fails int parsing and is reported as not an integer.
        bool valid = decimals == 0
            ? int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
            : double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        if (!valid) return decimals == 0 ? "Value must be an integer." : "Value must be a number.";

        var separator = trimmed.IndexOf('.');
        // Counts the digits after the first '.', trailing zeros included: "1.250" with decimals 2
        // has 3 and is refused.
        if (separator >= 0 && trimmed.Length - separator - 1 > decimals) return $"Value cannot have more than {decimals} decimals.";

        return CheckRange(double.Parse(trimmed, CultureInfo.InvariantCulture), unit, min, max);
    }

    /// <summary>
    /// The form callers name dMin and dMax.
    /// </summary>
    public static string? Validate(string? text, string unit, int decimals, double? dMin, double? dMax, bool _ = false)
        => Validate(text, unit, decimals, min: dMin, max: dMax);

    /// <summary>
    /// text must be a number or expression whose value lies within [min, max] and, unless
    /// anyDecimals is set, has at most decimals decimals.
    /// </summary>
    public static string? ValidateArithmetic(string? text, string unit = "", int decimals = 0, double? min = null, double? max = null, bool anyDecimals = false)
    {
        double value;
        try
        {
            value = ParseDoubleArithmetic(text);
        }
        catch (FormatException)
        {
            return "Value must be a number or an arithmetic expression.";
        }

        // The 1e-9 tolerance absorbs binary error: "0.1+0.2" passes with decimals 1, while "2.55"
        // is 0.05 from its rounding and fails.
        if (!anyDecimals && System.Math.Abs(value - System.Math.Round(value, decimals)) > 1e-9)
            return decimals == 0 ? "Value must be an integer." : $"Value cannot have more than {decimals} decimals.";

        return CheckRange(value, unit, min, max);
    }

    private static string? CheckRange(double value, string unit, double? min, double? max)
    {
        var suffix = unit == "" ? "" : " " + unit;
        // A comparison with a null bound is false, so a missing min or max never triggers.
        if (value < min || value > max)
        {
            if (min == null) return $"Value cannot be greater than {max}{suffix}.";
            if (max == null) return $"Value cannot be less than {min}{suffix}.";
            return $"Value must be between {min} and {max}{suffix}.";
        }

        return null;
    }

    /// <summary>
    /// expression := term (('+' | '-') term)*; term := factor (('*' | '/') factor)*;
    /// factor := ('+' | '-') factor | number | '(' expression ')'.
    /// </summary>
    private class Parser(string text)
    {
        /// <summary>
        /// The only parse state. It only moves forward and is shared by every parse method.
        /// </summary>
        private int _position;

        public bool AtEnd
        {
            get
            {
                SkipSpaces();
                return _position == text.Length;
            }
        }

        public double ParseExpression()
        {
            var value = ParseTerm();
            while (Accept('+') || Accept('-'))
            {
                // Accept has just consumed the operator, so it sits at _position - 1. The loop
                // folds left to right: "8-2-1" gives 5.
                value = text[_position - 1] == '+' ? value + ParseTerm() : value - ParseTerm();
            }
            return value;
        }

        private double ParseTerm()
        {
            var value = ParseFactor();
            while (Accept('*') || Accept('/'))
            {
                // Same left fold: "8/2*2" gives 8, not 2.
                value = text[_position - 1] == '*' ? value * ParseFactor() : value / ParseFactor();
            }
            return value;
        }

        private double ParseFactor()
        {
            // Unary signs recurse, so "--2" is 2 and "-2*3" is -6, because the sign binds tighter
            // than '*'.
            if (Accept('+')) return ParseFactor();
            if (Accept('-')) return -ParseFactor();
            if (Accept('('))
            {
                var value = ParseExpression();
                if (!Accept(')')) throw new FormatException("Missing ')'.");
                return value;
            }

            // Accept has already skipped spaces, so start is the first digit. The scan takes
            // digits and dots only; "1.2.3" then fails TryParse, and "1e3" stops before 'e', which
            // AtEnd rejects.
            var start = _position;
            while (_position < text.Length && (char.IsAsciiDigit(text[_position]) || text[_position] == '.')) _position++;
            if (!double.TryParse(text.AsSpan(start, _position - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
                throw new FormatException($"A number is expected at position {start}.");
            return number;
        }

        private bool Accept(char c)
        {
            SkipSpaces();
            // A mismatch consumes nothing, so the caller can try another character.
            if (_position >= text.Length || text[_position] != c) return false;
            _position++;
            return true;
        }

        private void SkipSpaces()
        {
            while (_position < text.Length && char.IsWhiteSpace(text[_position])) _position++;
        }
    }
}
