/*
 * Converts one card's numeric traits into per-class points without touching Unity objects. Each
 * trait is divided by its per-point unit and turned into whole points by Points. Classes that draw
 * on several traits add those points and cap the sum at ±3, so each class score from one card
 * stays between -3 and 3.
 */
using System;
using System.Collections.Generic;

namespace SolbeRel
{
    /// <summary>
    /// Additive deltas for a single card; zero means no effect and negatives are penalties.
    /// </summary>
    internal sealed class CardTraits
    {
        internal float Damage, Health, BulletSpeed, Lifesteal, RegenPercent, Bounces, Ammo, ReloadPercent, ReloadSeconds;
        internal bool Block, ImprovedBlock;
    }

    /// <summary>Pure deterministic scoring; reading the Unity cards lives in BuildClassifier.</summary>
    internal static class ClassScoring
    {
        /// <summary>
        /// Divisors are trait amounts per point: +0.60 damage gives Damage 2 (0.60 / 0.30) and
        /// Sniper 1 (0.60 / 0.40 = 1.5).
        /// </summary>
        internal static Dictionary<BuildClass, int> Score(CardTraits traits)
        {
            return new Dictionary<BuildClass, int>
            {
                { BuildClass.Damage, Points(traits.Damage / 0.30f) },
                { BuildClass.Health, Points(traits.Health / 0.50f) },
                { BuildClass.Sniper, Cap(Points(traits.BulletSpeed) + Points(traits.Damage / 0.40f)) },
                { BuildClass.Sustain, Cap(Points(traits.Lifesteal / 0.30f) + Points(traits.RegenPercent / 0.04f)) },
                { BuildClass.Ricochet, Points(traits.Bounces / 2f) },
                { BuildClass.Magazine, Cap(Points(traits.Ammo / 3f) + Points(traits.ReloadPercent / 0.50f) + Points(traits.ReloadSeconds / 0.50f)) },
                { BuildClass.Block, traits.ImprovedBlock ? 3 : (traits.Block ? 2 : 0) }
            };
        }

        /// <summary>
        /// Clamps to ±3 and truncates toward zero: 2.7 gives 2, -1.5 gives -1, 5 gives 3, and NaN
        /// gives 0.
        /// </summary>
        internal static int Points(float units)
        {
            if (float.IsNaN(units)) return 0;
            if (units >= 3f) return 3;
            if (units <= -3f) return -3;
            // Small epsilon protects exact printed thresholds such as 3.0000004 from binary-float drift.
            return units >= 0f ? (int)Math.Floor(units + 0.0001f) : (int)Math.Ceiling(units - 0.0001f);
        }
        private static int Cap(int value) { return Math.Max(-3, Math.Min(3, value)); }
    }
}
