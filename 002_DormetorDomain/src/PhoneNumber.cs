/*
 * Keeps a phone number as exactly ten digits stripped from any input formatting, and compares and
 * hashes by that digit string. Format turns stored text back into a display form.
 */
namespace Dormetor.Domain;

using System;
using System.Linq;

public sealed class PhoneNumber : IEquatable<PhoneNumber>
{
    public string Value { get; }

    private PhoneNumber(string normalizedDigits)
    {
        Value = normalizedDigits;
    }

    public static PhoneNumber Create(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new ArgumentException("Phone number is required.", nameof(raw));
        }

        // Non-digits are dropped, so "(212) 555-0100" becomes "2125550100"; a leading country code
        // makes eleven digits and is rejected.
        var normalized = new string(raw.Where(char.IsDigit).ToArray());
        if (normalized.Length != 10)
        {
            throw new ArgumentException($"Phone number '{raw}' must contain exactly 10 digits.", nameof(raw));
        }

        return new PhoneNumber(normalized);
    }

    /// <summary>
    /// Never throws. Text without exactly ten digits comes back unchanged, with null returned as
    /// empty, while ten digits become "(XXX) XXX-XXXX".
    /// </summary>
    public static string Format(string stored)
    {
        var digits = new string((stored ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length != 10)
        {
            return stored ?? string.Empty;
        }

        return $"({digits.Substring(0, 3)}) {digits.Substring(3, 3)}-{digits.Substring(6)}";
    }

    public bool Equals(PhoneNumber? other) => other is not null && Value == other.Value;

    public override bool Equals(object? obj) => Equals(obj as PhoneNumber);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value;
}
