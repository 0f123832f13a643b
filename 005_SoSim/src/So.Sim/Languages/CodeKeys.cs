namespace So.Sim.Languages
{
    public static class CodeKeys
    {
        public const string Grant = "lang.code_analysis";
        /// <summary>
        /// MinDays and MaxDays are both inclusive. PeriodSeconds reduces the mix modulo (MaxDays -
        /// MinDays + 1) = 3, so the period is 3, 4 or 5 days.
        /// </summary>
        public const int MinDays = 3;
        public const int MaxDays = 5;
        /// <summary>
        /// Coded texts read only at technical-or-better comprehension.
        /// </summary>
        public const double TechnicalFloor = 75;

        /// <summary>
        /// FNV-1a over the UTF-16 chars. Unlike string.GetHashCode, which is randomized per
        /// process, this gives the same faction the same period and seam on every run.
        /// </summary>
        private static ulong HashOf(string faction)
        {
            var h = 0xcbf29ce484222325UL;
            foreach (var c in faction)
                unchecked { h = (h ^ c) * 0x100000001b3UL; }
            return h;
        }

        /// <summary>The faction's epoch period, 3..5 days.</summary>
        public static long PeriodSeconds(ulong galaxySeed, string faction) =>
            (MinDays + (long)(SplitMix.Mix(galaxySeed, HashOf(faction), 0xC0DE0001UL) % (MaxDays - MinDays + 1))) * 86400L;

        /// <summary>The faction's epoch seam: shifts each boundary, same length.</summary>
        private static long Offset(ulong galaxySeed, string faction) =>
            (long)(SplitMix.Mix(galaxySeed, HashOf(faction), 0xC0DE0002UL) % (ulong)PeriodSeconds(galaxySeed, faction));

        /// <summary>
        /// The offset lies in [0, period). Example: period 4 days = 345600 s and offset 1000. Then
        /// second 345000 falls in epoch (345000 + 1000) / 345600 = 1, and ExpiresAt(1) = 2 × 345600
        /// − 1000 = 690200.
        /// </summary>
        public static long Epoch(ulong galaxySeed, string faction, long unixSeconds) =>
            (unixSeconds + Offset(galaxySeed, faction)) / PeriodSeconds(galaxySeed, faction);

        /// <summary>
        /// The unix second at which the given epoch's codebook expires:
        /// the start of the next epoch.
        /// </summary>
        public static long ExpiresAt(ulong galaxySeed, string faction, long epoch) =>
            (epoch + 1) * PeriodSeconds(galaxySeed, faction) - Offset(galaxySeed, faction);

        /// <summary>True when the player holds <i>this</i> instant's codebook.</summary>
        public static bool Current(ulong galaxySeed, string faction, long heldEpoch, long unixSeconds) =>
            heldEpoch == Epoch(galaxySeed, faction, unixSeconds);

        /// <summary>
        /// Reading a coded text takes both a <i>current</i> codebook and
        /// technical-level comprehension; an expired book reads nothing.
        /// </summary>
        public static bool Reads(bool keyCurrent, double effective) =>
            keyCurrent && effective >= TechnicalFloor;

        /// <summary>
        /// Species maps to its founding faction, by convention the
        /// faction id "people:N".
        /// </summary>
        public static string FactionOf(uint speciesId) => "people:" + speciesId;
    }
}
