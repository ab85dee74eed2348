/*
 * Integer and physics formulas behind charged rewards: damage scaled by rank, and a charge-based
 * launch speed that scales down with weight and rank. No state is kept here except the remainder
 * the caller passes in by reference.
 */
using System;
using UnityEngine;

namespace CompanyGym
{
    static class GymRewards
    {
        internal const float ChargeThreshold = .35f, FullCharge = 1.25f, FlexSeconds = 3.5f;
        /// <summary>
        /// Damage is multiplied by (3 + rank)/3, with rank clamped to 0..3, and the leftover third
        /// is carried in remainder. Example: 5 at rank 1 gives 20/3 = 6 with remainder 2, and the
        /// next hit gives 22/3 = 7 with remainder 1. Checked arithmetic throws on overflow.
        /// </summary>
        internal static int Damage(int original, int rank, ref int remainder)
        {
            int numerator = checked(original * (3 + Math.Max(0, Math.Min(3, rank))) + remainder);
            remainder = numerator % 3; return numerator / 3;
        }

        private static double Travel(double speed, double vertical, double height)
        {
            double a = speed * vertical;
            // This is projectile range with g = 9.81. The fall time is (a + √(a² + 2gh))/g, and
            // for a < 0 the algebraically equal form 2h/(delta − a) avoids cancellation.
            double delta = Math.Sqrt(a * a + 19.62 * height);
            return speed * (a >= 0 ? (a + delta) / 9.81 : 2 * height / (delta - a));
        }

        internal static float Speed(int rank, float held, float weight, bool strongman,
            float vertical, float height)
        {
            // Charge power maps held time from .35 to 1.25 s onto 0..1, so the ratio runs from .4
            // to 1.
            double power = Math.Max(0, Math.Min(1, (held - ChargeThreshold) / .9f));
            double ratio = .4 + .6 * power;
            if (!strongman || rank <= 0) return 0;
            // Example: a full charge at weight 1.25 gives 34 × 1 × 1 = 34. Weights below 1 count
            // as 1.
            double speed = 34 * ratio * Math.Sqrt(1.25 / Math.Max(1, weight));
            if (rank >= 3) return (float)speed;
            height = Math.Max(.05f, height);
            // Below rank 3, the landing distance is rank/3 of the full-speed range. The range
            // equation is then solved back for the speed that reaches it.
            double landing = Travel(speed, vertical, height) * rank / 3;
            return (float)Math.Sqrt(9.81 * landing * landing / (2 * (height + landing * vertical)));
        }
    }
}
