/*
 * Turns a dungeon level into multipliers and amounts read from config; a negative level counts as
 * 0. Health and damage are 1 plus rate times level, with the rate floored at 0. For example,
 * HpPerLevel 0.1 at level 5 gives 1.5. The relic multiplier is capped at RelicMultMax, but never
 * below 1. Relic chance is clamped to 0..1, and gold and element results are floored at 0.
 */
using UnityEngine;

namespace DorsaRo.Core
{
    internal static class Escala
    {
        public static float Vida(int nivel)
        {
            return 1f + Mathf.Max(0f, Cfg.HpPerLevel.Value) * Mathf.Max(0, nivel);
        }

        public static float Dano(int nivel)
        {
            return 1f + Mathf.Max(0f, Cfg.DamagePerLevel.Value) * Mathf.Max(0, nivel);
        }

        public static float MultReliquia(int nivel)
        {
            return Mathf.Min(Mathf.Max(1f, Cfg.RelicMultMax.Value),
                1f + Mathf.Max(0f, Cfg.RelicMultPerLevel.Value) * Mathf.Max(0, nivel));
        }

        public static float ChanceReliquia(int nivel)
        {
            return Mathf.Clamp01(Cfg.RelicChanceBase.Value + Cfg.RelicChancePerLevel.Value * Mathf.Max(0, nivel));
        }

        public static int Ouro(int nivel)
        {
            return Mathf.Max(0, Cfg.GoldBase.Value + Cfg.GoldPerLevel.Value * Mathf.Max(0, nivel));
        }

        public static float Elemento(int nivel)
        {
            return Mathf.Max(0f, Cfg.ElementBase.Value + Cfg.ElementPerLevel.Value * Mathf.Max(0, nivel));
        }

        // Fracao por nivel, com teto em StaffEitrMax.
        public static float EconomiaEitr(int nivel)
        {
            // With 0.05 per level at level 10 the rate is 0.5; if StaffEitrMax is 0.4 the result
            // is 0.4, and the cap itself is kept within 0..1.
            float taxa = Mathf.Max(0f, Cfg.StaffEitrPerLevel.Value) * Mathf.Max(0, nivel);
            return Mathf.Clamp(taxa, 0f, Mathf.Clamp01(Cfg.StaffEitrMax.Value));
        }
    }
}
