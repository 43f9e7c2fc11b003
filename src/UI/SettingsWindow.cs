/*
 * Draws an in-game IMGUI window that Update shows or hides on a key chord. The window has one tab
 * per effect kind, and each tab lists its manager singleton's definitions on the left and edits
 * the selected one on the right. Every numeric field goes through Row, which pairs an optional
 * slider with a text box and keeps raw typed text in a shared buffer keyed by rowPrefix plus
 * label. Changing tab, selection or entry clears that buffer and the two-click remove flag, so
 * text typed for one entry is not shown for another. Add, Save, Reset and Remove pass work to each
 * kind's manager, config writer and definition, and report the result in a status line. While the
 * window is visible and the pointer is over it, a control lock covers every control type except
 * cameras.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using StellarEffects.Auroras;
using StellarEffects.Blackholes;
using StellarEffects.Comets;
using StellarEffects.Evaporation;
using StellarEffects.NeutronStars;
using StellarEffects.Nebulae;
using StellarEffects.Quasars;
using UnityEngine;

namespace StellarEffects.UI
{
    /// <summary>
    /// In-game editor: Ctrl+Alt+V opens a draggable window for the effects' settings,
    /// and Save writes the selected effect back to its config file.
    ///
    /// A text field keeps what is typed into it while it has focus, so partial input such as
    /// a trailing decimal point is not overwritten by the formatted value every frame.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    internal sealed class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Name under which the control lock is set in OnGUI and removed in ReleaseLock. Both calls
        /// must use this same string for the removal to match the lock.
        /// </summary>
        private const string LockId = "StellarEffects_SettingsWindow";
        /// <summary>
        /// Fixed id passed to GUI.Window. IMGUI matches a window from one event to the next by this
        /// id, so it must stay constant and must differ from the ids of other windows drawn at the
        /// same time.
        /// </summary>
        private const int WindowId = 0x53544C52;

        /// <summary>
        /// Pixel widths shared by every tab: the body list column, each row's label, its slider and
        /// its text box. ColorRow sizes its swatch as SliderWidth plus BoxWidth, so changing either
        /// of those also resizes the swatches.
        /// </summary>
        private const float ListWidth = 150f;
        private const float LabelWidth = 110f;
        private const float SliderWidth = 220f;
        private const float BoxWidth = 84f;

        /// <summary>
        /// Computed once, when the type is first used. The window title concatenates it on every
        /// GUI event.
        /// </summary>
        private static string version = ReadVersion();

        /// <summary>
        /// Window position and size in screen pixels. OnGUI stores the rect that GUI.Window
        /// returns, which is what makes a drag persist, and it reuses the same rect for the
        /// mouse-over test that sets the lock.
        /// </summary>
        private Rect rect = new Rect(120f, 120f, 700f, 610f);
        /// <summary>
        /// Scroll offsets for the list and the editor pane. Every tab shares them, and neither
        /// SetMode nor Select resets them.
        /// </summary>
        private Vector2 listScroll;
        private Vector2 fieldScroll;
        /// <summary>
        /// Index into the current tab's list, or -1 when that list is empty. Each tab re-clamps it
        /// on every event before indexing, because the list can shrink under it after a remove.
        /// </summary>
        private int selected;
        /// <summary>
        /// Tab index from 0 to 6, in the order of the tab buttons. Zero, black holes, is the first
        /// tab and also the fall-through path at the end of Draw.
        /// </summary>
        private int mode;
        private bool visible;

        /// <summary>
        /// The first click on Remove sets this flag and the second click performs the removal.
        /// Save, Reset, Select and SetMode clear it, so an earlier first click does not arm a later
        /// removal.
        /// </summary>
        private bool confirmRemove;
        /// <summary>
        /// Text of the "New body" field. One string is shared by every tab, and it is cleared by
        /// SetMode and by a successful Add.
        /// </summary>
        private string newBody = "";
        /// <summary>
        /// Message shown under the action buttons. Add, Save, Reset and Remove set it; Select and
        /// SetMode clear it.
        /// </summary>
        private string status = "";

        private string rowPrefix = "";   // prepended to a row's control name so repeated labels stay apart
        /// <summary>
        /// Maps a control key (rowPrefix plus label) to the raw text last typed, or last produced
        /// by the slider, for that row. Row reads an entry only while that row's text box has
        /// keyboard focus. Entries are cleared whenever the edited definition changes or is
        /// reverted.
        /// </summary>
        private readonly Dictionary<string, string> buffers = new Dictionary<string, string>();

        /// <summary>
        /// Keeps this object alive across scene loads, so the window, its position and its lock
        /// handling carry over between scenes.
        /// </summary>
        private void Awake() => DontDestroyOnLoad(gameObject);

        private void Update()
        {
            // GetKey checks that a modifier is held, and either the left or the right key counts.
            // GetKeyDown on V is true only on the frame the key goes down, so holding Ctrl+Alt and
            // tapping V toggles the window once.
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (ctrl && alt && Input.GetKeyDown(KeyCode.V))
            {
                visible = !visible;
                // OnGUI returns early while the window is hidden and so can no longer remove the
                // lock. Without this call, hiding the window with the pointer over it would leave
                // the game's controls locked.
                if (!visible)
                    ReleaseLock();
            }
        }

        private void OnGUI()
        {
            if (!visible)
                return;
            // GUI.skin is global IMGUI state. Setting it here decides the look of everything Draw
            // draws, including the GUI.skin.button style it passes to the toggles.
            GUI.skin = HighLogic.Skin;
            // OnGUI runs once per GUI event, such as layout, repaint or input, so Draw also runs
            // several times each frame. This is why the per-call steps inside Draw, such as
            // clamping selected, must give the same result when repeated.
            rect = GUI.Window(WindowId, rect, Draw, "StellarEffects v" + version + " (Ctrl + Alt + V)");
            // The test uses the rect just returned, so a window moved during this event is checked
            // at its new place. While the pointer is inside, the lock keeps clicks and keys from
            // reaching game controls other than the camera. Once the pointer leaves, the lock is
            // removed on the next event.
            if (rect.Contains(Event.current.mousePosition))
            {
                InputLockManager.SetControlLock(ControlTypes.ALLBUTCAMERAS, LockId);
                return;
            }
            ReleaseLock();
        }

        /// <summary>
        /// Once the component is disabled, Update and OnGUI stop running and could not remove the
        /// lock, so it is removed here.
        /// </summary>
        private void OnDisable() => ReleaseLock();

        private void Draw(int id)
        {
            // GUILayout.Toggle in button style returns its pressed state, which is true on every
            // event for the active tab. The "mode != n" test makes SetMode run only on the event
            // where a different tab is clicked. Without it, SetMode would clear the buffers and
            // the selection on every event and wipe out text being typed. Clicking the active tab
            // returns false and is ignored, so one tab always stays selected.
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(mode == 0, "Black holes", GUI.skin.button) && mode != 0) SetMode(0);
            if (GUILayout.Toggle(mode == 1, "Quasars", GUI.skin.button) && mode != 1) SetMode(1);
            if (GUILayout.Toggle(mode == 2, "Nebulae", GUI.skin.button) && mode != 2) SetMode(2);
            if (GUILayout.Toggle(mode == 3, "Comets", GUI.skin.button) && mode != 3) SetMode(3);
            if (GUILayout.Toggle(mode == 4, "Evaporation", GUI.skin.button) && mode != 4) SetMode(4);
            if (GUILayout.Toggle(mode == 5, "Neutron stars", GUI.skin.button) && mode != 5) SetMode(5);
            if (GUILayout.Toggle(mode == 6, "Aurora", GUI.skin.button) && mode != 6) SetMode(6);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Quality", GUILayout.Width(LabelWidth));
            // The quality bar works like the tab bar. The current preset's toggle keeps returning
            // true and is skipped by the inequality test, so StellarQuality.Current is written
            // only when a different preset is clicked. The array order sets the button order High,
            // Medium, Low.
            foreach (QualityPreset preset in new[] { QualityPreset.High, QualityPreset.Medium, QualityPreset.Low })
            {
                if (GUILayout.Toggle(StellarQuality.Current == preset, preset.ToString(), GUI.skin.button) && StellarQuality.Current != preset)
                    StellarQuality.Current = preset;
            }
            GUILayout.EndHorizontal();

            // Each of the other tabs draws itself, registers the drag strip and returns. The black
            // hole code below therefore runs for mode 0, and also for any value these branches do
            // not match.
            if (mode == 6)
            {
                DrawAuroraTab();
                // Only a strip 22 pixels tall across the top of the window starts a drag. The
                // width of 10000 exceeds any window width, and the rest of the window's area is
                // left to its controls.
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
                return;
            }

            if (mode == 1)
            {
                DrawQuasarTab();
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
                return;
            }

            if (mode == 4)
            {
                DrawEvaporationTab();
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
                return;
            }

            if (mode == 5)
            {
                DrawNeutronStarTab();
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
                return;
            }

            if (mode == 3)
            {
                DrawCometTab();
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
                return;
            }

            if (mode == 2)
            {
                DrawNebulaTab();
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
                return;
            }

            // The black hole tab is drawn inline here rather than in its own method, but it has
            // the same shape as the other tabs: a manager check, a clamped selection, the list
            // beside the editor, then the buttons and the status.
            BlackHoleManager manager = BlackHoleManager.Instance;
            if (manager == null)
            {
                GUILayout.Label("Black holes are not loaded.");
                // Called without a rect, DragWindow makes the whole window a drag area. Here only
                // a label is shown, so no control competes with it for clicks.
                GUI.DragWindow();
                return;
            }

            List<BlackHoleDefinition> holes = manager.Holes;
            // Keeps selected inside the list on every event. For example, 3 entries with selected
            // at 5 give 2, and an empty list gives -1, which greys out the buttons and makes the
            // editor show its placeholder.
            selected = holes.Count == 0 ? -1 : Mathf.Clamp(selected, 0, holes.Count - 1);

            GUILayout.BeginHorizontal();
            DrawBlackHoleList(holes);
            DrawBlackHoleEditor(holes);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // While GUI.enabled is false, the three buttons below are drawn greyed and return
            // false, so holes[selected] is never evaluated with -1. It is set back to true so the
            // status label and later controls are drawn enabled.
            GUI.enabled = selected >= 0;
            if (GUILayout.Button("Save"))
                SaveBlackHole(holes[selected]);
            if (GUILayout.Button("Reset Config"))
                ResetBlackHole(holes[selected]);
            // The button text switches to the confirmation prompt once the first Remove click has
            // set confirmRemove.
            if (GUILayout.Button(confirmRemove ? "Click again to remove" : "Remove"))
                RemoveBlackHole(holes[selected]);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            // Shows the result of the last Add, Save, Reset or Remove on this tab. SetMode and
            // Select empty it.
            GUILayout.Label(status);
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        /// <summary>
        /// Resets everything tied to the previous tab's list: the selection goes back to the first
        /// entry, and the buffered text, armed remove, status and typed new body are cleared. A
        /// selection of 0 becomes -1 on the next event if the new tab's list is empty.
        /// </summary>
        private void SetMode(int newMode)
        {
            mode = newMode;
            selected = 0;
            confirmRemove = false;
            buffers.Clear();
            status = "";
            newBody = "";
        }
        /// <summary>
        /// Follows the same pattern as the black hole path. A missing manager shows a label and
        /// stops. A missing shader only adds a warning, and editing and saving stay available. Draw
        /// adds the drag strip after this returns.
        /// </summary>
        private void DrawQuasarTab()
        {
            QuasarManager manager = QuasarManager.Instance;
            if (manager == null)
            {
                GUILayout.Label("Quasars are not loaded.");
                return;
            }
            // This check only warns: the list, the editor and the buttons are still drawn when the
            // shader is not ready.
            if (!manager.ShaderReady)
                GUILayout.Label("Quasar shader is missing from stellareffects.bundle. Quasars will not render. See KSP.log.");

            List<QuasarDefinition> quasars = manager.Quasars;
            // The same clamp as the black hole tab, applied to the quasar list, which can shrink
            // after a Remove.
            selected = quasars.Count == 0 ? -1 : Mathf.Clamp(selected, 0, quasars.Count - 1);

            GUILayout.BeginHorizontal();
            DrawQuasarList(quasars);
            DrawQuasarEditor(quasars);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Greys out Save, Reset Config and Remove when no quasar is selected, so
            // quasars[selected] is reached only with a valid index.
            GUI.enabled = selected >= 0;
            if (GUILayout.Button("Save"))
                SaveQuasar(quasars[selected]);
            if (GUILayout.Button("Reset Config"))
                ResetQuasar(quasars[selected]);
            if (GUILayout.Button(confirmRemove ? "Click again to remove" : "Remove"))
                RemoveQuasar(quasars[selected]);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Label(status);
        }

        /// <summary>
        /// The same layout as the quasar tab. The list comes from Definitions, which can hold more
        /// than one nebula for the same body.
        /// </summary>
        private void DrawNebulaTab()
        {
            NebulaManager manager = NebulaManager.Instance;
            if (manager == null)
            {
                GUILayout.Label("Nebulae are not loaded.");
                return;
            }
            if (!manager.ShaderReady)
                GUILayout.Label("Nebula shader is missing from stellareffects.bundle. Nebulae will not render. See KSP.log.");

            List<NebulaDefinition> nebulae = manager.Definitions;
            // Re-clamped on every event. After removing the last of 4 nebulae while it was
            // selected (index 3), the next event selects index 2.
            selected = nebulae.Count == 0 ? -1 : Mathf.Clamp(selected, 0, nebulae.Count - 1);

            GUILayout.BeginHorizontal();
            DrawNebulaList(nebulae);
            DrawNebulaEditor(nebulae);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUI.enabled = selected >= 0;
            if (GUILayout.Button("Save"))
                SaveNebula(nebulae[selected]);
            if (GUILayout.Button("Reset Config"))
                ResetNebula(nebulae[selected]);
            if (GUILayout.Button(confirmRemove ? "Click again to remove" : "Remove"))
                RemoveNebula(nebulae[selected]);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Label(status);
        }

        /// <summary>
        /// The same layout as the other tabs, drawn from the comet manager's Comets list.
        /// </summary>
        private void DrawCometTab()
        {
            CometManager manager = CometManager.Instance;
            if (manager == null)
            {
                GUILayout.Label("Comets are not loaded.");
                return;
            }
            if (!manager.ShaderReady)
                GUILayout.Label("Comet shader is missing from stellareffects.bundle. Comets will not render. See KSP.log.");

            List<CometDefinition> comets = manager.Comets;
            // Clamps the comet selection. An empty list gives -1, which both disables the buttons
            // and makes DrawCometEditor show its placeholder.
            selected = comets.Count == 0 ? -1 : Mathf.Clamp(selected, 0, comets.Count - 1);

            GUILayout.BeginHorizontal();
            DrawCometList(comets);
            DrawCometEditor(comets);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUI.enabled = selected >= 0;
            if (GUILayout.Button("Save"))
                SaveComet(comets[selected]);
            if (GUILayout.Button("Reset Config"))
                ResetComet(comets[selected]);
            if (GUILayout.Button(confirmRemove ? "Click again to remove" : "Remove"))
                RemoveComet(comets[selected]);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Label(status);
        }

        /// <summary>
        /// Each entry is a toggle drawn as a button. As with the tabs, the selected entry's toggle
        /// returns true on every event, so "selected != i" limits Select to the click on a
        /// different entry. Select clears the buffers and would otherwise erase typed text on every
        /// event.
        /// </summary>
        private void DrawBlackHoleList(List<BlackHoleDefinition> holes)
        {
            GUILayout.BeginVertical(GUILayout.Width(ListWidth));
            // The list area is fixed at 320 pixels high and scrolls. The New body field and the
            // Add button stay below it.
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(320f));
            for (int i = 0; i < holes.Count; i++)
            {
                if (GUILayout.Toggle(selected == i, holes[i].Body, GUI.skin.button) && selected != i)
                    Select(i);
            }
            GUILayout.EndScrollView();

            // The Add button submits the shared newBody text. AddBlackHole trims it and checks it
            // against the loaded bodies.
            GUILayout.Label("New body");
            newBody = GUILayout.TextField(newBody);
            if (GUILayout.Button("Add"))
                AddBlackHole();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Same as DrawBlackHoleList, for quasars. Only a click on a different entry calls Select.
        /// </summary>
        private void DrawQuasarList(List<QuasarDefinition> quasars)
        {
            GUILayout.BeginVertical(GUILayout.Width(ListWidth));
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(320f));
            for (int i = 0; i < quasars.Count; i++)
            {
                if (GUILayout.Toggle(selected == i, quasars[i].Body, GUI.skin.button) && selected != i)
                    Select(i);
            }
            GUILayout.EndScrollView();

            GUILayout.Label("New body");
            newBody = GUILayout.TextField(newBody);
            if (GUILayout.Button("Add"))
                AddQuasar();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Same as the other lists, but the label tells apart several nebulae on the same body.
        /// </summary>
        private void DrawNebulaList(List<NebulaDefinition> nebulae)
        {
            GUILayout.BeginVertical(GUILayout.Width(ListWidth));
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(320f));
            for (int i = 0; i < nebulae.Count; i++)
            {
                // An entry with Index 0 shows the bare body name. Later entries add Index + 1, so
                // a nebula with Index 1 on a body named A is labelled "A #2". The label is for
                // display only; selection goes by list position.
                string label = nebulae[i].Index == 0 ? nebulae[i].Body : nebulae[i].Body + " #" + (nebulae[i].Index + 1);
                if (GUILayout.Toggle(selected == i, label, GUI.skin.button) && selected != i)
                    Select(i);
            }
            GUILayout.EndScrollView();

            GUILayout.Label("New body");
            newBody = GUILayout.TextField(newBody);
            if (GUILayout.Button("Add"))
                AddNebula();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Same as the other lists, for comets, with the Add button calling AddComet.
        /// </summary>
        private void DrawCometList(List<CometDefinition> comets)
        {
            GUILayout.BeginVertical(GUILayout.Width(ListWidth));
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(320f));
            for (int i = 0; i < comets.Count; i++)
            {
                if (GUILayout.Toggle(selected == i, comets[i].Body, GUI.skin.button) && selected != i)
                    Select(i);
            }
            GUILayout.EndScrollView();

            GUILayout.Label("New body");
            newBody = GUILayout.TextField(newBody);
            if (GUILayout.Button("Add"))
                AddComet();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Reads each field of the selected definition through its row and writes the result
        /// straight back on every event. Edits therefore change the in-memory definition at once,
        /// and nothing reaches disk until Save. The early branch still closes the scroll view it
        /// opened, because Begin and End calls must pair up or GUILayout raises layout errors.
        /// </summary>
        private void DrawBlackHoleEditor(List<BlackHoleDefinition> holes)
        {
            fieldScroll = GUILayout.BeginScrollView(fieldScroll, GUILayout.Height(400f));
            if (selected < 0)
            {
                GUILayout.Label("No black holes defined. Add a body on the left.");
                GUILayout.EndScrollView();
                return;
            }

            BlackHoleDefinition hole = holes[selected];
            hole.Draw = GUILayout.Toggle(hole.Draw, "draw");
            // No slider is drawn. Typed text is held at 0 and above, with no upper limit, because
            // unboundedText overrides the 1e9 hard maximum.
            hole.HorizonRadius = Row("horizonRadius", hole.HorizonRadius, 0f, 1e9f, 0f, 1e9f, false, true);
            hole.Temperature = Row("temperature", hole.Temperature, 1000f, 40000f);
            hole.Brightness = Row("brightness", hole.Brightness, 0f, 20f);
            hole.ColorSaturation = Row("colorSaturation", hole.ColorSaturation, 0f, 10f);
            // The slider spans 1.5 to 30, but typed text is limited only by the 1.5 minimum. A
            // typed 50 stays 50, and the slider sits at its right end until it is dragged. The
            // other rows ending in "true, true" behave the same way.
            hole.DiskInner = Row("diskInner", hole.DiskInner, 1.5f, 30f, 1.5f, float.MaxValue, true, true);
            hole.DiskOuter = Row("diskOuter", hole.DiskOuter, 2.5f, 80f, 2.5f, float.MaxValue, true, true);
            hole.DiskThickness = Row("diskThickness", hole.DiskThickness, 0.005f, 0.5f);
            hole.Glow = Row("glow", hole.Glow, 0f, 5f);
            hole.PhotonRing = Row("photonRing", hole.PhotonRing, 0f, 5f);
            hole.RotationSpeed = Row("rotationSpeed", hole.RotationSpeed, -20f, 20f);
            hole.Turbulence = Row("turbulence", hole.Turbulence, 0f, 1f);
            // Twirl's slider covers 0 to 5 while typed text may reach 10. A typed 12 is stored as
            // 10.
            hole.Twirl = Row("twirl", hole.Twirl, 0f, 5f, 0f, 10f);
            hole.GlowShift = GUILayout.Toggle(hole.GlowShift, "glowShift");
            hole.Jets = GUILayout.Toggle(hole.Jets, "jets");
            hole.JetBrightness = Row("jetBrightness", hole.JetBrightness, 0f, 50f);
            hole.JetLength = Row("jetLength", hole.JetLength, 5f, 5000f, 5f, float.MaxValue, true, true);
            hole.JetWidth = Row("jetWidth", hole.JetWidth, 0.2f, 100f, 0.2f, float.MaxValue, true, true);
            hole.JetSpread = Row("jetSpread", hole.JetSpread, 0f, 1.5f);
            hole.JetTwist = Row("jetTwist", hole.JetTwist, 0f, 0.02f);
            hole.JetTemperature = Row("jetTemperature", hole.JetTemperature, 3000f, 40000f);
            hole.JetSpeed = Row("jetSpeed", hole.JetSpeed, 0f, 0.999f);
            // Integer fields pass through the float row and are rounded back. A typed 100.6 is
            // stored as 101.
            hole.Steps = Mathf.RoundToInt(Row("steps", hole.Steps, 32f, 600f));
            // Rounded to a whole number between 0 and 3. Typed text for this row cannot go outside
            // that range because the soft range is also the hard range.
            hole.Debug = Mathf.RoundToInt(Row("debug", hole.Debug, 0f, 3f));

            // Normal is copied out, changed one component at a time and assigned back whole.
            // Vector3 is a struct, so changing the components of the copy the property returns
            // would not reach the definition.
            Vector3 normal = hole.Normal;
            normal.x = Row("normal x", normal.x, -20f, 20f);
            normal.y = Row("normal y", normal.y, -20f, 20f);
            normal.z = Row("normal z", normal.z, -20f, 20f);
            hole.Normal = normal;

            hole.HideBody = GUILayout.Toggle(hole.HideBody, "hideBody");
            // The toggle shows "reverse" when Spin is negative and writes back exactly -1 or 1 on
            // every event. A stored spin of -0.5 therefore becomes -1 once this editor is drawn.
            hole.Spin = GUILayout.Toggle(hole.Spin < 0f, "reverse spin") ? -1f : 1f;

            // Runs after every row and toggle has written its value, on every event this editor is
            // drawn, so it sees the combined result of slider moves and typed text.
            hole.Clamp();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Most quasar rows give separate soft and hard ranges. The slider covers the common span,
        /// and typed text may go as far as the wider hard range. For example, coreBrightness slides
        /// from 0 to 30 and accepts typed values up to 1000, so a typed 2000 is stored as 1000.
        /// </summary>
        private void DrawQuasarEditor(List<QuasarDefinition> quasars)
        {
            fieldScroll = GUILayout.BeginScrollView(fieldScroll, GUILayout.Height(400f));
            if (selected < 0)
            {
                GUILayout.Label("No quasars defined. Add a body on the left.");
                GUILayout.EndScrollView();
                return;
            }

            QuasarDefinition quasar = quasars[selected];
            quasar.Draw = GUILayout.Toggle(quasar.Draw, "draw");
            // The radius row has no slider, and typed text is bounded only below, at 0, because
            // unboundedText is set.
            quasar.Radius = Row("radius", quasar.Radius, 0f, 1e9f, 0f, 1e9f, false, true);
            quasar.CoreBrightness = Row("coreBrightness", quasar.CoreBrightness, 0f, 30f, 0f, 1000f);
            quasar.CoreSize = Row("coreSize", quasar.CoreSize, 0.5f, 100f, 0.1f, float.MaxValue, true, true);
            quasar.CoreTemperature = Row("coreTemperature", quasar.CoreTemperature, 1000f, 40000f, 1000f, 100000f);
            quasar.ColorSaturation = Row("colorSaturation", quasar.ColorSaturation, 0f, 6f, 0f, 100f);
            quasar.Glare = Row("glare", quasar.Glare, 0f, 10f, 0f, 1000f);
            quasar.GlareSize = Row("glareSize", quasar.GlareSize, 2f, 500f, 2f, float.MaxValue, true, true);
            quasar.TorusDensity = Row("torusDensity", quasar.TorusDensity, 0f, 5f, 0f, 100f);
            quasar.TorusInner = Row("torusInner", quasar.TorusInner, 2f, 300f, 2f, float.MaxValue, true, true);
            quasar.TorusOuter = Row("torusOuter", quasar.TorusOuter, 4f, 600f, 4f, float.MaxValue, true, true);
            quasar.TorusThickness = Row("torusThickness", quasar.TorusThickness, 0.02f, 1.5f, 0.005f, 5f);
            quasar.TorusTemperature = Row("torusTemperature", quasar.TorusTemperature, 800f, 6000f, 800f, 50000f);
            quasar.TorusGlow = Row("torusGlow", quasar.TorusGlow, 0f, 10f, 0f, 1000f);
            quasar.TorusClumpiness = Row("torusClumpiness", quasar.TorusClumpiness, 0f, 1f);
            quasar.TorusTurbulence = Row("torusTurbulence", quasar.TorusTurbulence, 0f, 10f, 0f, 50f);
            quasar.RotationSpeed = Row("rotationSpeed", quasar.RotationSpeed, -20f, 20f, -1000f, 1000f);
            quasar.Jets = GUILayout.Toggle(quasar.Jets, "jets");
            quasar.JetBrightness = Row("jetBrightness", quasar.JetBrightness, 0f, 50f, 0f, 5000f);
            quasar.JetLength = Row("jetLength", quasar.JetLength, 5f, 5000f, 5f, float.MaxValue, true, true);
            quasar.JetWidth = Row("jetWidth", quasar.JetWidth, 0.2f, 50f, 0.2f, float.MaxValue, true, true);
            quasar.JetSpread = Row("jetSpread", quasar.JetSpread, 0f, 1.5f, 0f, 10f);
            // The slider spans ±0.02. Format shows at most four decimals, so a value of 0.00004
            // reads "0" in the box. The stored value stays as it is until the user types a new
            // one.
            quasar.JetTwist = Row("jetTwist", quasar.JetTwist, -0.02f, 0.02f, -1f, 1f);
            quasar.JetTemperature = Row("jetTemperature", quasar.JetTemperature, 3000f, 40000f, 3000f, 100000f);
            quasar.JetSpeed = Row("jetSpeed", quasar.JetSpeed, 0f, 0.999f, 0f, 0.9999f);
            quasar.JetPlumeStart = Row("jetPlumeStart", quasar.JetPlumeStart, 0.1f, 1f, 0.05f, 5f);
            quasar.JetPlumeWidth = Row("jetPlumeWidth", quasar.JetPlumeWidth, 0f, 0.3f, 0f, 2f);
            quasar.JetPlumeBoost = Row("jetPlumeBoost", quasar.JetPlumeBoost, 0f, 10f, 0f, 100f);
            // Rounded to a whole step count. The slider reaches 600, and typed text may go up to
            // 2000.
            quasar.Steps = Mathf.RoundToInt(Row("steps", quasar.Steps, 32f, 600f, 32f, 2000f));

            Vector3 normal = quasar.Normal;
            normal.x = Row("normal x", normal.x, -20f, 20f, -1000f, 1000f);
            normal.y = Row("normal y", normal.y, -20f, 20f, -1000f, 1000f);
            normal.z = Row("normal z", normal.z, -20f, 20f, -1000f, 1000f);
            quasar.Normal = normal;

            quasar.HideBody = GUILayout.Toggle(quasar.HideBody, "hideBody");
            // Like the black hole editor, this toggle stores exactly -1 or 1 as Spin on every
            // event.
            quasar.Spin = GUILayout.Toggle(quasar.Spin < 0f, "reverse spin") ? -1f : 1f;

            quasar.Clamp();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Edits the selected nebula's own fields, then its shape controls, then one block of rows
        /// for each active gas. The gas rows use a per-gas rowPrefix, so their buffer keys do not
        /// collide with the nebula's own rows.
        /// </summary>
        private void DrawNebulaEditor(List<NebulaDefinition> nebulae)
        {
            fieldScroll = GUILayout.BeginScrollView(fieldScroll, GUILayout.Height(400f));
            if (selected < 0)
            {
                GUILayout.Label("No nebulae defined. Add a body on the left.");
                GUILayout.EndScrollView();
                return;
            }

            NebulaDefinition nebula = nebulae[selected];
            nebula.Draw = GUILayout.Toggle(nebula.Draw, "draw");
            // The radius row has no slider and only a lower limit of 0 on typed text.
            nebula.Radius = Row("radius", nebula.Radius, 0f, 1e9f, 0f, 1e9f, false, true);
            // Size has no slider either, and typed text is limited only below, at 1.
            nebula.Size = Row("size", nebula.Size, 1f, 100000f, 1f, float.MaxValue, false, true);
            nebula.Brightness = Row("brightness", nebula.Brightness, 0f, 10f, 0f, 1000f);
            nebula.ColorSaturation = Row("colorSaturation", nebula.ColorSaturation, 0f, 4f, 0f, 50f);
            nebula.StarTemperature = Row("starTemperature", nebula.StarTemperature, 2000f, 40000f, 1000f, 100000f);
            nebula.StarBrightness = Row("starBrightness", nebula.StarBrightness, 0f, 20f, 0f, 1000f);
            nebula.StarFalloff = Row("starFalloff", nebula.StarFalloff, 0.02f, 2f, 0.01f, 20f);
            nebula.RotationSpeed = Row("rotationSpeed", nebula.RotationSpeed, -20f, 20f, -1000f, 1000f);
            nebula.Steps = Mathf.RoundToInt(Row("steps", nebula.Steps, 32f, 600f, 32f, 2000f));

            Vector3 normal = nebula.Normal;
            normal.x = Row("normal x", normal.x, -20f, 20f, -1000f, 1000f);
            normal.y = Row("normal y", normal.y, -20f, 20f, -1000f, 1000f);
            normal.z = Row("normal z", normal.z, -20f, 20f, -1000f, 1000f);
            nebula.Normal = normal;

            nebula.HideBody = GUILayout.Toggle(nebula.HideBody, "hideBody");
            nebula.Spin = GUILayout.Toggle(nebula.Spin < 0f, "reverse spin") ? -1f : 1f;

            GUILayout.Label("shape");
            // The toolbar returns the index of the clicked name, so Shape stays between 0 and 4
            // through this control. The order of the names fixes what each stored index means.
            nebula.Shape = GUILayout.Toolbar(nebula.Shape, new[] { "Sphere", "Ring", "Bipolar", "Spiral", "Lumpy" });
            // Both the slider and typed text are held to 0.05 through 0.95, because this row has
            // no separate hard range.
            nebula.ShapeRatio = Row("shapeRatio", nebula.ShapeRatio, 0.05f, 0.95f);
            nebula.ShapeArms = Row("shapeArms", nebula.ShapeArms, 1f, 8f, 1f, 12f);
            nebula.Irregularity = Row("irregularity", nebula.Irregularity, 0f, 1.5f, 0f, 3f);
            nebula.Variation = Row("variation", nebula.Variation, 0f, 1f);
            nebula.Seed = Row("seed", nebula.Seed, 0f, 100f, -1000f, 1000f);
            nebula.Warp = Row("warp", nebula.Warp, 0f, 2f, 0f, 5f);
            nebula.Extent = Row("extent", nebula.Extent, 0.05f, 1f, 0.02f, 1.5f);
            nebula.Flatten = Row("flatten", nebula.Flatten, 0.05f, 1f, 0.02f, 1f);
            nebula.Hollow = Row("hollow", nebula.Hollow, 0f, 0.9f, 0f, 0.9f);
            nebula.EdgeBlur = Row("edgeBlur", nebula.EdgeBlur, 0f, 1f);
            nebula.Cutoff = Row("cutoff", nebula.Cutoff, 0f, 2f, 0f, 10f);

            // The gas count is rounded and held to 1 through 5 by both the slider and typed text,
            // and it sets how many gas blocks are drawn. The loop reads Gases[0] through
            // Gases[GasCount - 1], so Gases must hold at least that many entries.
            nebula.GasCount = Mathf.RoundToInt(Row("gasTypes", nebula.GasCount, 1f, 5f, 1f, 5f));
            for (int g = 0; g < nebula.GasCount; g++)
            {
                NebulaGas gas = nebula.Gases[g];
                // Gives keys such as "gas_2.seed", which stay distinct from the nebula's own
                // "seed" row and from the other gases. The prefix is set back to "" at the end of
                // each pass so rows drawn after the loop do not inherit it.
                rowPrefix = "gas_" + (g + 1) + ".";
                GUILayout.Label("gas_" + (g + 1));
                gas.ColorR = Row("colorR", gas.ColorR, 0f, 1f, 0f, 4f);
                gas.ColorG = Row("colorG", gas.ColorG, 0f, 1f, 0f, 4f);
                gas.ColorB = Row("colorB", gas.ColorB, 0f, 1f, 0f, 4f);
                gas.Density = Row("density", gas.Density, 0f, 3f, 0f, 20f);
                gas.Emission = Row("emission", gas.Emission, 0f, 10f, 0f, 100f);
                gas.Absorption = Row("absorption", gas.Absorption, 0f, 5f, 0f, 50f);
                gas.Scale = Row("scale", gas.Scale, 0.5f, 30f, 0.1f, float.MaxValue, true, true);
                gas.Coverage = Row("coverage", gas.Coverage, 0f, 0.95f);
                gas.Contrast = Row("contrast", gas.Contrast, 0f, 1f);
                gas.Phase = Row("phase", gas.Phase, -0.5f, 0.9f, -0.95f, 0.95f);
                gas.Shadow = Row("shadow", gas.Shadow, 0f, 3f, 0f, 20f);
                gas.Seed = Row("seed", gas.Seed, 0f, 100f, -1000f, 1000f);
                rowPrefix = "";
            }

            nebula.Clamp();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Edits the comet's core fields, then its two tails through DrawCometTail. As in the other
        /// editors, the placeholder branch closes the scroll view before returning.
        /// </summary>
        private void DrawCometEditor(List<CometDefinition> comets)
        {
            fieldScroll = GUILayout.BeginScrollView(fieldScroll, GUILayout.Height(400f));
            if (selected < 0)
            {
                GUILayout.Label("No comets defined. Add a body on the left.");
                GUILayout.EndScrollView();
                return;
            }

            CometDefinition comet = comets[selected];
            comet.Draw = GUILayout.Toggle(comet.Draw, "draw");
            // No slider is drawn. Typed text is held to 0 through 1e9, because this overload keeps
            // the hard maximum, unlike the unbounded black hole radius row.
            comet.Radius = Row("radius", comet.Radius, 0f, 1e9f, false);
            comet.Brightness = Row("brightness", comet.Brightness, 0f, 20f, 0f, 100000f);
            comet.ComaSize = Row("comaSize", comet.ComaSize, 0.2f, 200f, 0.05f, 1000000f);
            comet.ComaTemperature = Row("comaTemperature", comet.ComaTemperature, 2000f, 100000f, 1000f, 1000000f);
            comet.ColorSaturation = Row("colorSaturation", comet.ColorSaturation, 0f, 10f, 0f, 500f);
            comet.Glow = Row("glow", comet.Glow, 0f, 50f, 0f, 100000f);
            comet.FlowSpeed = Row("flowSpeed", comet.FlowSpeed, 0f, 2000f, 0f, 100000f);
            // The step count is rounded to an integer. The slider goes up to 4000, and typed text
            // may go up to 8192.
            comet.Steps = Mathf.RoundToInt(Row("steps", comet.Steps, 32f, 4000f, 32f, 8192f));

            Vector3 normal = comet.Normal;
            // Comet normals have much wider ranges than the other effects: ±1000 on the slider and
            // ±100000 for typed text.
            normal.x = Row("normal x", normal.x, -1000f, 1000f, -100000f, 100000f);
            normal.y = Row("normal y", normal.y, -1000f, 1000f, -100000f, 100000f);
            normal.z = Row("normal z", normal.z, -1000f, 1000f, -100000f, 100000f);
            comet.Normal = normal;

            comet.HideBody = GUILayout.Toggle(comet.HideBody, "hideBody");
            comet.AutoDirection = GUILayout.Toggle(comet.AutoDirection, "autoDirection");

            // Both tails go through one method. The dust tail also gets a curve row.
            DrawCometTail("ion", comet.Ion, dust: false);
            DrawCometTail("dust", comet.Dust, dust: true);

            comet.Clamp();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Sets each property on the tail it is given. The rowPrefix of name plus "." yields keys
        /// such as "ion.brightness" and "dust.brightness", so the two tails keep separate focus
        /// names and buffers. The prefix is cleared at the end.
        /// </summary>
        private void DrawCometTail(string name, CometTail tail, bool dust)
        {
            rowPrefix = name + ".";
            GUILayout.Label(name);
            tail.Brightness = Row("brightness", tail.Brightness, 0f, 20f, 0f, 500000f);
            tail.Length = Row("length", tail.Length, 1f, 20000f, 1f, 100000000f);
            tail.Width = Row("width", tail.Width, 0.05f, 500f, 0.01f, 1000000f);
            tail.Spread = Row("spread", tail.Spread, 0f, 5f, 0f, 1000f);
            // Only the dust tail has a curve row. The ion tail's Curve is not touched here.
            if (dust)
                tail.Curve = Row("curve", tail.Curve, 0f, 5f, 0f, 1000f);
            tail.Temperature = Row("temperature", tail.Temperature, 2000f, 100000f, 1000f, 1000000f);
            tail.ColorSaturation = Row("colorSaturation", tail.ColorSaturation, 0f, 10f, 0f, 500f);
            tail.Density = Row("density", tail.Density, 0f, 20f, 0f, 10000f);
            tail.Striation = Row("striation", tail.Striation, 0f, 2f, 0f, 500f);
            tail.Turbulence = Row("turbulence", tail.Turbulence, 0f, 10f, 0f, 5000f);
            tail.Decay = Row("decay", tail.Decay, 0.01f, 5f, 0.001f, 1000f);
            tail.Seed = Row("seed", tail.Seed, 0f, 1000f, -100000f, 100000f);
            rowPrefix = "";
        }

        /// <summary>
        /// Uses the soft range as the hard range too. For a 0 to 1 row, both the slider and typed
        /// text are held to 0 through 1.
        /// </summary>
        private float Row(string label, float value, float min, float max, bool slider = true)
        {
            return Row(label, value, min, max, min, max, slider);
        }

        /// <summary>
        /// Keeps typed text bounded by hardMax by passing false for unboundedText.
        /// </summary>
        private float Row(string label, float value, float min, float max, float hardMin, float hardMax, bool slider = true)
        {
            return Row(label, value, min, max, hardMin, hardMax, slider, false);
        }

        /// <param name="unboundedText"> A typed value is only held to hardMin, so a size can be
        /// typed past the slider's reach.</param>
        private float Row(string label, float value, float min, float max, float hardMin, float hardMax,
            bool slider, bool unboundedText)
        {
            // This key is both the text box's control name, used for focus checks, and its buffer
            // key. A label used twice in one editor needs a different rowPrefix, or the two rows
            // would share focus and text.
            string key = rowPrefix + label;

            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(LabelWidth));
            if (slider)
            {
                // A value outside the slider's range is shown at the nearest end. The slider
                // result is compared with that clamped value, not with value, so an out-of-range
                // value is replaced only when the slider is actually dragged. Approximately keeps
                // tiny float noise from counting as a move.
                float clamped = Mathf.Clamp(value, min, max);
                float moved = GUILayout.HorizontalSlider(clamped, min, max, GUILayout.Width(SliderWidth));
                if (!Mathf.Approximately(moved, clamped))
                {
                    value = moved;
                    // Stores the slider's new value as text, so that if this row's text box has
                    // focus it shows the slider's value instead of stale typed text.
                    buffers[key] = Format(value);
                }
            }

            string shown;
            // Buffered text is shown only while this row's own text box has focus and an entry
            // exists. Otherwise the box shows the live formatted value, so unfocused boxes follow
            // changes made by the slider, by Clamp or by Reset.
            if (GUI.GetNameOfFocusedControl() != key || !buffers.TryGetValue(key, out shown))
                shown = Format(value);

            // Names the TextField drawn next. GetNameOfFocusedControl compares against this name
            // on later events.
            GUI.SetNextControlName(key);
            string typed = GUILayout.TextField(shown, GUILayout.Width(BoxWidth));
            // Only a change made in the box records text and parses it. Typing "0.50" parses to
            // 0.5, but the buffer keeps "0.50", so the next event still shows "0.50" rather than
            // "0.5". Typing "-" alone fails to parse, which leaves value unchanged while the
            // buffer keeps "-" so the user can go on typing.
            if (typed != shown)
            {
                buffers[key] = typed;
                float parsed;
                // Invariant culture means '.' is the decimal point on every system locale.
                // NumberStyles.Float accepts a sign and an exponent, such as "2e6", but not a
                // thousands separator, so "1,5" fails and leaves value as it was. A parsed value
                // is clamped: with hardMax 1000, a typed 5000 becomes 1000 unless unboundedText
                // removes the upper bound.
                if (float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    value = Mathf.Clamp(parsed, hardMin, unboundedText ? float.MaxValue : hardMax);
            }
            GUILayout.EndHorizontal();
            // Returns the input value when nothing changed. Every caller assigns the result back
            // to its field.
            return value;
        }

        /// <summary>
        /// Switches the edited entry. Clearing the buffers stops a focused box from showing text
        /// typed for the previous entry, and the armed remove and the status message are dropped
        /// with it.
        /// </summary>
        private void Select(int index)
        {
            selected = index;
            confirmRemove = false;
            buffers.Clear();
            status = "";
        }

        /// <summary>
        /// Returns without a message when the manager is missing or the trimmed name is empty. A
        /// duplicate body (exact, case-sensitive match) or a name not found in FlightGlobals.Bodies
        /// only sets a status. On success, Count - 1 selects the new comet, provided Add appends it
        /// to the list. The comet exists only in memory until it is saved.
        /// </summary>
        private void AddComet()
        {
            CometManager manager = CometManager.Instance;
            // Trimming lets " A " match a body named "A". It also makes a field holding only
            // spaces count as empty.
            string name = newBody.Trim();
            if (manager == null || name.Length == 0)
                return;
            if (manager.Comets.Exists(c => c.Body == name))
            {
                status = name + " already has a comet.";
                return;
            }
            // A null body list is reported the same way as a name that does not match any body.
            if (FlightGlobals.Bodies == null || !FlightGlobals.Bodies.Exists(b => b.bodyName == name))
            {
                status = "No body named " + name + ".";
                return;
            }

            manager.Add(name);
            Select(manager.Comets.Count - 1);
            newBody = "";
            status = "Added " + name + ". Save to keep it.";
        }

        /// <summary>
        /// Works like AddComet, but builds the definition itself with CreateNew and appends it with
        /// List.Add. The new hole is therefore the last element, and Count - 1 selects it.
        /// </summary>
        private void AddBlackHole()
        {
            BlackHoleManager manager = BlackHoleManager.Instance;
            string name = newBody.Trim();
            if (manager == null || name.Length == 0)
                return;
            if (manager.Holes.Exists(h => h.Body == name))
            {
                status = name + " already has a black hole.";
                return;
            }
            if (FlightGlobals.Bodies == null || !FlightGlobals.Bodies.Exists(b => b.bodyName == name))
            {
                status = "No body named " + name + ".";
                return;
            }

            // The new definition goes straight into the manager's Holes list, so it appears in the
            // list and the editor on the next event.
            manager.Holes.Add(BlackHoleDefinition.CreateNew(name));
            Select(manager.Holes.Count - 1);
            newBody = "";
            status = "Added " + name + ". Save to keep it.";
        }

        /// <summary>
        /// Works like AddComet: it rejects a blank name, a body that already has a quasar and an
        /// unknown body, then selects the last entry after Add.
        /// </summary>
        private void AddQuasar()
        {
            QuasarManager manager = QuasarManager.Instance;
            string name = newBody.Trim();
            if (manager == null || name.Length == 0)
                return;
            if (manager.Quasars.Exists(q => q.Body == name))
            {
                status = name + " already has a quasar.";
                return;
            }
            if (FlightGlobals.Bodies == null || !FlightGlobals.Bodies.Exists(b => b.bodyName == name))
            {
                status = "No body named " + name + ".";
                return;
            }

            manager.Add(name);
            Select(manager.Quasars.Count - 1);
            newBody = "";
            status = "Added " + name + ". Save to keep it.";
        }

        /// <summary>
        /// Checks only that the body exists, then adds a nebula and selects the last entry of
        /// Definitions.
        /// </summary>
        private void AddNebula()
        {
            NebulaManager manager = NebulaManager.Instance;
            string name = newBody.Trim();
            if (manager == null || name.Length == 0)
                return;
            // more than one nebula per body is allowed, so no existence check
            if (FlightGlobals.Bodies == null || !FlightGlobals.Bodies.Exists(b => b.bodyName == name))
            {
                status = "No body named " + name + ".";
                return;
            }

            manager.Add(name);
            Select(manager.Definitions.Count - 1);
            newBody = "";
            status = "Added " + name + ". Save to keep it.";
        }

        /// <summary>
        /// The first click only arms the removal and explains it in the status. The second click
        /// deletes the config entry before removing the comet from the manager. If Delete throws,
        /// Remove is not reached, the comet stays in the list, and the message is shown. After a
        /// removal, the next event re-clamps selected to the shorter list.
        /// </summary>
        private void RemoveComet(CometDefinition comet)
        {
            if (!confirmRemove)
            {
                confirmRemove = true;
                status = "Click again to remove " + comet.Body + " and delete its config entry.";
                return;
            }

            confirmRemove = false;
            try
            {
                CometConfigWriter.Delete(comet);
                CometManager.Instance.Remove(comet);
                // The selection now points at a different comet, so text buffered for the removed
                // one is dropped.
                buffers.Clear();
                status = "Removed " + comet.Body + ".";
            }
            catch (Exception ex)
            {
                // The status line gets only the exception message. The full exception, with its
                // stack trace, goes to the log.
                status = "Remove failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not remove comet " + comet.Body + ": " + ex);
            }
        }

        /// <summary>
        /// The same two-click flow as RemoveComet: the config entry is deleted first, then the hole
        /// is taken from the manager.
        /// </summary>
        private void RemoveBlackHole(BlackHoleDefinition hole)
        {
            if (!confirmRemove)
            {
                confirmRemove = true;
                status = "Click again to remove " + hole.Body + " and delete its config entry.";
                return;
            }

            confirmRemove = false;
            try
            {
                BlackHoleConfigWriter.Delete(hole);
                BlackHoleManager.Instance.Remove(hole);
                buffers.Clear();
                status = "Removed " + hole.Body + ".";
            }
            catch (Exception ex)
            {
                status = "Remove failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not remove " + hole.Body + ": " + ex);
            }
        }

        /// <summary>
        /// The same two-click flow as RemoveComet, using the quasar writer and manager.
        /// </summary>
        private void RemoveQuasar(QuasarDefinition quasar)
        {
            if (!confirmRemove)
            {
                confirmRemove = true;
                status = "Click again to remove " + quasar.Body + " and delete its config entry.";
                return;
            }

            confirmRemove = false;
            try
            {
                QuasarConfigWriter.Delete(quasar);
                QuasarManager.Instance.Remove(quasar);
                buffers.Clear();
                status = "Removed " + quasar.Body + ".";
            }
            catch (Exception ex)
            {
                status = "Remove failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not remove quasar " + quasar.Body + ": " + ex);
            }
        }

        /// <summary>
        /// The same two-click flow, removing this specific nebula object even when its body has
        /// several.
        /// </summary>
        private void RemoveNebula(NebulaDefinition nebula)
        {
            if (!confirmRemove)
            {
                confirmRemove = true;
                status = "Click again to remove " + nebula.Body + " and delete its config entry.";
                return;
            }

            confirmRemove = false;
            try
            {
                NebulaConfigWriter.Delete(nebula);
                NebulaManager.Instance.Remove(nebula);
                buffers.Clear();
                status = "Removed " + nebula.Body + ".";
            }
            catch (Exception ex)
            {
                status = "Remove failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not remove nebula " + nebula.Body + ": " + ex);
            }
        }

        /// <summary>
        /// Disarms any pending remove and writes the comet through its config writer. The path the
        /// writer returns is shown with every occurrence of the game root removed. For example,
        /// root "R/" and path "R/GameData/x.cfg" display as "GameData/x.cfg".
        /// </summary>
        private void SaveComet(CometDefinition comet)
        {
            confirmRemove = false;
            try
            {
                string path = CometConfigWriter.Save(comet);
                status = "Saved " + path.Replace(KSPUtil.ApplicationRootPath, "");
            }
            catch (Exception ex)
            {
                status = "Save failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not save comet " + comet.Body + ": " + ex);
            }
        }

        /// <summary>
        /// Same as SaveComet, for a black hole. Failures are shown in the status line and logged
        /// with the body name.
        /// </summary>
        private void SaveBlackHole(BlackHoleDefinition hole)
        {
            confirmRemove = false;
            try
            {
                string path = BlackHoleConfigWriter.Save(hole);
                status = "Saved " + path.Replace(KSPUtil.ApplicationRootPath, "");
            }
            catch (Exception ex)
            {
                status = "Save failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not save " + hole.Body + ": " + ex);
            }
        }

        /// <summary>
        /// Same as SaveComet, using QuasarConfigWriter.
        /// </summary>
        private void SaveQuasar(QuasarDefinition quasar)
        {
            confirmRemove = false;
            try
            {
                string path = QuasarConfigWriter.Save(quasar);
                status = "Saved " + path.Replace(KSPUtil.ApplicationRootPath, "");
            }
            catch (Exception ex)
            {
                status = "Save failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not save quasar " + quasar.Body + ": " + ex);
            }
        }

        /// <summary>
        /// Same as SaveComet, using NebulaConfigWriter.
        /// </summary>
        private void SaveNebula(NebulaDefinition nebula)
        {
            confirmRemove = false;
            try
            {
                string path = NebulaConfigWriter.Save(nebula);
                status = "Saved " + path.Replace(KSPUtil.ApplicationRootPath, "");
            }
            catch (Exception ex)
            {
                status = "Save failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not save nebula " + nebula.Body + ": " + ex);
            }
        }

        /// <summary>
        /// Reverts the comet, which the status describes as going back to its saved config. The
        /// buffers are cleared so a focused box shows the reverted value instead of text typed
        /// before the reset.
        /// </summary>
        private void ResetComet(CometDefinition comet)
        {
            confirmRemove = false;
            comet.Revert();
            buffers.Clear();
            status = "Reset " + comet.Body + " to its saved config.";
        }

        /// <summary>
        /// Same as ResetComet, for a black hole.
        /// </summary>
        private void ResetBlackHole(BlackHoleDefinition hole)
        {
            confirmRemove = false;
            hole.Revert();
            buffers.Clear();
            status = "Reset " + hole.Body + " to its saved config.";
        }

        /// <summary>
        /// Same as ResetComet, for a quasar.
        /// </summary>
        private void ResetQuasar(QuasarDefinition quasar)
        {
            confirmRemove = false;
            quasar.Revert();
            buffers.Clear();
            status = "Reset " + quasar.Body + " to its saved config.";
        }

        /// <summary>
        /// Same as ResetComet, for a nebula.
        /// </summary>
        private void ResetNebula(NebulaDefinition nebula)
        {
            confirmRemove = false;
            nebula.Revert();
            buffers.Clear();
            status = "Reset " + nebula.Body + " to its saved config.";
        }
        /// <summary>
        /// The same tab layout again, drawn from the evaporation manager's Planets list. The list
        /// and editor are drawn side by side, with the action buttons and the status underneath.
        /// </summary>
        private void DrawEvaporationTab()
        {
            EvaporationManager manager = EvaporationManager.Instance;
            if (manager == null)
            {
                GUILayout.Label("Evaporating planets are not loaded.");
                return;
            }
            if (!manager.ShaderReady)
                GUILayout.Label("Evaporation shader is missing from stellareffects.bundle. Evaporating planets will not render. See KSP.log.");

            List<EvaporationDefinition> planets = manager.Planets;
            // The usual clamp. An empty list gives -1, which disables the three buttons below.
            selected = planets.Count == 0 ? -1 : Mathf.Clamp(selected, 0, planets.Count - 1);

            GUILayout.BeginHorizontal();
            DrawEvaporationList(planets);
            DrawEvaporationEditor(planets);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUI.enabled = selected >= 0;
            if (GUILayout.Button("Save")) SaveEvaporation(planets[selected]);
            if (GUILayout.Button("Reset Config")) ResetEvaporation(planets[selected]);
            if (GUILayout.Button(confirmRemove ? "Click again to remove" : "Remove")) RemoveEvaporation(planets[selected]);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(status);
        }

        /// <summary>
        /// Same as the other lists. The toggle-as-button test limits Select to a click on a
        /// different planet.
        /// </summary>
        private void DrawEvaporationList(List<EvaporationDefinition> planets)
        {
            GUILayout.BeginVertical(GUILayout.Width(ListWidth));
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(320f));
            for (int i = 0; i < planets.Count; i++)
                if (GUILayout.Toggle(selected == i, planets[i].Body, GUI.skin.button) && selected != i) Select(i);
            GUILayout.EndScrollView();
            GUILayout.Label("New body");
            newBody = GUILayout.TextField(newBody);
            if (GUILayout.Button("Add")) AddEvaporation();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Edits the planet's own fields first. The tail rows then share the "tail." prefix, so
        /// keys such as "tail.brightness" stay apart from "brightness" above.
        /// </summary>
        private void DrawEvaporationEditor(List<EvaporationDefinition> planets)
        {
            fieldScroll = GUILayout.BeginScrollView(fieldScroll, GUILayout.Height(400f));
            if (selected < 0)
            {
                GUILayout.Label("No evaporating planets defined. Add a body on the left.");
                GUILayout.EndScrollView();
                return;
            }

            EvaporationDefinition planet = planets[selected];
            planet.Draw = GUILayout.Toggle(planet.Draw, "draw");
            // No slider is drawn. Typed text is held to 0 through 1e9.
            planet.Radius = Row("radius", planet.Radius, 0f, 1e9f, false);
            planet.Brightness = Row("brightness", planet.Brightness, 0f, 20f, 0f, 100000f);
            planet.ComaSize = Row("comaSize", planet.ComaSize, 0.2f, 200f, 0.05f, 1000000f);
            // The coma color is kept as a Vector3 and edited as three 0 to 1 channels through
            // ColorRow.
            planet.ComaColor = ColorRow("comaColor", planet.ComaColor);
            planet.Glow = Row("glow", planet.Glow, 0f, 50f, 0f, 100000f);
            planet.FlowSpeed = Row("flowSpeed", planet.FlowSpeed, 0f, 2000f, 0f, 100000f);
            planet.Steps = Mathf.RoundToInt(Row("steps", planet.Steps, 32f, 4000f, 32f, 8192f));
            planet.HideBody = GUILayout.Toggle(planet.HideBody, "hideBody");

            rowPrefix = "tail.";
            GUILayout.Label("tail");
            planet.TailBrightness = Row("brightness", planet.TailBrightness, 0f, 20f, 0f, 500000f);
            planet.TailLength = Row("length", planet.TailLength, 1f, 20000f, 1f, 100000000f);
            planet.TailWidth = Row("width", planet.TailWidth, 0.05f, 500f, 0.01f, 1000000f);
            planet.TailSpread = Row("spread", planet.TailSpread, 0f, 5f, 0f, 1000f);
            planet.TailCurve = Row("curve", planet.TailCurve, 0f, 3f, 0f, 1000f);
            // Yaw and pitch use the same ±180 range for both the slider and typed text.
            planet.TailYaw = Row("yaw", planet.TailYaw, -180f, 180f, -180f, 180f);
            planet.TailPitch = Row("pitch", planet.TailPitch, -180f, 180f, -180f, 180f);
            // With the "tail." prefix active, these color rows get keys such as "tail.color R".
            planet.TailColor = ColorRow("color", planet.TailColor);
            planet.TailDensity = Row("density", planet.TailDensity, 0f, 20f, 0f, 10000f);
            planet.TailStriation = Row("striation", planet.TailStriation, 0f, 2f, 0f, 500f);
            planet.TailTurbulence = Row("turbulence", planet.TailTurbulence, 0f, 10f, 0f, 5000f);
            planet.TailDecay = Row("decay", planet.TailDecay, 0.01f, 5f, 0.001f, 1000f);
            planet.TailSeed = Row("seed", planet.TailSeed, 0f, 1000f, -100000f, 100000f);
            // The prefix is cleared before Clamp, so no rows drawn later inherit it.
            rowPrefix = "";

            planet.Clamp();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Draws a swatch, then three 0 to 1 rows that edit x, y and z as red, green and blue. It
        /// returns the edited copy for the caller to assign. The swatch uses the color as it was
        /// when the call began, so a slider change shows in it on the next repaint.
        /// </summary>
        private Vector3 ColorRow(string label, Vector3 color)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(LabelWidth));
            // SliderWidth plus BoxWidth, so the swatch spans the same columns as the rows under it.
            Rect swatch = GUILayoutUtility.GetRect(SliderWidth + BoxWidth, 18f);
            // GUI.color tints everything drawn after it. The previous tint is restored right after
            // the swatch so later controls are not tinted, and the alpha of 1 keeps the swatch
            // opaque.
            Color previous = GUI.color;
            GUI.color = new Color(color.x, color.y, color.z, 1f);
            GUI.DrawTexture(swatch, Texture2D.whiteTexture);
            GUI.color = previous;
            GUILayout.EndHorizontal();

            // The row labels become "label R", "label G" and "label B". Combined with any
            // rowPrefix, they also form the buffer keys.
            color.x = Row(label + " R", color.x, 0f, 1f);
            color.y = Row(label + " G", color.y, 0f, 1f);
            color.z = Row(label + " B", color.z, 0f, 1f);
            return color;
        }

        /// <summary>
        /// Same checks as AddComet: a blank name, a body that already has an evaporation effect,
        /// and an unknown body are each rejected before Add and selection of the last entry.
        /// </summary>
        private void AddEvaporation()
        {
            EvaporationManager manager = EvaporationManager.Instance;
            string name = newBody.Trim();
            if (manager == null || name.Length == 0) return;
            if (manager.Planets.Exists(p => p.Body == name)) { status = name + " already has an evaporation effect."; return; }
            if (FlightGlobals.Bodies == null || !FlightGlobals.Bodies.Exists(b => b.bodyName == name)) { status = "No body named " + name + "."; return; }
            manager.Add(name);
            Select(manager.Planets.Count - 1);
            newBody = "";
            status = "Added " + name + ". Save to keep it.";
        }

        /// <summary>
        /// The same two-click removal. The config entry is deleted before the planet is taken from
        /// the manager, and a failure leaves the planet listed.
        /// </summary>
        private void RemoveEvaporation(EvaporationDefinition planet)
        {
            if (!confirmRemove) { confirmRemove = true; status = "Click again to remove " + planet.Body + " and delete its config entry."; return; }
            confirmRemove = false;
            try
            {
                EvaporationConfigWriter.Delete(planet);
                EvaporationManager.Instance.Remove(planet);
                buffers.Clear();
                status = "Removed " + planet.Body + ".";
            }
            catch (Exception ex) { status = "Remove failed: " + ex.Message; Debug.LogError("[StellarEffects] Could not remove evaporation " + planet.Body + ": " + ex); }
        }

        /// <summary>
        /// Disarms any pending remove, saves the planet and shows the path relative to the game
        /// root. Failures are reported and logged.
        /// </summary>
        private void SaveEvaporation(EvaporationDefinition planet)
        {
            confirmRemove = false;
            try { string path = EvaporationConfigWriter.Save(planet); status = "Saved " + path.Replace(KSPUtil.ApplicationRootPath, ""); }
            catch (Exception ex) { status = "Save failed: " + ex.Message; Debug.LogError("[StellarEffects] Could not save evaporation " + planet.Body + ": " + ex); }
        }

        /// <summary>
        /// Reverts the planet and drops buffered text, so a focused box shows the restored value.
        /// </summary>
        private void ResetEvaporation(EvaporationDefinition planet)
        {
            confirmRemove = false;
            planet.Revert();
            buffers.Clear();
            status = "Reset " + planet.Body + " to its saved config.";
        }
        /// <summary>
        /// The neutron star tab, following the same layout as the other tabs and drawn from the
        /// manager's Stars list.
        /// </summary>
        private void DrawNeutronStarTab()
        {
            NeutronStarManager manager = NeutronStarManager.Instance;
            if (manager == null)
            {
                GUILayout.Label("Neutron stars are not loaded.");
                return;
            }
            if (!manager.ShaderReady)
                GUILayout.Label("Neutron star shader is missing from stellareffects.bundle. Neutron stars will not render. See KSP.log.");

            List<NeutronStarDefinition> stars = manager.Stars;
            // Clamps the selection for the current Stars count, with -1 when the list is empty.
            selected = stars.Count == 0 ? -1 : Mathf.Clamp(selected, 0, stars.Count - 1);

            GUILayout.BeginHorizontal();
            DrawNeutronStarList(stars);
            DrawNeutronStarEditor(stars);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUI.enabled = selected >= 0;
            if (GUILayout.Button("Save")) SaveNeutronStar(stars[selected]);
            if (GUILayout.Button("Reset Config")) ResetNeutronStar(stars[selected]);
            if (GUILayout.Button(confirmRemove ? "Click again to remove" : "Remove")) RemoveNeutronStar(stars[selected]);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(status);
        }

        /// <summary>
        /// Same as the other lists. Only a click on a different star calls Select.
        /// </summary>
        private void DrawNeutronStarList(List<NeutronStarDefinition> stars)
        {
            GUILayout.BeginVertical(GUILayout.Width(ListWidth));
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(320f));
            for (int i = 0; i < stars.Count; i++)
                if (GUILayout.Toggle(selected == i, stars[i].Body, GUI.skin.button) && selected != i) Select(i);
            GUILayout.EndScrollView();
            GUILayout.Label("New body");
            newBody = GUILayout.TextField(newBody);
            if (GUILayout.Button("Add")) AddNeutronStar();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Edits the core fields, then a beam section and a field section. Both sections reuse
        /// labels such as "brightness", "width" and "color", so each sets its own rowPrefix to keep
        /// keys like "beam.width" and "field.width" apart.
        /// </summary>
        private void DrawNeutronStarEditor(List<NeutronStarDefinition> stars)
        {
            fieldScroll = GUILayout.BeginScrollView(fieldScroll, GUILayout.Height(400f));
            if (selected < 0)
            {
                GUILayout.Label("No neutron stars defined. Add a body on the left.");
                GUILayout.EndScrollView();
                return;
            }

            NeutronStarDefinition star = stars[selected];
            star.Draw = GUILayout.Toggle(star.Draw, "draw");
            // No slider is drawn. Typed text is held to 0 through 1e9.
            star.Radius = Row("radius", star.Radius, 0f, 1e9f, false);
            star.CoreBrightness = Row("coreBrightness", star.CoreBrightness, 0f, 30f, 0f, 1000f);
            star.CoreColor = ColorRow("coreColor", star.CoreColor);
            star.PolarCap = Row("polarCap", star.PolarCap, 0f, 20f, 0f, 100f);
            star.Glare = Row("glare", star.Glare, 0f, 10f, 0f, 1000f);
            star.GlareSize = Row("glareSize", star.GlareSize, 2f, 500f, 2f, float.MaxValue, true, true);
            star.SpinRate = Row("spinRate", star.SpinRate, 0f, 20f, 0f, 1000f);
            // Tilt is held to 0 through 90 by both the slider and typed text.
            star.Tilt = Row("tilt", star.Tilt, 0f, 90f, 0f, 90f);
            star.Steps = Mathf.RoundToInt(Row("steps", star.Steps, 32f, 600f, 32f, 4000f));
            star.HideBody = GUILayout.Toggle(star.HideBody, "hideBody");
            star.Spin = GUILayout.Toggle(star.Spin < 0f, "reverse spin") ? -1f : 1f;

            Vector3 normal = star.Normal;
            normal.x = Row("normal x", normal.x, -20f, 20f, -1000f, 1000f);
            normal.y = Row("normal y", normal.y, -20f, 20f, -1000f, 1000f);
            normal.z = Row("normal z", normal.z, -20f, 20f, -1000f, 1000f);
            star.Normal = normal;

            rowPrefix = "beam.";
            GUILayout.Label("beam");
            star.BeamBrightness = Row("brightness", star.BeamBrightness, 0f, 50f, 0f, 5000f);
            star.BeamLength = Row("length", star.BeamLength, 2f, 5000f, 2f, float.MaxValue, true, true);
            star.BeamWidth = Row("width", star.BeamWidth, 0.05f, 100f, 0.05f, 10000f);
            star.BeamSpread = Row("spread", star.BeamSpread, 0f, 1.5f, 0f, 10f);
            star.BeamColor = ColorRow("color", star.BeamColor);
            star.Beaming = Row("beaming", star.Beaming, 0f, 20f, 0f, 100f);
            star.BeamTurbulence = Row("turbulence", star.BeamTurbulence, 0f, 1f);

            rowPrefix = "field.";
            GUILayout.Label("field");
            star.FieldBrightness = Row("brightness", star.FieldBrightness, 0f, 20f, 0f, 1000f);
            star.FieldExtent = Row("extent", star.FieldExtent, 2f, 500f, 2f, float.MaxValue, true, true);
            // Shell and azimuth counts are rounded to integers. Shells are held to 1 through 64
            // and azimuth to 0 through 128 by both the slider and typed text.
            star.FieldShells = Mathf.RoundToInt(Row("shells", star.FieldShells, 1f, 64f, 1f, 64f));
            star.FieldWidth = Row("width", star.FieldWidth, 0.01f, 1f, 0.01f, 1f);
            star.FieldAzimuth = Mathf.RoundToInt(Row("azimuth", star.FieldAzimuth, 0f, 128f, 0f, 128f));
            star.FieldColor = ColorRow("color", star.FieldColor);
            // The prefix is cleared after the field section so later rows are not keyed under
            // "field.".
            rowPrefix = "";

            star.Clamp();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Same checks as the other Add methods, using the Stars list for the duplicate test.
        /// </summary>
        private void AddNeutronStar()
        {
            NeutronStarManager manager = NeutronStarManager.Instance;
            string name = newBody.Trim();
            if (manager == null || name.Length == 0) return;
            if (manager.Stars.Exists(s => s.Body == name)) { status = name + " already has a neutron star."; return; }
            if (FlightGlobals.Bodies == null || !FlightGlobals.Bodies.Exists(b => b.bodyName == name)) { status = "No body named " + name + "."; return; }
            manager.Add(name);
            Select(manager.Stars.Count - 1);
            newBody = "";
            status = "Added " + name + ". Save to keep it.";
        }

        /// <summary>
        /// The same two-click removal, deleting the star's config entry before removing the star
        /// from the manager.
        /// </summary>
        private void RemoveNeutronStar(NeutronStarDefinition star)
        {
            if (!confirmRemove) { confirmRemove = true; status = "Click again to remove " + star.Body + " and delete its config entry."; return; }
            confirmRemove = false;
            try
            {
                NeutronStarConfigWriter.Delete(star);
                NeutronStarManager.Instance.Remove(star);
                buffers.Clear();
                status = "Removed " + star.Body + ".";
            }
            catch (Exception ex) { status = "Remove failed: " + ex.Message; Debug.LogError("[StellarEffects] Could not remove neutron star " + star.Body + ": " + ex); }
        }

        /// <summary>
        /// Saves the star and shows the path relative to the game root, or reports and logs the
        /// failure.
        /// </summary>
        private void SaveNeutronStar(NeutronStarDefinition star)
        {
            confirmRemove = false;
            try { string path = NeutronStarConfigWriter.Save(star); status = "Saved " + path.Replace(KSPUtil.ApplicationRootPath, ""); }
            catch (Exception ex) { status = "Save failed: " + ex.Message; Debug.LogError("[StellarEffects] Could not save neutron star " + star.Body + ": " + ex); }
        }

        /// <summary>
        /// Reverts the star and clears the buffers so no typed text survives the reset.
        /// </summary>
        private void ResetNeutronStar(NeutronStarDefinition star)
        {
            confirmRemove = false;
            star.Revert();
            buffers.Clear();
            status = "Reset " + star.Body + " to its saved config.";
        }
        /// <summary>
        /// The aurora tab, following the same layout and drawn from the manager's Auroras list.
        /// </summary>
        private void DrawAuroraTab()
        {
            AuroraManager manager = AuroraManager.Instance;
            if (manager == null)
            {
                GUILayout.Label("Auroras are not loaded.");
                return;
            }
            if (!manager.ShaderReady)
                GUILayout.Label("Aurora shader is missing from stellareffects.bundle. Auroras will not render. See KSP.log.");

            List<AuroraDefinition> auroras = manager.Auroras;
            // Clamps the aurora selection to the current count, with -1 when the list is empty.
            selected = auroras.Count == 0 ? -1 : Mathf.Clamp(selected, 0, auroras.Count - 1);

            GUILayout.BeginHorizontal();
            DrawAuroraList(auroras);
            DrawAuroraEditor(auroras);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUI.enabled = selected >= 0;
            if (GUILayout.Button("Save"))
                SaveAurora(auroras[selected]);
            if (GUILayout.Button("Reset Config"))
                ResetAurora(auroras[selected]);
            if (GUILayout.Button(confirmRemove ? "Click again to remove" : "Remove"))
                RemoveAurora(auroras[selected]);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Label(status);
        }

        /// <summary>
        /// Same as the other lists. Only a click on a different aurora calls Select.
        /// </summary>
        private void DrawAuroraList(List<AuroraDefinition> auroras)
        {
            GUILayout.BeginVertical(GUILayout.Width(ListWidth));
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(320f));
            for (int i = 0; i < auroras.Count; i++)
            {
                if (GUILayout.Toggle(selected == i, auroras[i].Body, GUI.skin.button) && selected != i)
                    Select(i);
            }
            GUILayout.EndScrollView();

            GUILayout.Label("New body");
            newBody = GUILayout.TextField(newBody);
            if (GUILayout.Button("Add"))
                AddAurora();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Every label in this editor is distinct, so no rowPrefix is needed. The three color rows
        /// differ by their own labels.
        /// </summary>
        private void DrawAuroraEditor(List<AuroraDefinition> auroras)
        {
            fieldScroll = GUILayout.BeginScrollView(fieldScroll, GUILayout.Height(400f));
            if (selected < 0)
            {
                GUILayout.Label("No auroras defined. Add a body on the left.");
                GUILayout.EndScrollView();
                return;
            }

            AuroraDefinition aurora = auroras[selected];
            aurora.Draw = GUILayout.Toggle(aurora.Draw, "draw");
            // No slider is drawn. Typed text has no upper limit because unboundedText is set.
            aurora.Radius = Row("radius", aurora.Radius, 0f, 1e9f, 0f, 1e9f, false, true);
            aurora.Brightness = Row("brightness", aurora.Brightness, 0f, 10f, 0f, 20f);
            // Latitude is held to 5 through 89 degrees by both the slider and typed text.
            aurora.Latitude = Row("latitude", aurora.Latitude, 5f, 89f, 5f, 89f);
            aurora.Width = Row("width", aurora.Width, 0.5f, 15f, 0.2f, 30f);
            aurora.Wobble = Row("wobble", aurora.Wobble, 0f, 15f, 0f, 30f);
            aurora.Altitude = Row("altitude", aurora.Altitude, 0.001f, 0.1f, 0.0005f, 0.5f);
            aurora.Height = Row("height", aurora.Height, 0.005f, 0.2f, 0.002f, 1f);
            aurora.RayDrop = Row("rayDrop", aurora.RayDrop, 0f, 0.1f, 0f, 0.5f);
            aurora.RayScale = Row("rayScale", aurora.RayScale, 4f, 120f, 1f, 400f);
            aurora.RayContrast = Row("rayContrast", aurora.RayContrast, 0f, 1f);
            aurora.FlowSpeed = Row("flowSpeed", aurora.FlowSpeed, -2f, 2f, -20f, 20f);
            aurora.Pulse = Row("pulse", aurora.Pulse, 0f, 5f, 0f, 20f);
            aurora.Seed = Row("seed", aurora.Seed, 0f, 100f, -10000f, 10000f);
            aurora.LowColor = ColorRow("lowColor", aurora.LowColor);
            aurora.HighColor = ColorRow("highColor", aurora.HighColor);
            aurora.BaseColor = ColorRow("baseColor", aurora.BaseColor);
            // The step count is rounded to an integer, with 32 through 400 as both the soft and
            // hard range.
            aurora.Steps = Mathf.RoundToInt(Row("steps", aurora.Steps, 32f, 400f, 32f, 400f));
            Vector3 normal = aurora.Normal;
            normal.x = Row("normal x", normal.x, -20f, 20f, -1000f, 1000f);
            normal.y = Row("normal y", normal.y, -20f, 20f, -1000f, 1000f);
            normal.z = Row("normal z", normal.z, -20f, 20f, -1000f, 1000f);
            aurora.Normal = normal;
            aurora.Clamp();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Same checks as the other Add methods: a blank name, a body that already has an aurora,
        /// or an unknown body stops it. Otherwise the new aurora is selected as the last entry.
        /// </summary>
        private void AddAurora()
        {
            AuroraManager manager = AuroraManager.Instance;
            string name = newBody.Trim();
            if (manager == null || name.Length == 0)
                return;
            if (manager.Auroras.Exists(a => a.Body == name))
            {
                status = name + " already has an aurora.";
                return;
            }
            if (FlightGlobals.Bodies == null || !FlightGlobals.Bodies.Exists(b => b.bodyName == name))
            {
                status = "No body named " + name + ".";
                return;
            }
            manager.Add(name);
            Select(manager.Auroras.Count - 1);
            newBody = "";
            status = "Added " + name + ". Save to keep it.";
        }

        /// <summary>
        /// The same two-click removal, deleting the aurora's config entry before taking it from the
        /// manager.
        /// </summary>
        private void RemoveAurora(AuroraDefinition aurora)
        {
            if (!confirmRemove)
            {
                confirmRemove = true;
                status = "Click again to remove " + aurora.Body + " and delete its config entry.";
                return;
            }
            confirmRemove = false;
            try
            {
                AuroraConfigWriter.Delete(aurora);
                AuroraManager.Instance.Remove(aurora);
                buffers.Clear();
                status = "Removed " + aurora.Body + ".";
            }
            catch (Exception ex)
            {
                status = "Remove failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not remove aurora " + aurora.Body + ": " + ex);
            }
        }

        /// <summary>
        /// Saves the aurora, shows the path relative to the game root, and logs any failure.
        /// </summary>
        private void SaveAurora(AuroraDefinition aurora)
        {
            confirmRemove = false;
            try
            {
                string path = AuroraConfigWriter.Save(aurora);
                status = "Saved " + path.Replace(KSPUtil.ApplicationRootPath, "");
            }
            catch (Exception ex)
            {
                status = "Save failed: " + ex.Message;
                Debug.LogError("[StellarEffects] Could not save aurora " + aurora.Body + ": " + ex);
            }
        }

        /// <summary>
        /// Reverts the aurora and clears the buffers, so focused boxes show the restored values.
        /// </summary>
        private void ResetAurora(AuroraDefinition aurora)
        {
            confirmRemove = false;
            aurora.Revert();
            buffers.Clear();
            status = "Reset " + aurora.Body + " to its saved config.";
        }

        /// <summary>
        /// Uses at most four decimals, drops trailing zeros and always uses '.'. For example, 2
        /// gives "2", 1.5 gives "1.5" and 0.00004 gives "0". Row uses it for both display and
        /// slider text, so finer precision shows rounded once the box loses focus.
        /// </summary>
        private static string Format(float value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes the lock by the same LockId that OnGUI sets, from Update, OnGUI and OnDisable
        /// alike.
        /// </summary>
        private static void ReleaseLock()
        {
            InputLockManager.RemoveControlLock(LockId);
        }

        /// <summary>
        /// Prefers the informational version attribute and otherwise falls back to the first three
        /// parts of the assembly version. Anything from the first '+' onward is cut, so "1.4.0+abc"
        /// becomes "1.4.0".
        /// </summary>
        private static string ReadVersion()
        {
            Assembly assembly = typeof(SettingsWindow).Assembly;
            AssemblyInformationalVersionAttribute info =
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            string version = info != null ? info.InformationalVersion : assembly.GetName().Version.ToString(3);
            int plus = version.IndexOf('+');
            if (plus >= 0)
                version = version.Substring(0, plus);
            return version;
        }
    }
}
