/*
 * Runs the plug-in inside the Harness for each of the seven effects, one theory row per effect,
 * and checks its behaviour in the game. The first test covers loading definitions and the shader
 * from the bundle. The second covers drawing and when a body is hidden. The third covers the
 * settings tab: add, edit, save, reset and remove. Entries turns an effect name into a function
 * that reads the live manager's definitions as (body, steps, radius) tuples, so one test body can
 * check any effect. The function reads the manager each time it is called, so it sees whichever
 * manager is live at that moment, or null when there is none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using StellarEffects.Auroras;
using StellarEffects.Blackholes;
using StellarEffects.Comets;
using StellarEffects.Evaporation;
using StellarEffects.Nebulae;
using StellarEffects.NeutronStars;
using StellarEffects.Quasars;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace StellarEffects.Tests
{
    public class EffectTests
    {
        private const string Configs = "GameData/StellarEffects/Configs/";

        [Theory]
        [InlineData("STELLAREFFECTS_BLACKHOLE", "Black holes", "BlackHole")]
        [InlineData("STELLAREFFECTS_QUASAR", "Quasars", "Quasar")]
        [InlineData("STELLAREFFECTS_NEBULA", "Nebulae", "Nebula")]
        [InlineData("STELLAREFFECTS_COMET", "Comets", "Comet")]
        [InlineData("STELLAREFFECTS_EVAPORATION", "Evaporation", "Evaporation")]
        [InlineData("STELLAREFFECTS_NEUTRONSTAR", "Neutron stars", "NeutronStar")]
        [InlineData("STELLAREFFECTS_AURORA", "Aurora", "Aurora")]
        public void LoadsClampedDefinitionsAndTheShaderOrSaysItIsMissing(string node, string tab, string shader)
        {
            var entries = Entries(shader);
            string missing = "Hidden/StellarEffects/" + shader + " is missing from the bundle.";
            // The node sets steps to 5 and gives no radius key, yet the expected entry below is
            // ("Kerbin", 32, 0f). FromNode must raise the step count to 32, and a missing radius
            // must be read as 0.
            using (var game = new Harness(node, "{", "body = Kerbin", "steps = 5", "}").Start(flight: false))
            {
                // Only the comet row expects no live manager outside the flight scene; it loads
                // that scene before reading entries. Every other effect's manager is already live
                // with flight set to false.
                if (shader == "Comet")
                {
                    Assert.Null(entries());
                    Game.LoadScene(KSPAddon.Startup.Flight);
                }
                Assert.Equal(("Kerbin", 32, 0f), Assert.Single(entries()));
                Assert.Empty(Harness.Log(missing));
                game.OpenTab(tab);
                Assert.DoesNotContain(Gui.LastFrame, c => c.Kind == "label" && c.Text.Contains("is missing"));
            }

            // Dropping the shader's line from the bundle before Start means the bundle loads
            // without that shader. The log must report it exactly once, after the first frame, and
            // nothing may be drawn.
            using (var game = new Harness(node, "{", "body = Kerbin", "}"))
            {
                string bundle = game.PathOf("GameData/StellarEffects/Shaders/stellareffects.bundle");
                File.WriteAllLines(bundle, File.ReadAllLines(bundle).Where(l => l != "Hidden/StellarEffects/" + shader));
                game.Start();
                game.Frame();
                Assert.Single(Harness.Log(missing));
                Assert.Empty(game.Draws(shader));
                game.OpenTab(tab);
                // Every tab except Black holes must show the missing-shader label, so for
                // BlackHole the expected value is false.
                Assert.Equal(shader != "BlackHole", Gui.LastFrame.Any(c => c.Kind == "label"
                    && c.Text.Contains(" shader is missing from stellareffects.bundle. ")));
            }
        }

        [Theory]
        [InlineData("STELLAREFFECTS_BLACKHOLE", "Black holes", "BlackHole", "temperature", 5000f, "_SE_Look", 0)]
        [InlineData("STELLAREFFECTS_QUASAR", "Quasars", "Quasar", "coreSize", 7f, "_SE_Core", 1)]
        [InlineData("STELLAREFFECTS_NEBULA", "Nebulae", "Nebula", "starTemperature", 5000f, "_SE_Star", 0)]
        [InlineData("STELLAREFFECTS_COMET", "Comets", "Comet", "comaSize", 2f, "_SE_Coma", 1)]
        [InlineData("STELLAREFFECTS_EVAPORATION", "Evaporation", "Evaporation", "comaSize", 2f, "_SE_Coma", 1)]
        [InlineData("STELLAREFFECTS_NEUTRONSTAR", "Neutron stars", "NeutronStar", "polarCap", 3f, "_SE_Core", 1)]
        [InlineData("STELLAREFFECTS_AURORA", "Aurora", "Aurora", "latitude", 60f, "_SE_Oval", 0)]
        public void DrawsEachVisibleEntryAndHidesItsBodyWhileDrawn(string node, string tab, string shader,
            string key, float value, string property, int component)
        {
            // Aurora is the one effect whose body stays visible while drawn. For it, every
            // BodyShown check expects true even with hideBody set.
            bool hides = shader != "Aurora";
            // The second node names Vulcan, which is not a body, so its entry must be skipped with
            // one log line and no draw. Only the nebula gets an explicit size.
            using (var game = new Harness(node, "{", "body = Kerbin", RadiusKey(shader) + " = 60000",
                key + " = " + value, "hideBody = true", shader == "Nebula" ? "size = 100" : "", "}",
                node, "{", "body = Vulcan", "}").Start(flight: false))
            {
                Game.LoadScene(KSPAddon.Startup.Flight);
                // The passes from the first frame after the scene loads are kept before any
                // further frames. For the nebula they must cover passes 0 to 3, while steady
                // frames draw only passes 0 and 1; every other effect draws one pass-0 call.
                List<int> firstPasses = game.Draws(shader).Select(d => d.Pass).ToList();
                game.Frame(3);
                Assert.Single(Harness.Log("No body named 'Vulcan'"));

                List<CommandBuffer.Command> draws = game.Draws(shader);
                if (shader == "Nebula")
                {
                    Assert.Equal(new[] { 0, 1 }, draws.Select(d => d.Pass));
                    Assert.Equal(new[] { 0, 1, 2, 3 }, firstPasses.Distinct().OrderBy(p => p));
                }
                else
                {
                    Assert.Equal(0, Assert.Single(draws).Pass);
                }
                // Each draw is a single instance of six vertices as triangles.
                Assert.All(draws, d => Assert.Equal((MeshTopology.Triangles, 6, 1), (d.Topology, d.VertexCount, d.InstanceCount)));
                Assert.Equal(10f, Harness.Vector(draws[0], "_SE_Center").w, 3);
                // The edited key must reach the shader unchanged in the named component of the
                // vector. For example, Quasar's coreSize 7 is expected in _SE_Core's y component
                // (index 1), and Aurora's latitude 60 in _SE_Oval's x (index 0).
                Assert.Equal(value, Component(Harness.Vector(draws[0], property), component), 3);
                Assert.Equal(!hides, Harness.BodyShown("Kerbin"));

                game.OpenTab(tab);
                // The "draw" toggle turns the entry off for the next frame: the body is shown
                // again and nothing is drawn. A second click restores drawing and the hiding.
                game.Click("draw");
                game.Frame();
                AssertShownAndNotDrawn(game, shader);
                game.Click("draw");
                game.Frame();
                Assert.Equal(!hides, Harness.BodyShown("Kerbin"));
                Assert.NotEmpty(game.Draws(shader));

                // The test expects this camera position to be too close, so nothing is drawn and
                // the body shows. Moving back to z = -400000 must restore the normal state.
                Game.MoveCamera(new Vector3(10000f, 0f, -90000f));
                game.Frame();
                AssertShownAndNotDrawn(game, shader);
                Game.MoveCamera(new Vector3(0f, 0f, -400000f));
                game.Frame();
                Assert.Equal(!hides, Harness.BodyShown("Kerbin"));

                // Disabled, the renderer takes its buffer off the camera; enabled again, it draws.
                MonoBehaviour renderer = Camera.allCameras.SelectMany(c => c.gameObject.GetComponentsInChildren<MonoBehaviour>(true))
                    .Single(b => b.GetType().Name == shader + "Renderer");
                // The renderer is looked up by the type name of the shader plus "Renderer", among
                // every camera's children including inactive ones. Single fails unless there is
                // exactly one.
                renderer.enabled = false;
                game.Frame();
                AssertShownAndNotDrawn(game, shader);
                renderer.enabled = true;
                game.Frame();
                Assert.NotEmpty(game.Draws(shader));

                // Removing takes two clicks, because the first only relabels the button to "Click
                // again to remove". After the second, the entry neither draws nor hides its body.
                game.Click("Remove");
                game.Click("Click again to remove");
                game.Frame();
                AssertShownAndNotDrawn(game, shader);
            }
        }

        [Theory]
        [InlineData("STELLAREFFECTS_BLACKHOLE", "Black holes", "BlackHole", "")]
        [InlineData("STELLAREFFECTS_QUASAR", "Quasars", "Quasar", "_Quasar")]
        [InlineData("STELLAREFFECTS_NEBULA", "Nebulae", "Nebula", "_Nebula")]
        [InlineData("STELLAREFFECTS_COMET", "Comets", "Comet", "_Comet")]
        [InlineData("STELLAREFFECTS_EVAPORATION", "Evaporation", "Evaporation", "_Evaporation")]
        [InlineData("STELLAREFFECTS_NEUTRONSTAR", "Neutron stars", "NeutronStar", "_NeutronStar")]
        [InlineData("STELLAREFFECTS_AURORA", "Aurora", "Aurora", "_Aurora")]
        public void TabAddsEditsSavesResetsAndRemovesEntries(string node, string tab, string shader, string suffix)
        {
            var entries = Entries(shader);
            string radius = RadiusKey(shader);
            bool nebula = shader == "Nebula";
            // The extra "note" key and the unrelated OTHER node must survive when the tab saves
            // into this file, as checked after the first Save below.
            using (var game = new Harness(node, "{", "body = Kerbin", "note = keep", "}", "OTHER", "{", "a = 1", "}").Start())
            {
                game.OpenTab(tab);
                Assert.Equal("toggle", game.Control("Kerbin").Kind);

                // The first Add click only opens the new-body form, so the status stays empty
                // until a body is typed and Add is clicked again.
                game.Click("Add");
                Assert.Equal("", game.Status);
                Add(game, "Vulcan");
                Assert.Equal("No body named Vulcan.", game.Status);
                Add(game, "Kerbin");
                // Nebulae allow several entries per body, so a second Kerbin entry appears as
                // "Kerbin #2". Every other effect refuses the duplicate and keeps one entry, so
                // Mun is added instead.
                if (nebula)
                {
                    Assert.Equal("on", game.Control("Kerbin #2").Value);
                }
                else
                {
                    Assert.StartsWith("Kerbin already has a", game.Status);
                    Assert.Single(entries());
                    Add(game, "Mun");
                }
                string body = nebula ? "Kerbin" : "Mun";
                // A new file is named after the body plus the effect suffix. BlackHole's suffix is
                // empty, giving "Mun.cfg", and the second Kerbin nebula (index 1) becomes
                // "Kerbin_Nebula_2.cfg".
                string file = Configs + (nebula ? "Kerbin_Nebula_2" : "Mun" + suffix) + ".cfg";
                Assert.Equal("Added " + body + ". Save to keep it.", game.Status);

                game.Slide((Gui.LastFrame.First(c => c.Name == "steps").Number - 1).ToString(), 120f);
                game.Type(radius, "12000");
                // Edits apply to the live entry at once, before any Save: the new entry at index 1
                // already holds 120 steps and radius 12000.
                Assert.Equal((body, 120, 12000f), entries()[1]);
                game.Click("Save");
                Assert.Equal("Saved " + file, game.Status);
                Assert.Contains("steps = 120", game.Read(file));

                // The Kerbin entry came from the harness's test config, so Save writes back there.
                // Splitting on the node name giving two pieces means exactly one node of this kind
                // is left, next to "note" and OTHER.
                game.Click("Kerbin");
                game.Type(radius, "6000");
                game.Click("Save");
                Assert.Equal("Saved " + Harness.TestConfig, game.Status);
                string saved = game.Read(Harness.TestConfig);
                Assert.Equal(2, saved.Split(node).Length);
                Assert.Contains("note = keep", saved);
                Assert.Contains("OTHER", saved);
                Assert.Contains(radius + " = 6000", saved);

                // Reset Config returns to the last saved value (6000), not to the unsaved 9000
                // typed just before.
                game.Type(radius, "9000");
                Assert.Equal(9000f, entries()[0].Radius);
                game.Click("Reset Config");
                Assert.Equal(6000f, entries()[0].Radius);

                // The first Remove only arms the removal: the status asks for a second click and
                // both entries are still present.
                game.Click("Remove");
                Assert.StartsWith("Click again to remove Kerbin", game.Status);
                Assert.Equal(2, entries().Count);
                game.Click("Click again to remove");
                // Removing Kerbin takes its node out of the shared test config but leaves the
                // OTHER node in the file.
                Assert.DoesNotContain(node, game.Read(Harness.TestConfig));
                Assert.Contains("OTHER", game.Read(Harness.TestConfig));
                Assert.Equal(body, Assert.Single(entries()).Body);

                // The remaining entry is alone in its own file, so removing it deletes the whole
                // file.
                game.Click("Remove");
                Assert.True(File.Exists(game.PathOf(file)));
                game.Click("Click again to remove");
                Assert.False(File.Exists(game.PathOf(file)));
                Assert.Empty(entries());
            }
        }

        private static void Add(Harness game, string body)
        {
            // The body name is typed into the first text field that follows the "New body" label,
            // addressed by that control's number.
            string field = Gui.LastFrame.SkipWhile(c => c.Text != "New body").First(c => c.Kind == "textfield").Number.ToString();
            game.Type(field, body);
            game.Click("Add");
            game.Frame();
        }

        private static void AssertShownAndNotDrawn(Harness game, string shader)
        {
            Assert.True(Harness.BodyShown("Kerbin"));
            Assert.Empty(game.Draws(shader));
        }

        private static string RadiusKey(string shader)
        {
            return shader == "BlackHole" ? "horizonRadius" : "radius";
        }

        private static float Component(Vector4 v, int index)
        {
            return new[] { v.x, v.y, v.z, v.w }[index];
        }

        /// <summary>
        /// With T bound to UnityEngine.Object, the == here uses that class's operator. A manager
        /// that compares equal to null through it becomes a real null, which the ?. operators in
        /// Entries then see, since they do not use that operator.
        /// </summary>
        private static T Live<T>(T manager) where T : UnityEngine.Object
        {
            return manager == null ? null : manager;
        }

        /// <summary>The live manager's definitions as (body, steps, radius), or null with no live manager.</summary>
        private static Func<List<(string Body, int Steps, float Radius)>> Entries(string shader)
        {
            // Any name that matches no case falls to the default branch and reads the auroras.
            switch (shader)
            {
                case "BlackHole":
                    return () => Live(BlackHoleManager.Instance)?.Holes.Select(d => (d.Body, d.Steps, d.HorizonRadius)).ToList();
                case "Quasar":
                    return () => Live(QuasarManager.Instance)?.Quasars.Select(d => (d.Body, d.Steps, d.Radius)).ToList();
                case "Nebula":
                    return () => Live(NebulaManager.Instance)?.Definitions.Select(d => (d.Body, d.Steps, d.Radius)).ToList();
                case "Comet":
                    return () => Live(CometManager.Instance)?.Comets.Select(d => (d.Body, d.Steps, d.Radius)).ToList();
                case "Evaporation":
                    return () => Live(EvaporationManager.Instance)?.Planets.Select(d => (d.Body, d.Steps, d.Radius)).ToList();
                case "NeutronStar":
                    return () => Live(NeutronStarManager.Instance)?.Stars.Select(d => (d.Body, d.Steps, d.Radius)).ToList();
                default:
                    return () => Live(AuroraManager.Instance)?.Auroras.Select(d => (d.Body, d.Steps, d.Radius)).ToList();
            }
        }
    }
}
