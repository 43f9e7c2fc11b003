using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using StellarEffects.UI;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The host's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StellarEffects.Tests
{
    /// <summary>
    /// A fresh game folder with the repository's GameData, started through the host's stand-in the
    /// way the game starts the plug-in. The folder is deleted on Dispose.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        public readonly string Root;

        public Harness(params string[] configLines)
        {
            Root = Path.Combine(Path.GetTempPath(), "stellareffects-" + Guid.NewGuid().ToString("N"));
            CopyDirectory(Path.Combine(RepositoryRoot(), "GameData"), Path.Combine(Root, "GameData"));
            if (configLines.Length > 0)
                WriteConfig("Test.cfg", configLines);
        }

        /// <summary>Where the cfg written by the constructor lives, relative to the game folder.</summary>
        public const string TestConfig = "GameData/StellarEffects/Configs/Test.cfg";

        public string PathOf(string relative)
        {
            return Path.Combine(Root, relative);
        }

        public void WriteConfig(string fileName, params string[] lines)
        {
            string path = PathOf("GameData/StellarEffects/Configs/" + fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        public string Read(string relative)
        {
            return File.ReadAllText(PathOf(relative));
        }

        /// <summary>Starts the game, then enters the main menu and flight, as a player does.</summary>
        public Harness Start(bool flight = true)
        {
            Game.Start(Root, typeof(SettingsWindow).Assembly);
            Game.LoadScene(KSPAddon.Startup.MainMenu);
            if (flight)
                Game.LoadScene(KSPAddon.Startup.Flight);
            Game.Frame();
            return this;
        }

        public void Frame(int count = 1)
        {
            Game.Frame(count);
        }

        /// <summary>Presses Ctrl+Alt+V for one frame, then lets one more frame pass.</summary>
        public void ToggleWindow()
        {
            Input.Hold(KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.V);
            Game.Frame(2);
        }

        /// <summary>Opens the window on the tab with this caption.</summary>
        public void OpenTab(string tab)
        {
            ToggleWindow();
            Click(tab);
        }

        public void Click(string control)
        {
            Gui.Click(control);
            Game.Frame();
        }

        public void Type(string control, string text)
        {
            Gui.Type(control, text);
            Game.Frame();
        }

        public void Slide(string control, float value)
        {
            Gui.Slide(control, value);
            Game.Frame();
        }

        /// <summary>The first control of the last frame with this text or name.</summary>
        public GuiControl Control(string textOrName)
        {
            return Gui.LastFrame.FirstOrDefault(c => c.Text == textOrName || c.Name == textOrName);
        }

        /// <summary>The window's status line: the last label of the last frame.</summary>
        public string Status
        {
            get { return Gui.LastFrame.Last(c => c.Kind == "label").Text; }
        }

        /// <summary>Every draw recorded in the camera's attached buffers with this shader.</summary>
        public List<CommandBuffer.Command> Draws(string shader)
        {
            var draws = new List<CommandBuffer.Command>();
            foreach (Camera camera in Camera.allCameras)
            {
                foreach (KeyValuePair<CameraEvent, CommandBuffer> attached in camera.AttachedBuffers)
                {
                    draws.AddRange(attached.Value.Commands.Where(c =>
                        c.Kind == "draw" && c.Material.shader.name == "Hidden/StellarEffects/" + shader));
                }
            }
            return draws;
        }

        public static Vector4 Vector(CommandBuffer.Command draw, string property)
        {
            return (Vector4)draw.Properties[property];
        }

        public static CelestialBody Body(string name)
        {
            return FlightGlobals.Bodies.Find(b => b.bodyName == name);
        }

        /// <summary>Whether the body's own renderers are all drawn.</summary>
        public static bool BodyShown(string name)
        {
            return Body(name).scaledBody.GetComponentsInChildren<Renderer>(true).All(r => r.enabled);
        }

        public static IEnumerable<string> Log(string part)
        {
            return UnityEngine.Debug.Lines.Where(l => l.Contains(part));
        }

        public void Dispose()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }

        private static string RepositoryRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "StellarEffects.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
