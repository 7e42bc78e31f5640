using UnityEngine;

namespace JalriTor.Core.Model
{
    /// <summary>
    /// Works out how many runs the batters physically ran on a ball, so strike changes on an odd
    /// count.
    /// </summary>
    public static class StrikeRotationRules
    {
        public static bool ShouldSwapForRuns(Delivery delivery)
        {
            return delivery != null && (GetCompletedRunsForStrike(delivery) % 2) == 1;
        }

        public static int GetCompletedRunsForStrike(Delivery delivery)
        {
            if (delivery == null)
            {
                return 0;
            }

            int runsOffBat = Mathf.Max(0, delivery.RunsOffBat);
            int extrasRuns = Mathf.Max(0, delivery.ExtrasRuns);

            switch (delivery.ExtrasType)
            {
                // Example: a wide stored as 3 extras gives 2 completed runs, so the batters do not
                // swap.
                case ExtrasType.Wide:
                    // Imported external stats sometimes store a wide as 1 plus physical penalty/run credit.
                    // Only count the physical run(s) that crossed for batter strike rotation.
                    return Mathf.Max(0, extrasRuns - 1);

                case ExtrasType.NoBall:
                    // No-ball penalty stays on the bowling analysis only.
                    // Batter rotation should follow physical runs scored from the bat.
                    return runsOffBat;

                case ExtrasType.Byes:
                case ExtrasType.LegByes:
                    // Cricket byes/leg-byes are physical crossings even though they are not "runs off bat".
                    return extrasRuns;

                default:
                    return runsOffBat;
            }
        }
    }
}
