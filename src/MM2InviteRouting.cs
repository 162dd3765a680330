/*
 * Turns raw link strings into invite codes without touching scene state. A public link must carry
 * an exact canonical code: the right length, every character from a fixed alphabet, and a check
 * character at RandomLength that matches Check over the characters before it. A legacy link gets
 * only a shape check before Normalize.
 */
using System;

namespace Moonmail2
{
    /// <summary>Parses public invite links and <c>moonmail://join/</c> codes without touching scene state.</summary>
    public static class MM2InviteRouting
    {
        public const string PublicPrefix = "https://invites.example/join/";
        public const string LegacyPrefix = "moonmail://join/";

        public static string Canonical(string code)
        {
            if (code == null || code.Length != MM2OnlineCode.Length) return null;
            foreach (char character in code)
            {
                if ("0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(character) < 0)
                    return null;
            }
            return MM2OnlineCode.Check(code.Substring(0, MM2OnlineCode.RandomLength)) == code[MM2OnlineCode.RandomLength] ? code : null;
        }

        public static string Parse(string raw)
        {
            // Inputs over 128 characters, and any space, control or non-ASCII character, reject
            // the whole link.
            if (string.IsNullOrEmpty(raw) || raw.Length > 128) return null;
            foreach (char character in raw)
            {
                if (character < 0x21 || character > 0x7e) return null;
            }

            if (raw.StartsWith(PublicPrefix,
                StringComparison.Ordinal))
                return Canonical(raw.Substring(PublicPrefix.Length));
            if (!raw.StartsWith(LegacyPrefix,
                StringComparison.Ordinal)) return null;

            string candidate = raw.Substring(LegacyPrefix.Length);
            // Accepts the bare code or one with an extra separator; with 11 characters the sixth
            // must be a hyphen, and letters of either case pass here.
            if (candidate.Length != MM2OnlineCode.Length && candidate.Length != MM2OnlineCode.Length + 1) return null;
            for (int index = 0; index < candidate.Length; index++)
            {
                char value = candidate[index];
                if (candidate.Length == 11 && index == 5)
                { if (value != '-') return null; continue; }
                bool valid = (value >= '0' && value <= '9') ||
                    (value >= 'A' && value <= 'Z') ||
                    (value >= 'a' && value <= 'z');
                if (!valid) return null;
            }
            return MM2OnlineCode.Normalize(candidate);
        }

        public static string PublicLink(string normalized)
        {
            // Builds a link only for a code that passes Canonical, so any other input yields null.
            return Canonical(normalized) == null ? null :
                PublicPrefix + normalized;
        }
    }
}
