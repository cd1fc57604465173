// The start: loads a craft on the host stand-in (stubs/) and plays the host's part, one command
// a line from standard input (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP;
using UnityEngine;

/// <summary>
/// Loads the craft file named by the one argument through FlightRunner, then runs each line of
/// standard input as a command, in input order. Lines that are empty after trimming, or that start
/// with #, are skipped. When a named part, vessel, menu entry or GUI control is not found, a "no
/// ..." line is printed instead. Time passes only through wait, which plays runner frames.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example/Flight -- CRAFTFILE");
            // Exit code 2 marks a wrong argument count; otherwise 0 is returned once standard
            // input ends.
            return 2;
        }
        FlightRunner.Load(File.ReadAllText(args[0]));
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length > 0 && !line.StartsWith("#")) Command(line);
        }
        return 0;
    }

    private static void Command(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Everything after the command word, trimmed but with inner spacing kept: "click  Fire
        // all" gives "Fire  all".
        string rest = line.Substring(words[0].Length).Trim();
        string last = words[words.Length - 1];
        // The words between the command and the last word, joined by single spaces, and empty with
        // fewer than three words; for "slider Warp rate 0.5" this is "Warp rate" and last is
        // "0.5".
        string beforeLast = words.Length > 2 ? string.Join(" ", words.Skip(1).Take(words.Length - 2)) : "";
        switch (words[0])
        {
            case "wait":
                // The invariant culture makes the decimal point always a dot; a missing or
                // non-numeric value throws, and since nothing catches it the program ends.
                FlightRunner.Run(double.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "menu":
                Part part = FlightRunner.FindPart(words.Length > 1 ? words[1] : "");
                // Only the second word names the part and every later word forms the entry, so
                // "menu engine Activate Engine" presses "Activate Engine" on the part named
                // engine.
                string entry = string.Join(" ", words.Skip(2));
                if (part == null) Console.WriteLine("no part " + (words.Length > 1 ? words[1] : ""));
                else if (!FlightRunner.PressMenu(part, entry)) Console.WriteLine("no menu entry " + entry + " on " + part.name);
                break;
            case "click":
                // A button matches when its drawn text starts with rest, but rest itself, not the
                // full text, is what gets queued; toggles and sliders need the exact text.
                if (Drawn("button", r => r.text.StartsWith(rest))) GUI.QueueButton(rest);
                else Console.WriteLine("no button " + rest);
                break;
            case "toggle":
                if (Drawn("toggle", r => r.text == rest)) GUI.QueueToggle(rest);
                else Console.WriteLine("no toggle " + rest);
                break;
            case "slider":
                if (Drawn("slider", r => r.text == beforeLast)) GUI.QueueSlider(beforeLast, float.Parse(last, CultureInfo.InvariantCulture));
                else Console.WriteLine("no slider " + beforeLast);
                break;
            case "stage":
                // Each stage lowers Staging.CurrentStage by one, counting down from the 0 that
                // FlightRunner.Load sets.
                Staging.CurrentStage--;
                break;
            case "move":
                // The name is beforeLast and the position is the last word, written without
                // spaces, as in "move Lander 10,0,5".
                Vessel moved = FlightRunner.FindVessel(beforeLast);
                if (moved == null) Console.WriteLine("no vessel " + beforeLast);
                else moved.transform.position = ParseVector(last);
                break;
            case "switch":
                Vessel target = FlightRunner.FindVessel(rest);
                if (target == null) Console.WriteLine("no vessel " + rest);
                else FlightGlobals.ActiveVessel = target;
                break;
            case "show":
                foreach (GUIWindow w in GUI.windows)
                {
                    Console.WriteLine("== " + w.title);
                    foreach (GUIRow r in w.rows) Console.WriteLine("   " + r);
                }
                break;
            case "parts":
                foreach (Part p in FlightRunner.Parts) PrintPart(p);
                break;
            default:
                Console.WriteLine("unknown command " + words[0]);
                break;
        }
    }

    private static bool Drawn(string kind, Func<GUIRow, bool> match)
    {
        return GUI.windows.SelectMany(w => w.rows).Any(r => r.kind == kind && match(r));
    }

    private static Vector3 ParseVector(string text)
    {
        // Needs at least three comma-separated numbers; extra ones are ignored and fewer throw.
        float[] f = text.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(f[0], f[1], f[2]);
    }

    private static string Format(object value)
    {
        if (value is float[] a) return string.Join(" ", a.Select(x => Format(x)));
        // Floats print with six significant digits, so 1.23456789f gives 1.23457; other values go
        // through Convert.ToString in the invariant culture, which turns null into an empty
        // string.
        return Convert.ToString(value is float f ? f.ToString("G6", CultureInfo.InvariantCulture) : value, CultureInfo.InvariantCulture);
    }

    /// <summary>Vessel, name, class, resources, the fields its Part class declares, lit FX, beam.</summary>
    private static void PrintPart(Part p)
    {
        Console.WriteLine(p.vessel.vesselName + " / " + p.name + " (" + p.GetType().Name + ")");
        foreach (PartResource r in p.Resources)
            Console.WriteLine("   " + r.resourceName + " " + Format(r.amount) + "/" + Format(r.maxAmount));
        // DeclaredOnly keeps only the fields the part's own class declares, so inherited fields
        // are left out.
        foreach (FieldInfo f in p.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            Console.WriteLine("   " + f.Name + " = " + Format(f.GetValue(p)));
        string lit = string.Join(" ", p.fxGroups.Where(fx => fx.active).Select(fx => fx.name));
        if (lit.Length > 0) Console.WriteLine("   lit: " + lit);
        LineRenderer beam = p.GetComponent<LineRenderer>();
        if (beam != null && beam.enabled && beam.positions.Length == 2)
            Console.WriteLine("   beam " + beam.positions[0] + " -> " + beam.positions[1]);
    }
}
