using System;

namespace Moonmail2 {
    /// <summary>
    /// Public match size and the saved human count clamped to the roster.
    /// </summary>
    public static class MM2PublicMatch {
        public const int Size = 2;
        /// <summary>
        /// Clamps to 1..4: a saved 0 gives 1 and a saved 6 gives 4.
        /// </summary>
        public static int Humans(int saved) => Math.Max(1, Math.Min(Size * 2, saved));
    }
}
