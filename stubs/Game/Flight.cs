// Stand-in for the game's flight scene (not the game or its simulation): vessels, the draw
// queue, staging, input locks and the physics offset, each as plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Vessel : MonoBehaviour
{
    public string vesselName;
    public List<Part> parts = new List<Part>();
    /// <summary>On rails: out of physics.</summary>
    public bool packed;

    public bool isActiveVessel { get { return FlightGlobals.ActiveVessel == this; } }

    public void GoOnRails() { packed = true; }
    public void Load() { packed = false; }
}

public static class FlightGlobals
{
    public static List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel;
}

public class Krakensbane : MonoBehaviour
{
    /// <summary>
    /// Shifts every vessel that is not packed by offset. A destroyed one, of a flight that was left,
    /// shifts nothing.
    /// </summary>
    public void setOffset(Vector3 offset)
    {
        if (!this) return;
        foreach (Vessel v in FlightGlobals.Vessels.Where(v => !v.packed)) v.transform.position += offset;
    }
}

public static class Staging
{
    public static int CurrentStage;
}

public enum ControlTypes { STAGING }

/// <summary>No input is ever locked here.</summary>
public static class InputLockManager
{
    public static bool IsUnlocked(ControlTypes types) { return true; }
}

/// <summary>One Callback per queue index, combined and removed as delegates are.</summary>
public static class RenderingManager
{
    public static SortedDictionary<int, Callback> queues = new SortedDictionary<int, Callback>();

    public static void AddToPostDrawQueue(int queue, Callback drawFunction)
    {
        queues.TryGetValue(queue, out Callback c);
        queues[queue] = (Callback)Delegate.Combine(c, drawFunction);
    }

    public static void RemoveFromPostDrawQueue(int queue, Callback drawFunction)
    {
        if (queues.TryGetValue(queue, out Callback c)) queues[queue] = (Callback)Delegate.Remove(c, drawFunction);
    }
}

public static class HighLogic
{
    public static GUISkin Skin = new GUISkin();
}

public static class TimeWarp
{
    public static float fixedDeltaTime = 0.02f;
}
