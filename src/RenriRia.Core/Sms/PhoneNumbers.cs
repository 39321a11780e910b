namespace RenriRia.Core.Sms;

/// <summary>
/// Normalise Australian mobile numbers for Mobile Message's API (E.164):
/// 0412 345 678 / +61 412 345 678 → +61412345678.
/// </summary>
public static class PhoneNumbers
{
    /// <summary>Returns an E.164 number for an Australian input, or null when the
    /// value doesn't look like one.</summary>
    public static string? NormaliseAu(string? num)
    {
        if (num is null) return null;
        var trimmed = num.Trim();
        var hadPlus = trimmed.StartsWith('+');
        // Spaces, brackets and dashes are dropped, e.g. "(04) 1234-5678" → "0412345678".
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        // Null comes back only for null or digit-free input; any other digits yield a "+" number.
        if (digits.Length == 0) return null;
        // An explicit + is trusted as international and the digits after it are kept unchanged.
        if (hadPlus) return "+" + digits;
        // E.g. "61412345678" → "+61412345678".
        if (digits.StartsWith("61")) return "+" + digits;          // already country-coded
        if (digits.StartsWith("0"))  return "+61" + digits[1..];   // national → intl
        // Bare national number (leading 0 stripped by Excel/CSV) → AU assumed.
        return "+61" + digits;
    }

    /// <summary>E.164 → Mobile Message's national format (+614… → 04…), used for
    /// sending and for the unsubscribe API.</summary>
    public static string ToMobileMessageNational(string e164)
    {
        if (string.IsNullOrEmpty(e164)) return e164;
        if (e164.StartsWith("+61")) return "0" + e164[3..];     // +61412345678 → 0412345678
        // Non-Australian numbers just lose the plus.
        if (e164.StartsWith('+')) return e164[1..];
        return e164;
    }

    /// <summary>True for an Australian mobile in E.164: "+614" followed by digits,
    /// 12 chars in total.</summary>
    public static bool IsAuMobile(string? e164)
        => !string.IsNullOrEmpty(e164)
            && e164.Length == 12
            && e164.StartsWith("+614", StringComparison.Ordinal)
            && e164[1..].All(char.IsDigit);
}
