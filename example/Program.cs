using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace LORRIVEX.Example
{
    /// <summary>
    /// Starts the game as the Unity player would: builds the scene, then runs frames, applying the events of an
    /// optional input script (one event a line: "frame event args"; see README). Exits non-zero when an
    /// exception was logged or escaped.
    /// </summary>
    public static class Program
    {
        const int DefaultFrames = 300;
        const int FramesAfterScript = 60;

        public static int Main(string[] args)
        {
            var events = new SortedDictionary<int, List<string[]>>();
            if (args.Length > 0)
                foreach (string raw in File.ReadAllLines(args[0]))
                {
                    string line = raw.Split('#')[0].Trim();
                    if (line.Length == 0) continue;
                    string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    int frame = int.Parse(parts[0], CultureInfo.InvariantCulture);
                    if (!events.TryGetValue(frame, out List<string[]> list)) events[frame] = list = new List<string[]>();
                    list.Add(parts[1..]);
                }

            int exceptions = 0;
            Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) exceptions++; };
            try
            {
                Scene.Build();
                LogEvents();
                var clock = System.Diagnostics.Stopwatch.StartNew();
                int last = events.Count > 0 ? LastKey(events) + FramesAfterScript : DefaultFrames;
                for (int frame = 0; frame <= last; frame++)
                {
                    if (events.TryGetValue(frame, out List<string[]> list))
                        foreach (string[] e in list) Apply(e);
                    clock.Restart();
                    EngineLoop.RunFrame();
                    // Frames keep to real time, as the player's do: background work (file writes) takes real time.
                    int rest = (int)(EngineLoop.FrameDelta * 1000f - clock.ElapsedMilliseconds);
                    if (rest > 0) System.Threading.Thread.Sleep(rest);
                }
                var counts = new List<string>();
                foreach (LORRIVEXTemplateEntry entry in World.lorrivex.GetTemplateEntries())
                    counts.Add(entry.template.name + " " + entry.count);
                Debug.Log($"[Example] Ran {last + 1} frames. Player possessed: {Scene.Player.IsPossessing}, camera at {Scene.Camera.transform.position}, tool: {Scene.Player.CurrentTool?.GetType().Name}. Creatures: {string.Join(", ", counts)}.");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 2;
            }
            return exceptions > 0 ? 1 : 0;
        }

        /// <summary>
        /// Clicks the active UI button labelled <paramref name="label"/>: the first click handler (a button or an event trigger)
        /// on an active text with that label or on its ancestors, as a click on the text bubbles up. The stand-ins lay out and
        /// draw no UI, so a button cannot be found under a pointer position.
        /// </summary>
        static void Click(string label)
        {
            foreach (TMP_Text text in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.InstanceID))
            {
                if (!string.Equals(text.text, label, StringComparison.OrdinalIgnoreCase)) continue;
                for (Transform t = text.transform; t != null; t = t.parent)
                {
                    IPointerClickHandler handler = t.GetComponent<IPointerClickHandler>();
                    if (!(handler is Behaviour b && b.isActiveAndEnabled)) continue;
                    handler.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
                    return;
                }
            }
            Debug.LogWarning("[Example] No active button labelled " + label);
        }

        /// <summary>Types <paramref name="text"/> into the scene's text field (the recipe viewer's search), replacing what it held.</summary>
        static void TypeText(string text) => Object.FindAnyObjectByType<TMP_InputField>().text = text;

        /// <summary>Logs what the input did: tool changes, picked parts, planned parts, terrain edits.</summary>
        static void LogEvents()
        {
            Scene.Player.onToolSelected += (from, to) => Debug.Log("[Example] Tool: " + (to != null ? to.GetType().Name : "none"));
            World.buildPartUI.onBuildPartSelected += part => Debug.Log("[Example] Picked build part: " + part.displayName);
            World.ghostBuildPartManager.onGhostCreated += ghost => Debug.Log($"[Example] Planned {ghost.buildPart.displayName} at {ghost.gridPos}, rotation {ghost.rotation}");
            World.heightfield.OnHeightfieldPointModified += (point, raw) => Debug.Log($"[Example] Terrain corner {point} now at raw height {raw}");
        }

        static int LastKey(SortedDictionary<int, List<string[]>> events)
        {
            int last = 0;
            foreach (int k in events.Keys) last = k;
            return last;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Applies one event: key down|up KEY, mouse down|up BUTTON, move X Y, look DX DY, scroll DY, click LABEL, type TEXT.</summary>
        static void Apply(string[] e)
        {
            switch (e[0])
            {
                case "key": Keyboard.current.SetKey(Enum.Parse<Key>(e[2], true), e[1] == "down"); break;
                case "mouse": Mouse.current.SetButton(int.Parse(e[2], CultureInfo.InvariantCulture), e[1] == "down"); break;
                case "move": Mouse.current.SetPosition(new Vector2(F(e[1]), F(e[2]))); break;
                case "look": Mouse.current.AddDelta(new Vector2(F(e[1]), F(e[2]))); break;
                case "scroll": Mouse.current.AddScroll(new Vector2(0f, F(e[1]))); break;
                case "click": Click(string.Join(" ", e[1..])); break;
                case "type": TypeText(string.Join(" ", e[1..])); break;
                default: throw new FormatException("Unknown input event: " + string.Join(" ", e));
            }
        }
    }
}
