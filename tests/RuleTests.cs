/*
 * Exercises, below the user interface, the config writers and definitions of all seven effects.
 * Writer and For wrap each effect's FromNode, two float fields, Save and Delete in untyped
 * delegates, so one theory body can drive any effect against hand-written .cfg files. Other tests
 * check clamping and reverting in FromNode and the step counts from StellarQuality. They also
 * cover how nebula indices, duplicates and gas layers are stored, and how drawing stops when the
 * camera is too close or an entry has nothing to draw. Every test starts a Harness first, because
 * the writers and managers work on files and managers inside the harness's game folder.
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
using Xunit;

namespace StellarEffects.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("BlackHole")]
        [InlineData("Quasar")]
        [InlineData("Nebula")]
        [InlineData("Comet")]
        [InlineData("Evaporation")]
        [InlineData("NeutronStar")]
        [InlineData("Aurora")]
        public void SaveMergesIntoTheBodysNodeKeepingOperatorsAndOtherNodes(string effect)
        {
            Writer w = For(effect);
            using (var game = new Harness().Start(false))
            {
                // The file holds three nodes: an OTHER node that also names Kerbin, the Kerbin
                // node of this effect using "@" and "%" operator keys plus a custom key, and a Mun
                // node. Only the middle one may change.
                string path = Write(game, "Merge.cfg",
                    "STELLAREFFECTS_OTHER", "{", "body = Kerbin", "@" + w.Key1 + " = 4", "}",
                    w.Node, "{", "body = Kerbin", "@" + w.Key1 + " = 2", "%" + w.Key2 + " = 1", "custom = yes", "}",
                    w.Node, "{", "body = Mun", w.Key1 + " = 5", "}");
                // The entry is loaded from the Kerbin node (index 1) with the file as its source
                // path, so Save must write back into that same file.
                object entry = w.Load(ConfigNode.Load(path).nodes[1], path);
                w.Set(entry, 7f, 3f);

                Assert.Equal(path, w.Save(entry));

                ConfigNode root = ConfigNode.Load(path);
                Assert.Equal(3, root.CountNodes);
                ConfigNode kerbin = root.nodes[1];
                // Keys written with an operator keep it: "@key1" becomes 7 and "%key2" becomes 3.
                // No plain copy of either key is added next to them.
                Assert.Equal("7", kerbin.GetValue("@" + w.Key1));
                Assert.Equal("3", kerbin.GetValue("%" + w.Key2));
                Assert.Null(kerbin.GetValue(w.Key1));
                Assert.Null(kerbin.GetValue(w.Key2));
                Assert.Equal("yes", kerbin.GetValue("custom"));
                // Fields the node did not mention, such as steps, are written as plain keys, while
                // unknown keys like "custom" stay as they were.
                Assert.NotNull(kerbin.GetValue("steps"));
                // The neighbouring nodes must keep exactly their original keys in order, including
                // the OTHER node's "@key1 = 4" even though it names Kerbin too.
                Assert.Equal(new[] { "body", "@" + w.Key1 }, root.nodes[0].values.Select(v => v.name));
                Assert.Equal("4", root.nodes[0].GetValue("@" + w.Key1));
                Assert.Equal(new[] { "body", w.Key1 }, root.nodes[2].values.Select(v => v.name));
                Assert.Equal("5", root.nodes[2].GetValue(w.Key1));
            }
        }

        [Theory]
        [InlineData("BlackHole")]
        [InlineData("Quasar")]
        [InlineData("Nebula")]
        [InlineData("Comet")]
        [InlineData("Evaporation")]
        [InlineData("NeutronStar")]
        [InlineData("Aurora")]
        public void SaveFindsTheBodyInTheHeaderButNotInAQualifier(string effect)
        {
            Writer w = For(effect);
            using (var game = new Harness().Start(false))
            {
                // The patch names Kerbin in its header brackets and has no body key. The first
                // node mentions Kerbin only inside a ":NEEDS" qualifier, which must not count as
                // naming the body.
                string patch = "@" + w.Node + "[Kerbin]:FINAL";
                string path = Write(game, "Header.cfg",
                    w.Node + ":NEEDS[Kerbin]", "{", w.Key1 + " = 9", "}",
                    patch, "{", "@" + w.Key1 + " = 2", "}");
                // The entry is built from a fresh node rather than from the file, so Save has to
                // locate the matching node in the file by itself.
                var node = new ConfigNode(w.Node);
                node.AddValue("body", "Kerbin");
                object entry = w.Load(node, path);
                w.Set(entry, 7f, 3f);

                w.Save(entry);

                ConfigNode root = ConfigNode.Load(path);
                // The ":NEEDS" node keeps its single original value. The patch node takes the
                // change as "@key1 = 7" and gains a body key.
                Assert.Equal(2, root.CountNodes);
                Assert.Single(root.nodes[0].values);
                Assert.Equal("9", root.nodes[0].GetValue(w.Key1));
                Assert.Equal(patch, root.nodes[1].name);
                Assert.Equal("7", root.nodes[1].GetValue("@" + w.Key1));
                Assert.Equal("Kerbin", root.nodes[1].GetValue("body"));
            }
        }

        [Theory]
        [InlineData("BlackHole")]
        [InlineData("Quasar")]
        [InlineData("Comet")]
        [InlineData("Evaporation")]
        [InlineData("NeutronStar")]
        [InlineData("Aurora")]
        public void DeleteRemovesEveryNodeOfTheBodyThenTheEmptyFile(string effect)
        {
            Writer w = For(effect);
            using (var game = new Harness().Start(false))
            {
                string path = Write(game, "Delete.cfg",
                    w.Node, "{", "body = Kerbin", "}",
                    w.Node, "{", "body = Mun", "}",
                    "@" + w.Node + "[Kerbin]:FINAL", "{", "@" + w.Key1 + " = 2", "}");

                // Deleting Kerbin removes both its plain node and the "@…[Kerbin]:FINAL" patch
                // that targets it, leaving only the Mun node.
                w.Delete(w.Load(ConfigNode.Load(path).nodes[0], path));

                ConfigNode root = ConfigNode.Load(path);
                Assert.Single(root.nodes);
                Assert.Equal("Mun", root.nodes[0].GetValue("body"));

                // Once the last node is gone, the file itself must be deleted rather than left
                // empty.
                w.Delete(w.Load(root.nodes[0], path));

                Assert.False(File.Exists(path));
            }
        }

        [Fact]
        public void NewFilesAreNamedAfterTheBodyAndNebulaIndex()
        {
            using (var game = new Harness().Start(false))
            {
                string configs = Path.GetFullPath(game.PathOf("GameData/StellarEffects/Configs"));

                // A "/" in the body name becomes "_", giving "A_B_NeutronStar.cfg". A nebula file
                // carries index + 1 as a suffix (index 2 gives "_3"), and index 0 gets no number
                // at all.
                string star = NeutronStarConfigWriter.Save(NeutronStarDefinition.CreateNew("A/B"));
                string third = NebulaConfigWriter.Save(NebulaDefinition.CreateNew("X", 2));
                string first = NebulaConfigWriter.Save(NebulaDefinition.CreateNew("X", 0));

                Assert.Equal(Path.Combine(configs, "A_B_NeutronStar.cfg"), Path.GetFullPath(star));
                Assert.Equal(Path.Combine(configs, "X_Nebula_3.cfg"), Path.GetFullPath(third));
                Assert.Equal(Path.Combine(configs, "X_Nebula.cfg"), Path.GetFullPath(first));
                Assert.True(File.Exists(star) && File.Exists(third) && File.Exists(first));
            }
        }

        [Fact]
        public void FromNodeClampsAndRevertReturnsToTheLastCommit()
        {
            using (var game = new Harness().Start(false))
            {
                // The expected values below fix the clamping. Black hole steps 1 become 32 and
                // disk radii 1 and 2 become 1.5 and 2.5. Quasar steps 5000 become 2000 with torus
                // 1 and 3 raised to 2 and 4. Neutron star steps 9999 become 4000 with each colour
                // channel held to 0–1, so (2, 0.5, -1) gives (1, 0.5, 0). Evaporation steps 9000
                // become 8192. Nebula shapeRatio 2 becomes 0.95 and gasCount 9 becomes 5. Every
                // zero-length normal, and the short (0, 0.001, 0), ends as Vector3.up.
                var hole = BlackHoleDefinition.FromNode(Node("steps = 1", "diskInner = 1", "diskOuter = 2", "normal = 0, 0.001, 0"), null);
                Assert.Equal(new object[] { 32, 1.5f, 2.5f, Vector3.up }, new object[] { hole.Steps, hole.DiskInner, hole.DiskOuter, hole.Normal });
                var quasar = QuasarDefinition.FromNode(Node("steps = 5000", "torusInner = 1", "torusOuter = 3", "normal = 0, 0, 0"), null);
                Assert.Equal(new object[] { 2000, 2f, 4f, Vector3.up }, new object[] { quasar.Steps, quasar.TorusInner, quasar.TorusOuter, quasar.Normal });
                var star = NeutronStarDefinition.FromNode(Node("steps = 9999", "coreColor = 2, 0.5, -1"), null);
                Assert.Equal(new object[] { 4000, new Vector3(1f, 0.5f, 0f) }, new object[] { star.Steps, star.CoreColor });
                var aurora = AuroraDefinition.FromNode(Node("steps = 1", "lowColor = 1.5, 0, 0", "normal = 0, 0, 0"), null);
                Assert.Equal(new object[] { 32, new Vector3(1f, 0f, 0f), Vector3.up }, new object[] { aurora.Steps, aurora.LowColor, aurora.Normal });
                var planet = EvaporationDefinition.FromNode(Node("steps = 9000", "comaColor = 3, 3, 3"), null);
                Assert.Equal(new object[] { 8192, new Vector3(1f, 1f, 1f) }, new object[] { planet.Steps, planet.ComaColor });
                var cloud = NebulaDefinition.FromNode(Node("steps = 1", "shapeRatio = 2", "gasCount = 9", "normal = 0, 0, 0"), null);
                Assert.Equal(new object[] { 32, 0.95f, 5, Vector3.up }, new object[] { cloud.Steps, cloud.ShapeRatio, cloud.GasCount, cloud.Normal });

                // Revert.cfg does not exist yet. It is created by the first CometConfigWriter.Save
                // below and is later shared with the nebula.
                string path = game.PathOf("GameData/StellarEffects/Configs/Revert.cfg");
                ConfigNode node = Node("body = Kerbin", "steps = 1", "brightness = 2", "normal = 0, 0, 0");
                node.AddNode("ion").AddValue("length", "100");
                var comet = CometDefinition.FromNode(node, null);
                Assert.Equal(new object[] { 32, Vector3.up }, new object[] { comet.Steps, comet.Normal });
                comet.SourcePath = path;
                comet.Draw = false;
                comet.Brightness = 9f;
                comet.Ion.Length = 900f;
                // Revert restores the values committed when the entry was read, including the
                // nested ion length of 100. Draw and SourcePath are not reverted: they keep false
                // and the path set after loading.
                comet.Revert();
                Assert.Equal(new object[] { 2f, 100f, false, path }, new object[] { comet.Brightness, comet.Ion.Length, comet.Draw, comet.SourcePath });
                comet.Brightness = 5f;
                // Saving makes the current values the new commit. After it, Revert returns
                // brightness to 5, and ion length to 100, which was unchanged when saved.
                CometConfigWriter.Save(comet);
                comet.Brightness = 8f;
                comet.Ion.Length = 7f;
                comet.Revert();
                Assert.Equal(new object[] { 5f, 100f }, new object[] { comet.Brightness, comet.Ion.Length });

                var nebula = NebulaDefinition.FromNode(Node("body = Kerbin", "brightness = 2"), null);
                nebula.SourcePath = path;
                nebula.Draw = false;
                nebula.Brightness = 9f;
                nebula.Gases[1].Density = 9f;
                nebula.Revert();
                // The second gas layer, never set in the node, reverts to its default density of
                // 0.9.
                Assert.Equal(new object[] { 2f, 0.9f, false, path }, new object[] { nebula.Brightness, nebula.Gases[1].Density, nebula.Draw, nebula.SourcePath });
                nebula.Gases[1].Density = 3f;
                NebulaConfigWriter.Save(nebula);
                nebula.Gases[1].Density = 8f;
                nebula.Revert();
                Assert.Equal(3f, nebula.Gases[1].Density);
            }
        }

        [Fact]
        public void StepsShrinkPastCloseRangeWithinTheirFloor()
        {
            using (var game = new Harness().Start(false))
            {
                // The expected counts show the rule. With 100 steps, the count stays 100 at 200
                // and 98 radii (2000/10 and 4900/50), drops to 50 at 800 radii and to 35 at 8000
                // radii. A request of 20 stays 20 at any distance.
                Assert.Equal(100f, StellarQuality.Steps(100, 2000f, 10f));
                Assert.Equal(100f, StellarQuality.Steps(100, 4900f, 50f));
                Assert.Equal(50f, StellarQuality.Steps(100, 8000f, 10f));
                Assert.Equal(35f, StellarQuality.Steps(100, 80000f, 10f));
                Assert.Equal(20f, StellarQuality.Steps(20, 1000f, 10f));
                Assert.Equal(20f, StellarQuality.Steps(20, 80000f, 10f));
            }
        }

        [Fact]
        public void NebulaeTakeTheLowestFreeIndexAndDuplicatesKeepTheirOwnNode()
        {
            // The file holds six Kerbin nebulae: one without an index (index 0), four with index 1
            // told apart by seeds 1 to 4, and one with index 3.
            using (var game = new Harness(Nebula("body = Kerbin")
                .Concat(Nebula("body = Kerbin", "index = 1", "seed = 1"))
                .Concat(Nebula("body = Kerbin", "index = 3"))
                .Concat(Nebula("body = Kerbin", "index = 1", "seed = 2"))
                .Concat(Nebula("body = Kerbin", "index = 1", "seed = 3"))
                .Concat(Nebula("body = Kerbin", "index = 1", "seed = 4")).ToArray()).Start(false))
            {
                NebulaManager manager = NebulaManager.Instance;
                List<NebulaDefinition> copies = manager.Definitions.Where(n => n.Index == 1).ToList();
                // Duplicates of one index are ranked 0, 1, 2 and 3 in file order, and that rank is
                // how each finds its own node again.
                Assert.Equal(new[] { 0, 1, 2, 3 }, copies.Select(n => n.SourceRank));
                // Indices 0, 1 and 3 are taken on Kerbin, so a new Kerbin nebula gets 2, the
                // lowest free index; Mun has none, so it gets 0. Added entries are not written to
                // the file, which is why six nodes minus one deleted leaves five.
                Assert.Equal(2, manager.Add("Kerbin").Index);
                Assert.Equal(0, manager.Add("Mun").Index);

                copies[1].Seed = 20f;
                // Saving the second duplicate (seed 2) changes only its own node, so the seeds
                // read 1, 20, 3, 4.
                NebulaConfigWriter.Save(copies[1]);
                Assert.Equal(new[] { "1", "20", "3", "4" }, Seeds(copies[1].SourcePath));

                string path = copies[1].SourcePath;
                NebulaConfigWriter.Delete(copies[1]);
                Assert.Equal(new[] { "1", "3", "4" }, Seeds(path));

                // After the seed-2 node is gone, the former third duplicate (seed 3) must still
                // save into its own node, giving 1, 30, 4 rather than overwriting a neighbour.
                copies[2].Seed = 30f;
                NebulaConfigWriter.Save(copies[2]);
                Assert.Equal(new[] { "1", "30", "4" }, Seeds(path));
                Assert.Equal(5, ConfigNode.Load(path).CountNodes);
            }
        }

        [Fact]
        public void NebulaGasLayersReadWithIndexDefaultsAndSaveOnlyGasCount()
        {
            // Three gas layers are declared but only gas_1 and gas_3 have nodes, and an unrelated
            // "extra" node sits among them.
            using (var game = new Harness(Nebula("body = Kerbin", "gasCount = 3",
                "gas_1", "{", "density = 2", "}", "gas_3", "{", "colorR = 9", "}", "extra", "{", "a = 1", "}")).Start(false))
            {
                NebulaDefinition nebula = NebulaManager.Instance.Definitions.Single();
                NebulaGas[] gases = nebula.Gases;
                // Missing values fall back to per-index defaults. The first layer keeps density 2
                // with scale 3, the absent second layer takes density 0.9 and scale 5, and the
                // third takes scale 7 and seed 13.7 × 2. Its colorR of 9 comes back as 4, next to
                // a default colorG of 0.4.
                Assert.Equal(new object[] { 2f, 3f }, new object[] { gases[0].Density, gases[0].Scale });
                Assert.Equal(new object[] { 0.9f, 5f }, new object[] { gases[1].Density, gases[1].Scale });
                Assert.Equal(new object[] { 4f, 0.4f, 7f, 13.7f * 2 }, new object[] { gases[2].ColorR, gases[2].ColorG, gases[2].Scale, gases[2].Seed });

                // With gasCount lowered to 2, Save writes gas_1 and gas_2 only. gas_3 is dropped,
                // "extra" stays in place, and gas_2 is appended with its default density.
                nebula.GasCount = 2;
                NebulaConfigWriter.Save(nebula);

                ConfigNode saved = ConfigNode.Load(nebula.SourcePath).nodes.Single();
                Assert.Equal(new[] { "gas_1", "extra", "gas_2" }, saved.nodes.Select(n => n.name));
                Assert.Equal("2", saved.GetNode("gas_1").GetValue("density"));
                Assert.Equal("0.9", saved.GetNode("gas_2").GetValue("density"));

                nebula.GasCount = 1;
                // WriteTo applies the same rule to a node in memory: with one layer, gas_2 goes
                // and "extra" stays.
                nebula.WriteTo(saved);
                Assert.Equal(new[] { "gas_1", "extra" }, saved.nodes.Select(n => n.name));
            }
        }

        [Fact]
        public void NebulaLoadedWithVerticalKeepsTheSavedShapeRatioAtTheNextStart()
        {
            // The node gives only the "vertical" key, and the tab must show it as shapeRatio 0.3.
            // After 0.7 is saved and the game restarts, 0.7 must win over the old 0.3.
            using (var game = new Harness(Nebula("body = Kerbin", "vertical = 0.3")).Start())
            {
                game.OpenTab("Nebulae");
                Assert.Equal("0.3", Gui.LastFrame.Single(c => c.Name == "shapeRatio").Value);
                game.Type("shapeRatio", "0.7");
                game.Click("Save");

                game.Start();

                Assert.Equal(0.7f, NebulaManager.Instance.Definitions.Single().ShapeRatio);
            }
        }

        [Theory]
        [InlineData("BlackHole", 1.2f)]
        [InlineData("Quasar", 1.2f)]
        [InlineData("Nebula", 1.2f)]
        [InlineData("Comet", 0.5f)]
        [InlineData("Evaporation", 1.2f)]
        [InlineData("NeutronStar", 1.2f)]
        [InlineData("Aurora", 0.5f)]
        public void TooCloseOrNothingToDrawDrawsNothingAndShowsTheBody(string effect, float radii)
        {
            bool hides = effect != "Aurora";
            // Aurora is the only effect that leaves its body visible while drawn, so for it the
            // first and last BodyShown checks expect true.
            using (var game = new Harness(For(effect).Node, "{", "body = Kerbin", "hideBody = true", "}").Start())
            {
                game.Frame(2);
                Assert.NotEmpty(game.Draws(effect));
                Assert.Equal(!hides, Harness.BodyShown("Kerbin"));

                // The camera moves to z = -100000 - 100 × radii, which is -100120 for 1.2 and
                // -100050 for 0.5. There every effect must stop drawing and show its body; at z =
                // -400000 drawing resumes.
                Game.MoveCamera(new Vector3(10000f, 0f, -100000f - 100f * radii));
                game.Frame();
                Assert.Empty(game.Draws(effect));
                Assert.True(Harness.BodyShown("Kerbin"));

                Game.MoveCamera(new Vector3(0f, 0f, -400000f));
                game.Frame();
                Assert.NotEmpty(game.Draws(effect));
                Assert.Equal(!hides, Harness.BodyShown("Kerbin"));

                // Where Blank can empty the entry, the next frame must draw nothing and show the
                // body again, even at a normal distance.
                if (Blank(effect))
                {
                    game.Frame();
                    Assert.Empty(game.Draws(effect));
                    Assert.True(Harness.BodyShown("Kerbin"));
                }
            }
        }

        /// <summary>
        /// Holds the config node name, two float keys and untyped delegates for one effect, so the
        /// shared tests can load, edit, save and delete any kind of definition.
        /// </summary>
        private sealed class Writer
        {
            public string Node;
            public string Key1;
            public string Key2;
            public Func<ConfigNode, string, object> Load;
            public Action<object, float, float> Set;
            public Func<object, string> Save;
            public Action<object> Delete;
        }

        private static Writer For(string effect)
        {
            switch (effect)
            {
                case "BlackHole":
                    return Make<BlackHoleDefinition>(effect, "brightness", "glow", BlackHoleDefinition.FromNode,
                        (d, a, b) => { d.Brightness = a; d.Glow = b; }, BlackHoleConfigWriter.Save, BlackHoleConfigWriter.Delete);
                case "Quasar":
                    return Make<QuasarDefinition>(effect, "coreBrightness", "glare", QuasarDefinition.FromNode,
                        (d, a, b) => { d.CoreBrightness = a; d.Glare = b; }, QuasarConfigWriter.Save, QuasarConfigWriter.Delete);
                case "Nebula":
                    return Make<NebulaDefinition>(effect, "brightness", "starBrightness", NebulaDefinition.FromNode,
                        (d, a, b) => { d.Brightness = a; d.StarBrightness = b; }, NebulaConfigWriter.Save, NebulaConfigWriter.Delete);
                case "Comet":
                    return Make<CometDefinition>(effect, "brightness", "glow", CometDefinition.FromNode,
                        (d, a, b) => { d.Brightness = a; d.Glow = b; }, CometConfigWriter.Save, CometConfigWriter.Delete);
                case "Evaporation":
                    return Make<EvaporationDefinition>(effect, "brightness", "glow", EvaporationDefinition.FromNode,
                        (d, a, b) => { d.Brightness = a; d.Glow = b; }, EvaporationConfigWriter.Save, EvaporationConfigWriter.Delete);
                case "NeutronStar":
                    return Make<NeutronStarDefinition>(effect, "coreBrightness", "glare", NeutronStarDefinition.FromNode,
                        (d, a, b) => { d.CoreBrightness = a; d.Glare = b; }, NeutronStarConfigWriter.Save, NeutronStarConfigWriter.Delete);
                default:
                    return Make<AuroraDefinition>(effect, "brightness", "pulse", AuroraDefinition.FromNode,
                        (d, a, b) => { d.Brightness = a; d.Pulse = b; }, AuroraConfigWriter.Save, AuroraConfigWriter.Delete);
            }
        }

        /// <summary>
        /// Wraps the typed delegates with casts to T, so passing an entry of another effect's type
        /// throws InvalidCastException. The node name is built from the upper-cased effect, so
        /// "NeutronStar" gives STELLAREFFECTS_NEUTRONSTAR.
        /// </summary>
        private static Writer Make<T>(string effect, string key1, string key2, Func<ConfigNode, string, T> load,
            Action<T, float, float> set, Func<T, string> save, Action<T> delete)
        {
            return new Writer
            {
                Node = "STELLAREFFECTS_" + effect.ToUpperInvariant(),
                Key1 = key1,
                Key2 = key2,
                Load = (n, p) => load(n, p),
                Set = (d, a, b) => set((T)d, a, b),
                Save = d => save((T)d),
                Delete = d => delete((T)d),
            };
        }

        // Leaves the loaded entry with nothing to draw; false where the renderer has no such case.
        private static bool Blank(string effect)
        {
            switch (effect)
            {
                case "Quasar":
                    // Acts on the first entry of the live manager, so the manager must exist and
                    // hold at least one entry when this runs.
                    QuasarDefinition q = QuasarManager.Instance.Quasars[0];
                    q.CoreBrightness = 0f;
                    q.Glare = 0f;
                    q.TorusDensity = 0f;
                    q.Jets = false;
                    return true;
                case "Nebula":
                    NebulaManager.Instance.Definitions[0].Brightness = 0f;
                    return true;
                case "Comet":
                    CometDefinition c = CometManager.Instance.Comets[0];
                    c.Brightness = 0f;
                    c.Ion.Brightness = 0f;
                    c.Dust.Brightness = 0f;
                    return true;
                case "Evaporation":
                    EvaporationManager.Instance.Planets[0].Brightness = 0f;
                    return true;
                case "NeutronStar":
                    NeutronStarDefinition s = NeutronStarManager.Instance.Stars[0];
                    s.CoreBrightness = 0f;
                    s.Glare = 0f;
                    s.BeamBrightness = 0f;
                    s.FieldBrightness = 0f;
                    return true;
                case "Aurora":
                    AuroraManager.Instance.Auroras[0].Brightness = 0f;
                    return true;
                default:
                    return false;
            }
        }

        private static string Write(Harness game, string fileName, params string[] lines)
        {
            game.WriteConfig(fileName, lines);
            // The returned path assumes WriteConfig placed the file in the Configs folder of the
            // game data.
            return game.PathOf("GameData/StellarEffects/Configs/" + fileName);
        }

        private static ConfigNode Node(params string[] values)
        {
            var node = new ConfigNode("NODE");
            foreach (string value in values)
            {
                // Each string is split at its first "=", so later "=" signs stay in the value. A
                // string without "=" gives -1, and Substring(0, -1) throws
                // ArgumentOutOfRangeException.
                int equals = value.IndexOf('=');
                node.AddValue(value.Substring(0, equals).Trim(), value.Substring(equals + 1).Trim());
            }
            return node;
        }

        private static string[] Nebula(params string[] lines)
        {
            // Wraps the given lines in one STELLAREFFECTS_NEBULA block, so several calls can be
            // concatenated into a file with many nebulae.
            return new[] { "STELLAREFFECTS_NEBULA", "{" }.Concat(lines).Concat(new[] { "}" }).ToArray();
        }

        private static IEnumerable<string> Seeds(string path)
        {
            // Lists, in file order, the seed of every node whose index value is "1", which lets
            // the tests see which duplicate a save or delete touched.
            return ConfigNode.Load(path).nodes.Where(n => n.GetValue("index") == "1").Select(n => n.GetValue("seed"));
        }
    }
}
