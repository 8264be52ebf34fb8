using System.Text.RegularExpressions;

namespace RttyStation.Core.Text
{
    /// <summary>
    /// The shared callsign matcher — <b>the single definition of a callsign</b>.
    /// <para>
    /// The order of the pattern's three groups (<c>AA</c> / <c>9A</c> / <c>A9</c>) is intentional —
    /// changing it changes what gets captured.
    /// </para>
    /// </summary>
    public static partial class Callsign
    {
        /// <summary>
        /// Matches uppercase only; e.g. AB1CD/P passes, while anything without a digit after the
        /// prefix or ending in a digit fails.
        /// </summary>
        [GeneratedRegex(@"^(?:[A-Z0-9]{1,4}/)?(?:[A-Z]{1,2}|[0-9][A-Z]|[A-Z][0-9])[0-9][A-Z0-9]{0,3}[A-Z](?:/[A-Z0-9]{1,4})?$")]
        private static partial Regex CallRegex();

        [GeneratedRegex(@"^[A-R]{2}[0-9]{2}[A-X]{2}$")]
        private static partial Regex LocatorRegex();

        private static readonly HashSet<string> NotCalls = new(StringComparer.Ordinal)
        {
            "5NN", "TU5NN"
        };

        /// <summary>True if <paramref name="word"/> is a real callsign: 3–14 chars, matches the pattern,
        /// and isn't one of the literal false matches (<c>5NN</c>, <c>TU5NN</c>, or a Maidenhead locator).</summary>
        public static bool IsCallsign(string word)
        {
            if (word.Length < 3 || word.Length > 14) return false;
            // TU5NN and a six-character locator such as AB12CD both fit the callsign pattern, so
            // they are rejected before it runs.
            if (NotCalls.Contains(word) || LocatorRegex().IsMatch(word)) return false;
            return CallRegex().IsMatch(word);
        }
    }
}
