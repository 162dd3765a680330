using UnityEngine;
namespace Moonmail2
{
    /// <summary>What the carrier's power meter should show for the state the
    /// run is actually in.
    ///
    /// The grade is never concealed: a decision that is already fixed keeps
    /// showing where it sits, labelled by the state rather than by a number
    /// that no longer applies.</summary>
    public static class MM2PowerMeter
    {
        public enum Mode { Hidden, Rest, Slack, Pulling, Max, Computer, Flight, Settling, Paused, Idle }

        public struct Reading
        {
            public Mode Mode;
            public float Fill;

            /// <summary>Moves continuously with the finger.</summary>
            public bool Live;

            public string Caption;
        }

        /// <summary>Answered once so that the bar's length and its words
        /// cannot disagree.</summary>
        public static Reading Evaluate(bool held, bool armed, float dragStrength, float restFill,
            bool canAct, bool computer, bool flying, bool settling, bool finished, bool paused)
        {
            // A NaN or infinite rest fill shows as empty rather than reaching the bar.
            float rest = MM2Ballistics.Finite(restFill) ? Mathf.Clamp01(restFill) : 0f;
            // Holding is checked first, so a live pull is shown even when the run is paused,
            // finished or in flight.
            if (held)
            {
                if (!armed) return new Reading { Mode = Mode.Slack, Fill = 0f, Live = true, Caption = "PULL BACK" };
                float s = MM2Ballistics.Finite(dragStrength) ? Mathf.Clamp01(dragStrength) : 0f;
                // Only a clamped strength of exactly 1 reads as MAX. A non-finite drag reads as an
                // empty PULL.
                return s < 1f
                    ? new Reading { Mode = Mode.Pulling, Fill = s, Live = true, Caption = "PULL" }
                    : new Reading { Mode = Mode.Max, Fill = 1f, Live = true, Caption = "MAX" };
            }

            // The order below sets precedence when several flags are true: finished, then paused,
            // flight, settling, computer, and can-act.
            if (finished) return new Reading { Mode = Mode.Hidden, Fill = 0f, Caption = "" };
            if (paused) return new Reading { Mode = Mode.Paused, Fill = rest, Caption = "PAUSED" };
            if (flying) return new Reading { Mode = Mode.Flight, Fill = rest, Caption = "IN FLIGHT" };
            if (settling) return new Reading { Mode = Mode.Settling, Fill = rest, Caption = "SETTLING" };
            if (computer) return new Reading { Mode = Mode.Computer, Fill = rest, Caption = "COMPUTER" };
            if (canAct) return new Reading { Mode = Mode.Rest, Fill = rest, Caption = "POWER" };
            // Rest and Idle show the same caption and fill, and differ only in Mode.
            return new Reading { Mode = Mode.Idle, Fill = rest, Caption = "POWER" };
        }
    }
}
