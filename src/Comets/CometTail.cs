/*
 * Holds the settings of one comet tail, offers two presets, and reads from and writes to a config
 * node. FromNode starts from a copy of the preset it is given, overlays whatever keys the node
 * contains, then clamps. WriteTo writes the same twelve keys back in invariant culture.
 * CometDefinition.CopyFrom copies into its existing tails field by field rather than replacing
 * them.
 */
using System.Globalization;
using UnityEngine;

namespace StellarEffects.Comets
{
    internal class CometTail
    {
        /// <summary>
        /// These initializers are the values of a plain new tail; both presets set every field
        /// explicitly.
        /// </summary>
        public float Brightness = 1f;
        public float Length = 300f;
        public float Width = 1f;
        public float Spread = 0.1f;
        public float Curve;
        public float Temperature = 10000f;
        public float ColorSaturation = 1.5f;
        public float Density = 1f;
        public float Striation = 0.5f;
        public float Turbulence = 0.5f;
        public float Decay = 0.5f;
        public float Seed;

        /// <summary>
        /// Ion preset: narrow (width 0.35), nearly straight (spread 0.02, curve 0), and hotter and
        /// brighter than the dust preset.
        /// </summary>
        public static CometTail CreateIon()
        {
            return new CometTail
            {
                Brightness = 4.5f,
                Length = 320f,
                Width = 0.35f,
                Spread = 0.02f,
                Curve = 0f,
                Temperature = 18000f,
                ColorSaturation = 2.6f,
                Density = 0.5f,
                Striation = 0.8f,
                Turbulence = 0.35f,
                Decay = 0.45f,
                Seed = 0f
            };
        }

        /// <summary>
        /// Dust preset: wider (2.2), with spread 0.5 and curve 0.35, cooler at 5600, and the only
        /// preset with a non-zero seed (17.3).
        /// </summary>
        public static CometTail CreateDust()
        {
            return new CometTail
            {
                Brightness = 1.4f,
                Length = 220f,
                Width = 2.2f,
                Spread = 0.5f,
                Curve = 0.35f,
                Temperature = 5600f,
                ColorSaturation = 1.2f,
                Density = 1.6f,
                Striation = 0.6f,
                Turbulence = 0.8f,
                Decay = 0.35f,
                Seed = 17.3f
            };
        }

        /// <summary>
        /// Copies defaults into a new object, so the preset passed in is never changed or shared. A
        /// node holding only length = 50, read with the ion preset, yields an ion tail of length 50
        /// with every other field taken from the preset.
        /// </summary>
        public static CometTail FromNode(ConfigNode node, CometTail defaults)
        {
            var tail = new CometTail();
            tail.CopyFrom(defaults);
            node.TryGetValue("brightness", ref tail.Brightness);
            node.TryGetValue("length", ref tail.Length);
            node.TryGetValue("width", ref tail.Width);
            node.TryGetValue("spread", ref tail.Spread);
            node.TryGetValue("curve", ref tail.Curve);
            node.TryGetValue("temperature", ref tail.Temperature);
            node.TryGetValue("colorSaturation", ref tail.ColorSaturation);
            node.TryGetValue("density", ref tail.Density);
            node.TryGetValue("striation", ref tail.Striation);
            node.TryGetValue("turbulence", ref tail.Turbulence);
            node.TryGetValue("decay", ref tail.Decay);
            node.TryGetValue("seed", ref tail.Seed);
            tail.Clamp();
            return tail;
        }

        /// <summary>
        /// Most ranges start at 0, but Length, Width and Decay keep positive floors (1, 0.01 and
        /// 0.001) and Temperature stays within 1000..1e6. A zero or negative value read from a
        /// config therefore becomes that floor.
        /// </summary>
        public void Clamp()
        {
            Brightness = Mathf.Clamp(Brightness, 0f, 500000f);
            Length = Mathf.Clamp(Length, 1f, 1e8f);
            Width = Mathf.Clamp(Width, 0.01f, 1e6f);
            Spread = Mathf.Clamp(Spread, 0f, 1000f);
            Curve = Mathf.Clamp(Curve, 0f, 1000f);
            Temperature = Mathf.Clamp(Temperature, 1000f, 1e6f);
            ColorSaturation = Mathf.Clamp(ColorSaturation, 0f, 500f);
            Density = Mathf.Clamp(Density, 0f, 10000f);
            Striation = Mathf.Clamp(Striation, 0f, 500f);
            Turbulence = Mathf.Clamp(Turbulence, 0f, 5000f);
            Decay = Mathf.Clamp(Decay, 0.001f, 1000f);
            Seed = Mathf.Clamp(Seed, -100000f, 100000f);
        }

        public void CopyFrom(CometTail other)
        {
            Brightness = other.Brightness;
            Length = other.Length;
            Width = other.Width;
            Spread = other.Spread;
            Curve = other.Curve;
            Temperature = other.Temperature;
            ColorSaturation = other.ColorSaturation;
            Density = other.Density;
            Striation = other.Striation;
            Turbulence = other.Turbulence;
            Decay = other.Decay;
            Seed = other.Seed;
        }

        public void WriteTo(ConfigNode node)
        {
            node.SetValue("brightness", Format(Brightness), true);
            node.SetValue("length", Format(Length), true);
            node.SetValue("width", Format(Width), true);
            node.SetValue("spread", Format(Spread), true);
            node.SetValue("curve", Format(Curve), true);
            node.SetValue("temperature", Format(Temperature), true);
            node.SetValue("colorSaturation", Format(ColorSaturation), true);
            node.SetValue("density", Format(Density), true);
            node.SetValue("striation", Format(Striation), true);
            node.SetValue("turbulence", Format(Turbulence), true);
            node.SetValue("decay", Format(Decay), true);
            node.SetValue("seed", Format(Seed), true);
        }

        private static string Format(float value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
