using System;
using System.IO;
using System.Linq;
using KSP;
using UnityEngine;

namespace SyveTo.Tests
{
    /// <summary>Plays the player's part on the flight runner.</summary>
    internal static class Host
    {
        public static string SampleCraft()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "example/Flight/sample.craft"))) dir = Path.GetDirectoryName(dir);
            return File.ReadAllText(Path.Combine(dir, "example/Flight/sample.craft"));
        }

        /// <summary>The rows of the last pass's window with that title, or null when none was drawn.</summary>
        public static string[] Rows(string title)
        {
            return GUI.windows.FirstOrDefault(w => w.title == title)?.rows.Select(r => r.ToString()).ToArray();
        }

        public static void Menu(string part, string entry)
        {
            if (!FlightRunner.PressMenu(FlightRunner.FindPart(part), entry)) throw new InvalidOperationException("no menu entry " + entry);
        }

        /// <summary>Presses the button in one frame; the next frame draws what follows.</summary>
        public static void Click(string caption)
        {
            GUI.QueueButton(caption);
            FlightRunner.Frame();
            FlightRunner.Frame();
        }

        public static T Part<T>(string name) where T : Part { return (T)FlightRunner.FindPart(name); }
    }
}
