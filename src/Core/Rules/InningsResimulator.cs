using UnityEngine;
using JalriTor.Core.Model;

namespace JalriTor.Core.Rules
{
    /// <summary>
    /// Replays an innings's deliveries from the opening batters and bowler to recover who is on
    /// strike and who bowls next.
    /// </summary>
    public static class InningsResimulator
    {
        public struct Result
        {
            public string strikerId;
            public string nonStrikerId;
            public string bowlerId;
            public bool   awaitingNewBowler;
        }

        public static Result Resimulate(Innings inn)
        {
            // Falls back to the current ids when no opener was recorded, so an innings without
            // initial ids replays from its present state.
            string s       = !string.IsNullOrWhiteSpace(inn.InitialStrikerId)    ? inn.InitialStrikerId    : inn.StrikerId;
            string n       = !string.IsNullOrWhiteSpace(inn.InitialNonStrikerId) ? inn.InitialNonStrikerId : inn.NonStrikerId;
            string b       = !string.IsNullOrWhiteSpace(inn.InitialBowlerId)     ? inn.InitialBowlerId     : inn.CurrentBowlerId;

            var deliveries = inn.Deliveries;
            if (deliveries == null || deliveries.Count == 0)
                return new Result { strikerId = s, nonStrikerId = n, bowlerId = b, awaitingNewBowler = false };

            for (int i = 0; i < deliveries.Count; i++)
            {
                var d = deliveries[i];
                if (d == null) continue;

                // The bowler follows each delivery, so a mid-over change is picked up.
                b = d.BowlerId;

                // Real cricket strike rotation: odd physical runs swap the batters.
                if (StrikeRotationRules.ShouldSwapForRuns(d))
                    Swap(ref s, ref n);

                // Over end swap (last ball of over)
                if (d.IsLegalDelivery && d.BallInOver == 5)
                    Swap(ref s, ref n);

                // Wicket replacement
                if (!string.IsNullOrWhiteSpace(d.PlayerOutId) && !string.IsNullOrWhiteSpace(d.ReplacementBatterId))
                {
                    // Replaces whichever end the dismissed batter held; if neither end matches the
                    // out id, nobody changes.
                    if (s == d.PlayerOutId)       s = d.ReplacementBatterId;
                    else if (n == d.PlayerOutId)  n = d.ReplacementBatterId;
                }
            }

            // After last ball: if it was end of over, flag as awaiting new bowler
            var last   = deliveries[deliveries.Count - 1];
            // Ball index 5 of a legal delivery counts as the sixth ball, so the over is treated as
            // finished.
            bool endOfOver = last != null && last.IsLegalDelivery && last.BallInOver == 5;

            bool awaiting = false;
            string finalBowler;

            if (endOfOver)
            {
                // New bowler not yet known — preserve original CurrentBowlerId
                // so if the UI had selected one it stays, otherwise UI prompts
                if (!string.IsNullOrWhiteSpace(inn.CurrentBowlerId)
                    && inn.CurrentBowlerId != last.BowlerId)
                {
                    finalBowler = inn.CurrentBowlerId; // preserve pending selection
                    awaiting    = false;
                }
                else
                {
                    finalBowler = last.BowlerId; // old bowler — UI will prompt new one
                    awaiting    = true;
                }
            }
            else
            {
                // The last delivery could be null, in which case the final bowler is the last
                // non-null one seen.
                finalBowler = last != null ? last.BowlerId : b;
            }

            return new Result
            {
                strikerId          = s,
                nonStrikerId       = n,
                bowlerId           = finalBowler,
                awaitingNewBowler  = awaiting
            };
        }

        static void Swap(ref string a, ref string b)
        {
            var tmp = a; a = b; b = tmp;
        }
    }
}
