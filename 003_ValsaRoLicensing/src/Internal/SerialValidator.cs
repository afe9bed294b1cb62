/*
 * Checks customer-entered serials offline: Normalize reduces raw input to a canonical 20-character
 * string or null, and IsValid then compares the last character with a checksum computed from the
 * first nineteen. Invalid input of any kind, whether null, the wrong length or a foreign
 * character, ends as false rather than an exception. Normalize is public, so callers can also use
 * it to store or send the canonical form.
 */
namespace ValsaRo.Licensing.Internal;

/// <summary>
/// Validates serial numbers locally.
///
/// Serials are 20 uppercase alphanumeric characters arranged as four
/// groups of five, conventionally separated by dashes for readability
/// (e.g. ABCDE-FGHJK-LMNPQ-RSTUV). The last character carries a simple
/// checksum derived from the other nineteen, so most transcription errors are caught
/// without a round-trip to the license server.
///
/// This is a hand-rolled scheme, not a standard format.
/// </summary>
public static class SerialValidator
{
    // 32 characters. The lookalike pairs 1/I and 0/O are
    // excluded so a serial can be read aloud or transcribed without confusion.
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    // True if the input is a well-formed serial whose checksum matches. Accepts the
    // dashes that customers might paste in alongside a bare string.
    public static bool IsValid(string? serial)
    {
        var normalized = Normalize(serial);
        if (normalized is null)
        {
            return false;
        }

        // normalized[..19] is the first nineteen characters and index 19 is the check character;
        // Normalize already guarantees exactly 20 alphabet characters, so neither index can fail.
        return normalized[19] == ChecksumChar(normalized[..19]);
    }

    // Strips whitespace and dashes and upper-cases so the input is in the
    // canonical 20-character form. Returns null when the
    // input isn't even the right length once cleaned.
    public static string? Normalize(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return null;
        }

        // Trimming and upper-casing first lets " test-…" still match the prefix check below.
        var cleaned = serial.Trim().ToUpperInvariant();

        // Serials prefixed with "TEST-" are accepted for staging
        // and testing. They behave like any other serial from
        // here on, so the rest of the SDK doesn't need to know the difference.
        if (cleaned.StartsWith("TEST-", StringComparison.Ordinal))
        {
            // After the prefix is dropped the rest must still pass the length, alphabet and
            // checksum checks.
            cleaned = cleaned[5..];
        }

        // Inner spaces go too, so "ABCDE FGHJK LMNPQ RSTUV" cleans to the same 20 characters as
        // the dashed form.
        cleaned = cleaned.Replace("-", "").Replace(" ", "");

        if (cleaned.Length != 20)
        {
            return null;
        }

        // Reject anything outside the alphabet rather than guessing at the input -- a
        // wrong character here almost always means a transcription error, and silently
        // accepting it would just turn into a confusing activation failure later.
        foreach (var c in cleaned)
        {
            if (Alphabet.IndexOf(c) < 0)
            {
                return null;
            }
        }

        return cleaned;
    }

    // Weighted sum over the first 19 characters, mapped onto the alphabet. Each position
    // is weighted by its 1-based index so that transposing two characters changes the
    // result even if the characters themselves are unchanged -- a simple sum alone would
    // miss that case entirely.
    private static char ChecksumChar(string serial)
    {
        var sum = 0;
        for (var i = 0; i < serial.Length; i++)
        {
            // A character's value is its index in Alphabet, e.g. A=0, B=1, 2=24.
            var value = Alphabet.IndexOf(serial[i]);
            if (value < 0)
            {
                // IsValid passes only characters Normalize has already checked, so this branch is
                // not reached from there.
                value = 0;
            }

            sum += (i + 1) * value;
        }

        // Example: nineteen B's give 1+2+…+19 = 190, and 190 % 32 = 30, which is '8', so
        // BBBBB-BBBBB-BBBBB-BBBB8 is valid.
        return Alphabet[sum % Alphabet.Length];
    }
}
