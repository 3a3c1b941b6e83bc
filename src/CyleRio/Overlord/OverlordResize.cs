using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace CyleRio.Overlord
{
    // Drag a corner grip of the Overlord window to enlarge it.
    //
    // Renderers which can resize their contents register a handler; the window
    // calls them when the size changes. The size is kept across sessions.
    // Double-click the grip to reset it.
    public static class OverlordResize
    {
        private const string SizeKey = "CyleRio_Overlord_ExtraSize";
        private const string HandlerKey = "CyleRio_Overlord_ResizeHandlers";

        private const int GripBox = 22;
        private const int DotBox = 3;
        private const float DotAlphaIdle = 0.5f;
        private const float DotAlphaHover = 1.0f;

        private static UiComponent s_grip;
        private static OverlordWindow s_window;
        private static Vector2 s_dragStart;
        private static int s_dragBaseWidth;
        private static int s_dragBaseHeight;

        public static int ExtraWidth => Current()[0];
        public static int ExtraHeight => Current()[1];

        // Every mod with an id supports resizing.
        public static bool SupportsResize(string modId) => modId != null;

        // Id of the pointer that drags the grip, or -1 when no drag is active.
        private static int s_pointerId = -1;
        private const string DragKey = "CyleRio_Overlord_DragActive";

        // Shared through the AppDomain so other assemblies see the drag state too.
        public static bool IsDragging
            => s_pointerId >= 0 || AppDomain.CurrentDomain.GetData(DragKey) is true;

        // Called by the grip on pointer down/up; reset on attach.
        private static void SetDragActive(bool active)
            => AppDomain.CurrentDomain.SetData(DragKey, active);

        // Each renderer registers a handler that re-lays its contents out from
        // ExtraWidth/ExtraHeight. A later registration for the same mod replaces the earlier one.
        public static void RegisterResizeHandler(string modId, Action handler)
        {
            if (modId == null || handler == null) return;

            // The handler table lives in the AppDomain, so every assembly that registers adds to
            // one dictionary.
            if (AppDomain.CurrentDomain.GetData(HandlerKey)
                    is not Dictionary<string, Action> handlers)
            {
                handlers = new Dictionary<string, Action>();
                AppDomain.CurrentDomain.SetData(HandlerKey, handlers);
            }
            handlers[modId] = handler;
        }

        // Called when the window is built: adds the corner grip to the frame.
        public static void AttachGrip(UiComponent frame, OverlordWindow window)
        {
            try
            {
                if (frame == null || window == null) return;

                s_window = window;

                // If a grip already exists, remove it before building a new one.
                if (s_grip != null && s_grip.RootElement != null)
                    s_grip.RootElement.RemoveFromHierarchy();

                UiComponent grip = new UiComponent();
                VisualElement root = grip.RootElement;
                root.style.position = Position.Absolute;
                root.style.right = 5;
                root.style.bottom = 5;
                root.style.width = GripBox;
                root.style.height = GripBox;

                // The root takes the pointer; the dots pass theirs on.
                root.pickingMode = PickingMode.Position;

                // A triangle of dots in the bottom-right corner.
                AddDot(grip, 15, 2);
                AddDot(grip, 9, 8);
                AddDot(grip, 15, 8);
                AddDot(grip, 3, 14);
                AddDot(grip, 9, 14);
                AddDot(grip, 15, 14);

                grip.Tooltip(OverlordHub.Tr("Drag to make this window bigger so longer text fits. "
                    + "Double-click to reset it to the default size.").AsLoc());

                root.RegisterCallback<PointerDownEvent>(OnPointerDown);
                root.RegisterCallback<PointerMoveEvent>(OnPointerMove);
                root.RegisterCallback<PointerUpEvent>(OnPointerUp);
                // The dots brighten while the pointer is over the grip.
                root.RegisterCallback<PointerEnterEvent>(evt => SetDotAlpha(DotAlphaHover));
                root.RegisterCallback<PointerLeaveEvent>(evt => SetDotAlpha(DotAlphaIdle));

                frame.Add(grip);
                s_grip = grip;
                // A drag cut off without a pointer up would otherwise leave IsDragging true.
                s_pointerId = -1;
                SetDragActive(false); // reset stale state
                UpdateGripVisibility(window.ActiveModId);

                // Edge-pan of the camera is turned off during grip drags.
                EnsureCameraPatch();
            }
            catch (Exception)
            {
                // Optional: a failed grip does not prevent the window from opening.
            }
        }

        // Patches the camera's edge-pan so it stays off while the grip is dragged.
        private static bool s_cameraPatchTried;
        private const string CameraPatchId = "com.cylerio.overlordresizecamera";

        private static void EnsureCameraPatch()
        {
            // The patch is tried once per process; a failed attempt is not repeated.
            if (s_cameraPatchTried) return;
            s_cameraPatchTried = true;
            try
            {
                Type camType = AccessTools.TypeByName("Mafi.Unity.Camera.OrbitalCameraModel");
                if (camType == null) return;
                MethodInfo target = AccessTools.Method(camType, "processKeyboardAndEdgePan");
                if (target == null) return;

                // Skip if the method is already patched under the same id.
                Patches info = Harmony.GetPatchInfo(target);
                // Another assembly may already have added the prefix under this id, since the id
                // check reads Harmony's shared patch info.
                if (info?.Prefixes != null)
                {
                    foreach (Patch p in info.Prefixes)
                        if (p.owner == CameraPatchId) return;
                }

                MethodInfo prefix = typeof(OverlordResize).GetMethod(
                    nameof(EdgePanPrefix), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (prefix == null) return;
                new Harmony(CameraPatchId).Patch(target, prefix: new HarmonyMethod(prefix));
            }
            catch (Exception)
            {
                // Optional; falls back to the original edge-pan on patch failure.
            }
        }

        // Prevents edge-pan during active grip drags.
        private static bool EdgePanPrefix(ref bool __result)
        {
            // With no drag active the original edge-pan runs; during a drag it is skipped and
            // reports false. IsDragging also sees a drag of another assembly's grip, whose copy of
            // this prefix may be the one installed.
            if (!IsDragging) return true;
            __result = false;
            return false;
        }

        public static void UpdateGripVisibility(string modId)
        {
            if (s_grip == null) return;
            try { s_grip.VisibleForRender(SupportsResize(modId)); }
            catch (Exception) { }
        }

        private static void AddDot(UiComponent grip, int x, int y)
        {
            var dot = new UiComponent(); var root = dot.RootElement;
            root.style.position = Position.Absolute;
            root.style.left = x; root.style.top = y;
            root.style.width = DotBox; root.style.height = DotBox;
            root.style.backgroundColor = new StyleColor(new Color(1f, 1f, 1f, DotAlphaIdle));
            root.pickingMode = PickingMode.Ignore;
            grip.Add(dot);
        }

        private static void SetDotAlpha(float alpha)
        {
            try
            {
                if (s_grip == null) return;
                foreach (UiComponent dot in s_grip.AllChildren)
                {
                    Color c = new Color(1f, 1f, 1f, alpha);
                    dot.RootElement.style.backgroundColor = new StyleColor(c);
                }
            }
            catch (Exception) { }
        }

        // Starts a drag: captures the pointer to the grip and remembers where it
        // started and the size at that moment.
        private static void OnPointerDown(PointerDownEvent evt)
        {
            // Only the primary button drags, and only when a grip and window are attached.
            if (evt.button != 0 || s_grip == null || s_window == null) return;
            if (!SupportsResize(s_window.ActiveModId)) return;

            // Double-click resets to default.
            if (evt.clickCount >= 2)
            {
                Apply(0, 0);
                Save();
                evt.StopPropagation();
                return;
            }

            s_pointerId = evt.pointerId;
            SetDragActive(true);

            // The size at pointer down is the base for every move in this drag; later moves add
            // their offset to it.
            s_dragStart = evt.position;
            s_dragBaseWidth = ExtraWidth;
            s_dragBaseHeight = ExtraHeight;

            // Capturing keeps move and up events on the grip even when the pointer leaves its
            // 22-pixel box.
            s_grip.RootElement.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        // Resizes by the pointer's offset from the drag start, converted by the UI scale.
        private static void OnPointerMove(PointerMoveEvent evt)
        {
            if (s_grip == null || evt.pointerId != s_pointerId) return;
            // Events without this grip's capture are ignored, so a lost capture ends the resizing.
            if (!s_grip.RootElement.HasPointerCapture(evt.pointerId)) return;

            // The offset is measured from the drag start, not the last move, so dropped frames
            // lose no distance. Example: a 100-pixel move at scale 1.5 adds 150 to the base size.
            Vector2 delta = ((Vector2)evt.position - s_dragStart) * UiScale();
            Apply(s_dragBaseWidth + Mathf.RoundToInt(delta.x), s_dragBaseHeight + Mathf.RoundToInt(delta.y));
            evt.StopPropagation();
        }

        private static void OnPointerUp(PointerUpEvent evt)
        {
            if (s_grip == null || evt.pointerId != s_pointerId) return;
            // A drag whose capture was lost ends here too, without taking the release point.
            if (s_grip.RootElement.HasPointerCapture(evt.pointerId))
            {
                // Apply takes one move a frame, so the release point puts back a move it dropped.
                s_lastApplyFrame = -1;
                Vector2 delta = ((Vector2)evt.position - s_dragStart) * UiScale();
                Apply(s_dragBaseWidth + Mathf.RoundToInt(delta.x), s_dragBaseHeight + Mathf.RoundToInt(delta.y));
            }

            // The capture is released and the drag flag cleared before saving, so IsDragging is
            // already false when the handlers run.
            s_grip.RootElement.ReleasePointer(evt.pointerId);
            s_pointerId = -1;
            SetDragActive(false);
            Save();

            // Drag end: resize the window and let every handler re-lay out.
            if (s_window != null) s_window.ApplySize();
            NotifyHandlers();
            evt.StopPropagation();
        }

        private static int s_lastApplyFrame = -1;
        // Clamps the extra size so the window stays within 94% of the screen,
        // resizes the window and notifies the handlers if the size changed.
        // During a drag this runs at most once per frame.
        private static void Apply(int extraWidth, int extraHeight)
        {
            // Pointer moves can arrive several times per frame; while a drag is active only the
            // first Apply of a frame is used, so later moves in the same frame are dropped until
            // the next one.
            if (s_pointerId >= 0)
            {
                int f = Time.frameCount;
                if (f == s_lastApplyFrame) return;
                s_lastApplyFrame = f;
            }

            GetPanelSize(out int panelWidth, out int panelHeight);

            // Without a window the defaults 1030 by 1000 stand in for the base size.
            int baseWidth = s_window != null ? s_window.BaseWidth : 1030;
            int baseHeight = s_window != null ? s_window.BaseHeight : 1000;

            // The cap keeps the whole window within 94% of the screen: margins of 16 horizontally
            // and 72 vertically plus the base size come off first. Example: a 1920-wide screen
            // gives 1805 - 16 - 1030 = 759 extra at most; a screen too small for the base size
            // gives 0.
            int maxWidth = Math.Max(0, Mathf.RoundToInt(panelWidth  * 0.94f) - 16 - baseWidth);
            int maxHeight = Math.Max(0, Mathf.RoundToInt(panelHeight * 0.94f) - 72 - baseHeight);

            int[] current = Current();
            int clampedWidth = Mathf.Clamp(extraWidth, 0, maxWidth);
            int clampedHeight = Mathf.Clamp(extraHeight, 0, maxHeight);

            // An unchanged clamped size skips the window resize and the handlers, so repeated
            // moves at a limit cost nothing.
            if (clampedWidth == current[0] && clampedHeight == current[1])
                return;

            current[0] = clampedWidth;
            current[1] = clampedHeight;

            if (s_window != null) s_window.ApplySize();

            // During a drag only the active mod's handler runs; all others run
            // once the drag ends.
            if (s_pointerId >= 0) { NotifyActiveHandler(); return; }
            NotifyHandlers();
        }

        // Calls the handler of the mod shown in the window.
        private static void NotifyActiveHandler()
        {
            if (AppDomain.CurrentDomain.GetData(HandlerKey)
                    is not Dictionary<string, Action> handlers) return;
            if (s_window == null) return;

            string mod = s_window.ActiveModId;
            if (mod != null && handlers.TryGetValue(mod, out var action) && action != null)
            {
                try { action(); }
                catch (Exception) { /* best effort */ }
            }
        }


        // The screen size in pixels.
        private static void GetPanelSize(out int width, out int height)
        {
            width = Screen.width;
            height = Screen.height;
        }

        // Pointer deltas are measured in scaled pixels; the size extras are
        // absolute ones.
        private static float UiScale()
        {
            if (s_grip == null) return 1f;
            return OverlordWindow.UiScaleOf(s_grip.RootElement);
        }
        // Calls every registered handler.
        private static void NotifyHandlers()
        {
            if (AppDomain.CurrentDomain.GetData(HandlerKey)
                    is not Dictionary<string, Action> handlers) return;

            foreach (KeyValuePair<string, Action> handler in handlers)
            {
                try { handler.Value(); }
                catch (Exception) { /* best effort */ }
            }
        }

        // ----- persistence ---------------------------------------------------
        private static int[] Current()
        {
            // The size array is shared through the AppDomain and loaded from disk only on first
            // use; Apply changes it in place.
            if (AppDomain.CurrentDomain.GetData(SizeKey) is not int[] size)
            {
                size = Load();
                AppDomain.CurrentDomain.SetData(SizeKey, size);
            }
            return size;
        }

        private static string SettingsFile()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Captain of Industry", "Bradelin++ Saved settings",
                "Overlord", "window_size.txt");
        }

        private static int[] Load()
        {
            var size = new int[2];
            try
            {
                string path = SettingsFile();
                if (!File.Exists(path)) return size;
                foreach (string line in File.ReadAllLines(path))
                {
                    int sep = line.IndexOf('=');
                    if (sep <= 0) continue;
                    string key = line.Substring(0, sep).Trim();
                    if (!int.TryParse(line.Substring(sep + 1).Trim(),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                        continue;
                    // Loaded values are limited to 0..3000; malformed lines and unknown keys are
                    // skipped, and a missing file gives zero extra.
                    value = Math.Max(0, Math.Min(3000, value));
                    if (key == "width") size[0] = value;
                    else if (key == "height") size[1] = value;
                }
            }
            catch (Exception) { /* fall back to the default size */ }
            return size;
        }

        private static void Save()
        {
            try
            {
                string path = SettingsFile();
                string dir = Path.GetDirectoryName(path);
                if (dir != null) Directory.CreateDirectory(dir);
                int[] size = Current();
                // Invariant culture keeps the numbers readable by Load on any locale.
                File.WriteAllText(path,
                    "width=" + size[0].ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                    + "height=" + size[1].ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
            }
            catch (Exception) { /* not worth a hub error */ }
        }
    }
}
