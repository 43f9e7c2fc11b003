/*
 * Holds the settings of one gas layer and moves them to and from a ConfigNode. Defaults depend on
 * the gas's position in its list. FromNode starts from those defaults, overrides them with any
 * keys present in the node and clamps the result. WriteTo writes every field back with invariant
 * four-decimal formatting.
 */
using System.Globalization;
using UnityEngine;

namespace StellarEffects.Nebulae
{
    // One gas inside a nebula: a colour the cells are painted with, how dense
    // and bright the gas is, and the frequency and intensity of its cells.
    class NebulaGas
    {
        /// <summary>
        /// Five RGB rows; gas indexes cycle through them, so gas 5 reuses row 0.
        /// </summary>
        static readonly float[,] Palette =
        {
            { 0.9f, 0.18f, 0.45f },
            { 0.55f, 0.25f, 0.95f },
            { 0.3f, 0.4f, 1f },
            { 1f, 0.5f, 0.3f },
            { 0.3f, 0.8f, 0.85f }
        };

        public float ColorR = 1f;
        public float ColorG = 1f;
        public float ColorB = 1f;

        public float Density = 1f;
        public float Emission = 1f;
        public float Absorption = 0.6f;

        public float Scale = 4f;
        public float Coverage = 0.35f;
        public float Contrast = 0.4f;
        public float Phase = 0.3f;
        public float Shadow = 1f;
        public float Seed;

        /// <summary>
        /// index % 5 picks the palette row and spaces the other defaults: for index 7, p = 2 gives
        /// density 0.8, scale 7, coverage 0.4 and seed 95.9. The result is not clamped, so from
        /// index 73 on the seed is above 1000 until Clamp runs. A negative index gives a negative
        /// remainder, so callers pass zero or more.
        /// </summary>
        public static NebulaGas CreateDefault(int index)
        {
            int p = index % 5;
            return new NebulaGas
            {
                ColorR = Palette[p, 0], ColorG = Palette[p, 1], ColorB = Palette[p, 2],
                Density = 1.0f - 0.1f * p, Scale = 3.0f + 2.0f * p,
                Coverage = 0.3f + 0.05f * p, Seed = 13.7f * index
            };
        }

        public static NebulaGas FromNode(ConfigNode node, int index)
        {
            // Starting from the per-index defaults means a key absent from the node keeps the
            // value CreateDefault chose, not the field initializer.
            NebulaGas gas = CreateDefault(index);

            node.TryGetValue("colorR", ref gas.ColorR);
            node.TryGetValue("colorG", ref gas.ColorG);
            node.TryGetValue("colorB", ref gas.ColorB);
            node.TryGetValue("density", ref gas.Density);
            node.TryGetValue("emission", ref gas.Emission);
            node.TryGetValue("absorption", ref gas.Absorption);
            node.TryGetValue("scale", ref gas.Scale);
            node.TryGetValue("coverage", ref gas.Coverage);
            node.TryGetValue("contrast", ref gas.Contrast);
            node.TryGetValue("phase", ref gas.Phase);
            node.TryGetValue("shadow", ref gas.Shadow);
            node.TryGetValue("seed", ref gas.Seed);

            // Clamping after reading pulls hand-edited values back into range.
            gas.Clamp();
            return gas;
        }

        /// <summary>
        /// Scale has only a lower bound, so large scales pass unchanged; coverage stops at 0.95 and
        /// phase at ±0.95, short of 1.
        /// </summary>
        public void Clamp()
        {
            ColorR = Mathf.Clamp(ColorR, 0f, 4f);
            ColorG = Mathf.Clamp(ColorG, 0f, 4f);
            ColorB = Mathf.Clamp(ColorB, 0f, 4f);

            Density = Mathf.Clamp(Density, 0f, 20f);
            Emission = Mathf.Clamp(Emission, 0f, 100f);
            Absorption = Mathf.Clamp(Absorption, 0f, 50f);

            Scale = Mathf.Max(Scale, 0.1f);
            Coverage = Mathf.Clamp(Coverage, 0f, 0.95f);
            Contrast = Mathf.Clamp01(Contrast);
            Phase = Mathf.Clamp(Phase, -0.95f, 0.95f);
            Shadow = Mathf.Clamp(Shadow, 0f, 20f);
            Seed = Mathf.Clamp(Seed, -1000f, 1000f);
        }

        /// <summary>
        /// Copies all twelve fields by value, so the two gases stay independent afterwards.
        /// </summary>
        public void CopyFrom(NebulaGas other)
        {
            ColorR = other.ColorR;
            ColorG = other.ColorG;
            ColorB = other.ColorB;
            Density = other.Density;
            Emission = other.Emission;
            Absorption = other.Absorption;
            Scale = other.Scale;
            Coverage = other.Coverage;
            Contrast = other.Contrast;
            Phase = other.Phase;
            Shadow = other.Shadow;
            Seed = other.Seed;
        }

        public void WriteTo(ConfigNode node)
        {
            // The true argument adds each key when the node lacks it; an existing key is
            // overwritten.
            node.SetValue("colorR", Format(ColorR), true);
            node.SetValue("colorG", Format(ColorG), true);
            node.SetValue("colorB", Format(ColorB), true);
            node.SetValue("density", Format(Density), true);
            node.SetValue("emission", Format(Emission), true);
            node.SetValue("absorption", Format(Absorption), true);
            node.SetValue("scale", Format(Scale), true);
            node.SetValue("coverage", Format(Coverage), true);
            node.SetValue("contrast", Format(Contrast), true);
            node.SetValue("phase", Format(Phase), true);
            node.SetValue("shadow", Format(Shadow), true);
            node.SetValue("seed", Format(Seed), true);
        }

        private static string Format(float value)
        {
            // Up to four decimals, trailing zeros dropped and '.' as separator in every locale:
            // 0.123456 becomes '0.1235' and 3 becomes '3'.
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
