/*
 * These xUnit tests start a game through `Harness`, drive the StellarEffects settings window with
 * simulated key presses, clicks and typing, and check the effect on shared static state:
 * `StellarQuality.Current`, the black hole and neutron star definitions, `InputLockManager.Locks`
 * and the saved settings file. Each test advances the game with `Frame()` before reading
 * `Gui.LastFrame`, because asserts only see controls drawn in a finished frame. One test also runs
 * `Example.dll` as a separate process against the same game folder, to check that the saved
 * setting is read back when the game next starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;
using StellarEffects.Blackholes;
using StellarEffects.NeutronStars;
using StellarEffects.UI;
using UnityEngine;
using Xunit;

namespace StellarEffects.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Relative to the game root. Tests turn it into a full path with `PathOf`.
        /// </summary>
        private const string SettingsFile = "GameData/StellarEffects/settings.cfg";

        [Fact]
        public void QualityPresetIsAppliedSavedOnChangeAndReadBackAtTheNextStart()
        {
            using (var game = new Harness("STELLAREFFECTS_BLACKHOLE", "{", "body = Jool", "}").Start())
            {
                try
                {
                    // `StellarQuality.Current` is static and shared by every test, so it is set to
                    // High here. That makes the click on Low an actual change.
                    StellarQuality.Current = QualityPreset.High;
                    game.ToggleWindow();
                    game.Click("Low");
                    game.Frame();

                    Assert.Equal(QualityPreset.Low, StellarQuality.Current);
                    ConfigNode saved = ConfigNode.Load(game.PathOf(SettingsFile));
                    Assert.Equal("Low", saved.GetNode("STELLAREFFECTS_SETTINGS").GetValue("quality"));
                    // The draw must be unique. The Low preset shows as a y of 0 and a z of 1.9 in
                    // `_SE_DiskB`.
                    Vector4 diskB = Harness.Vector(Assert.Single(game.Draws("BlackHole")), "_SE_DiskB");
                    Assert.Equal(0f, diskB.y);
                    Assert.Equal(1.9f, diskB.z);

                    // A fresh process loads the saved file, opens the window with the shortcut and
                    // prints the controls. This shows that Low is restored at startup.
                    string output = RunExample(game.Root,
                        "scene mainmenu", "keys LeftControl+LeftAlt+V", "frame", "gui");
                    Assert.Contains("toggle \"Low\" = on", output);

                    // The preset is already Low, so clicking it again is not a change and must not
                    // write the file back.
                    File.Delete(game.PathOf(SettingsFile));
                    game.Click("Low");
                    game.Frame();
                    Assert.False(File.Exists(game.PathOf(SettingsFile)));
                }
                finally
                {
                    // Restores the shared preset even when an assert fails, so other tests do not
                    // inherit Low.
                    StellarQuality.Current = QualityPreset.High;
                }
            }
        }

        [Fact]
        public void WindowTogglesOncePerPressShowsTheVersionAndLocksInputUnderThePointer()
        {
            using (var game = new Harness().Start(flight: false))
            {
                // Anything after '+' in the informational version is cut off, because the title
                // shows only the part before it.
                string version = typeof(SettingsWindow).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion.Split('+')[0];

                Input.Hold(KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.V);
                game.Frame();
                // The keys are still held in the second frame, yet the window stays open. A press
                // toggles the window once, not once per frame.
                Input.Hold(KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.V);
                game.Frame();
                GuiControl window = Gui.LastFrame.First();
                Assert.Equal("window", window.Kind);
                Assert.StartsWith("StellarEffects v" + version + " (", window.Text);

                // (400, 300) lies over the window and adds one lock. (50, 50) lies outside it and
                // clears the lock.
                Event.current.mousePosition = new Vector2(400f, 300f);
                game.Frame();
                Assert.Equal(ControlTypes.ALLBUTCAMERAS, Assert.Single(InputLockManager.Locks).Value);

                Event.current.mousePosition = new Vector2(50f, 50f);
                game.Frame();
                Assert.Empty(InputLockManager.Locks);

                Event.current.mousePosition = new Vector2(400f, 300f);
                game.Frame();
                // The right-hand Control and Alt keys also close the window. Closing releases the
                // lock even though the pointer is over the window.
                Input.Hold(KeyCode.RightControl, KeyCode.RightAlt, KeyCode.V);
                game.Frame();
                Assert.Empty(Gui.LastFrame);
                Assert.Empty(InputLockManager.Locks);
            }
        }

        [Fact]
        public void TypedValuesAreHeldToTheRowLimitsAndUnparsableTextStaysOnlyWhileFocused()
        {
            using (var game = new Harness("STELLAREFFECTS_BLACKHOLE", "{", "body = Jool", "brightness = 2", "}").Start(flight: false))
            {
                BlackHoleDefinition hole = BlackHoleManager.Instance.Holes[0];
                game.ToggleWindow();

                game.Type("brightness", "500");
                // 500 is held to the brightness limit of 20.
                Assert.Equal(20f, hole.Brightness);

                game.Type("diskInner", "1e6");
                game.Frame();
                // 1e6 is kept as typed, but 0.2 is raised to the lower limit of 1.5.
                Assert.Equal(1e6f, hole.DiskInner);
                game.Type("diskInner", "0.2");
                Assert.Equal(1.5f, hole.DiskInner);

                // "1,5" does not parse. The value stays 20, and the raw text stays only while the
                // field keeps focus.
                game.Type("brightness", "1,5");
                game.Frame();
                Assert.Equal(20f, hole.Brightness);
                Assert.Equal("brightness", Gui.Focus);
                Assert.Equal("1,5", Field("brightness").Value);

                game.Click("temperature");
                // Clicking another control takes focus away, so the field shows its stored value
                // again.
                Assert.Equal("20", Field("brightness").Value);
            }
        }

        [Fact]
        public void BeamAndFieldWidthKeepTheirOwnTextAndValue()
        {
            using (var game = new Harness("STELLAREFFECTS_NEUTRONSTAR", "{", "body = Duna", "}").Start(flight: false))
            {
                NeutronStarDefinition star = NeutronStarManager.Instance.Stars[0];
                game.OpenTab("Neutron stars");

                // "7." sets the value to 7 but keeps its own text while focused. The field width
                // keeps 0.12.
                game.Type("beam.width", "7.");
                game.Frame();
                Assert.Equal(7f, star.BeamWidth);
                Assert.Equal(0.12f, star.FieldWidth);
                Assert.Equal("7.", Field("beam.width").Value);
                Assert.Equal("0.12", Field("field.width").Value);

                game.Type("field.width", "0.5");
                game.Frame();
                Assert.Equal(0.5f, star.FieldWidth);
                Assert.Equal(7f, star.BeamWidth);
                Assert.Equal("0.5", Field("field.width").Value);
                // Once focus moves to field.width, the beam field text becomes "7".
                Assert.Equal("7", Field("beam.width").Value);
            }
        }

        private static GuiControl Field(string name)
        {
            // `Single` throws unless exactly one text field with this name was drawn in the last
            // frame.
            return Gui.LastFrame.Single(c => c.Kind == "textfield" && c.Name == name);
        }

        private static string RunExample(string gameFolder, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(gameFolder);
            using (Process process = Process.Start(start))
            {
                foreach (string command in commands)
                    process.StandardInput.WriteLine(command);
                // Closing stdin marks the end of the commands. Output is read fully before
                // waiting, so a full pipe cannot stall the process, and the process must exit
                // within 60 seconds.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }
    }
}
