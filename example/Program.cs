using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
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
                int last = events.Count > 0 ? LastKey(events) + FramesAfterScript : DefaultFrames;
                for (int frame = 0; frame <= last; frame++)
                {
                    if (events.TryGetValue(frame, out List<string[]> list))
                        foreach (string[] e in list) Apply(e);
                    EngineLoop.RunFrame();
                }
                Debug.Log($"[Example] Ran {last + 1} frames; the player {(Scene.Player.IsPossessing ? "is" : "is not")} possessed.");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 2;
            }
            return exceptions > 0 ? 1 : 0;
        }

        static int LastKey(SortedDictionary<int, List<string[]>> events)
        {
            int last = 0;
            foreach (int k in events.Keys) last = k;
            return last;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Applies one event: key down|up KEY, mouse down|up BUTTON, move X Y, look DX DY, scroll DY.</summary>
        static void Apply(string[] e)
        {
            switch (e[0])
            {
                case "key": Keyboard.current.SetKey(Enum.Parse<Key>(e[2], true), e[1] == "down"); break;
                case "mouse": Mouse.current.SetButton(int.Parse(e[2], CultureInfo.InvariantCulture), e[1] == "down"); break;
                case "move": Mouse.current.SetPosition(new Vector2(F(e[1]), F(e[2]))); break;
                case "look": Mouse.current.AddDelta(new Vector2(F(e[1]), F(e[2]))); break;
                case "scroll": Mouse.current.AddScroll(new Vector2(0f, F(e[1]))); break;
                default: throw new FormatException("Unknown input event: " + string.Join(" ", e));
            }
        }
    }
}
