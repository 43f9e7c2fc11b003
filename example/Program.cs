/*
 * Takes one game folder as its only argument and passes it, with the StellarEffects assembly, to
 * Game.Start. It then reads commands from standard input until the input ends. Main trims each
 * line, skips blank lines and lines starting with #, and hands the rest to Run. Run splits the
 * line on spaces and dispatches on the first word: scene loading, frame stepping, key and mouse
 * input, GUI actions, camera moves, or one of the two printers. An exception from a command is
 * printed as a line starting with "!" and reading continues, so one bad command does not end the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;

namespace StellarEffects.Example
{
    /// <summary>
    /// Does the game's part: starts the host's stand-in on a game folder, loads the plug-in's
    /// addons and then runs the commands read from standard input, one a line.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly one argument is accepted. Anything else prints the usage line and exits with
            // code 2, which differs from the 0 of a normal end.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: example GAMEFOLDER   (commands on standard input)");
                return 2;
            }

            // The plug-in's assembly, as the game finds it among the loaded plug-ins.
            Game.Start(args[0], Assembly.Load("StellarEffects"));

            string line;
            // ReadLine returns null at end of input, which ends the loop. Main then returns 0 even
            // if some commands failed.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                try
                {
                    // A missing word, e.g. "mouse 10" with no y, throws IndexOutOfRangeException,
                    // and an unparsable number throws FormatException. Both are caught below and
                    // printed as "! " plus the message.
                    Run(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
            }
            return 0;
        }

        private static void Run(string line)
        {
            // RemoveEmptyEntries collapses runs of spaces, so "frame   3" still gives two words.
            // words[0] always exists because Main has already skipped empty lines.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "scene":
                    // Any second word other than "flight" selects the main menu.
                    Game.LoadScene(words[1] == "flight" ? KSPAddon.Startup.Flight : KSPAddon.Startup.MainMenu);
                    break;
                case "frame":
                    // Without a count one frame runs; "frame 30" calls Game.Frame(30).
                    Game.Frame(words.Length > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 1);
                    break;
                case "keys":
                    // Key names are joined with '+' and parsed as KeyCode names, case-sensitively,
                    // so "keys LeftControl+S" holds two keys. An unknown name throws
                    // ArgumentException.
                    Input.Hold(words[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)).ToArray());
                    break;
                case "mouse":
                    // Both coordinates go through Number, so they parse the same under any locale.
                    Event.current.mousePosition = new Vector2(Number(words[1]), Number(words[2]));
                    break;
                case "click":
                    Gui.Click(words[1]);
                    break;
                case "type":
                    // The text is the rest of the line after the control, spaces included.
                    Gui.Type(words[1], Rest(line, 2));
                    break;
                case "slide":
                    Gui.Slide(words[1], Number(words[2]));
                    break;
                case "camera":
                    Game.MoveCamera(new Vector3(Number(words[1]), Number(words[2]), Number(words[3])));
                    break;
                case "gui":
                    PrintGui();
                    break;
                case "draws":
                    PrintDraws();
                    break;
                default:
                    // An unknown command is reported, not thrown, but it uses the same "!" prefix
                    // as a failed command.
                    Console.WriteLine("! unknown command: " + words[0]);
                    break;
            }
        }

        /// <summary>
        /// Prints one line per control in Gui.LastFrame. The name is shown only when non-empty, the
        /// text and value only when non-null, and "(disabled)" only for disabled controls. It then
        /// prints the focus and each input lock as key and value.
        /// </summary>
        private static void PrintGui()
        {
            foreach (GuiControl control in Gui.LastFrame)
            {
                Console.WriteLine("#" + control.Number + " " + control.Kind +
                    (control.Name != null && control.Name.Length > 0 ? " [" + control.Name + "]" : "") +
                    (control.Text != null ? " \"" + control.Text + "\"" : "") +
                    (control.Value != null ? " = " + control.Value : "") +
                    (control.Enabled ? "" : " (disabled)"));
            }
            Console.WriteLine("focus: " + Gui.Focus);
            Console.WriteLine("locks: " + string.Join(", ", InputLockManager.Locks.Select(l => l.Key + " " + l.Value)));
        }

        /// <summary>
        /// Lists every command buffer attached to every camera, with its event and name, and then
        /// each command in it. A non-draw command shows its kind and target; a draw shows the
        /// shader name, the pass and every property through Show. After that, one line per
        /// celestial body reports whether each renderer under its scaled body is enabled.
        /// </summary>
        private static void PrintDraws()
        {
            foreach (Camera camera in Camera.allCameras)
            {
                foreach (KeyValuePair<CameraEvent, CommandBuffer> attached in camera.AttachedBuffers)
                {
                    Console.WriteLine(camera.name + " " + attached.Key + " \"" + attached.Value.name + "\"");
                    foreach (CommandBuffer.Command command in attached.Value.Commands)
                    {
                        if (command.Kind != "draw")
                        {
                            Console.WriteLine("  " + command.Kind + " " + command.Target);
                            continue;
                        }
                        Console.WriteLine("  draw " + command.Material.shader.name + " pass " + command.Pass);
                        foreach (KeyValuePair<string, object> property in command.Properties)
                            Console.WriteLine("    " + property.Key + " = " + Show(property.Value));
                    }
                }
            }

            // The body section is skipped when FlightGlobals.Bodies is null.
            if (FlightGlobals.Bodies == null)
                return;
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                // The true argument includes inactive children, so renderers on disabled objects
                // are listed as well.
                Renderer[] renderers = body.scaledBody.GetComponentsInChildren<Renderer>(true);
                Console.WriteLine(body.bodyName + ": renderers " +
                    string.Join(" ", renderers.Select(r => r.enabled ? "on" : "off")));
            }
        }

        /// <summary>
        /// Formats a property value by type. A Vector4 becomes four numbers, a Vector4 array
        /// becomes bracketed vectors joined by "; ", and a Unity object becomes its type name and
        /// name. Anything else goes through invariant-culture Convert.ToString.
        /// </summary>
        private static string Show(object value)
        {
            if (value is Vector4)
                return Show((Vector4)value);
            Vector4[] array = value as Vector4[];
            if (array != null)
                return "[" + string.Join("; ", array.Select(Show)) + "]";
            UnityEngine.Object named = value as UnityEngine.Object;
            return named != null ? named.GetType().Name + " " + named.name : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Show(Vector4 v)
        {
            // Keeps up to four decimals and drops trailing zeros; for example, (1, 0.5, 0.123456,
            // 0) prints "1, 0.5, 0.1235, 0".
            return string.Join(", ", new[] { v.x, v.y, v.z, v.w }.Select(f => f.ToString("0.####", CultureInfo.InvariantCulture)));
        }

        private static float Number(string text)
        {
            // The invariant culture makes "1.5" parse the same under any locale.
            // NumberStyles.Float accepts a sign, a decimal point and an exponent, but not
            // thousands separators.
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drops the first skip words and returns the rest as it stands, inner spaces included. For
        /// example, "type name  hello world" with skip 2 loses "type" and then "name", leaving "
        /// hello world": the leading space stays because there is no trim after the last word. Too
        /// few words give "".
        /// </summary>
        private static string Rest(string line, int skip)
        {
            string rest = line;
            for (int i = 0; i < skip; i++)
            {
                rest = rest.TrimStart();
                int space = rest.IndexOf(' ');
                rest = space < 0 ? "" : rest.Substring(space + 1);
            }
            return rest;
        }
    }
}
