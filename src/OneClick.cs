using RoR2;

namespace ReanimatedMadaraMod
{
    // Decides whether a held key acts: once it was released and pressed again,
    // or, past the buffer window, when it has been held for HoldMin.
    public sealed class OneClick
    {
        public static float HoldMin = 0.22f;
        /// <summary>
        /// Shared by every instance, so a chained OneClick keeps timing from the earlier press.
        /// </summary>
        static float downSince;
        /// <summary>
        /// Starts true so a key already down at creation only counts once it is released and
        /// pressed again.
        /// </summary>
        bool wasDown = true;
        bool released;

        public OneClick(bool chained) { if (!chained) downSince = UnityEngine.Time.fixedTime; }

        public bool Queue(InputBankTest.ButtonState b, bool pastBuffer)
        {
            if (!b.down) { released = true; wasDown = false; return false; }
            if (!wasDown) { wasDown = true; downSince = UnityEngine.Time.fixedTime; }
            if (released) return true;
            return pastBuffer && UnityEngine.Time.fixedTime - downSince >= HoldMin;
        }
    }
}
