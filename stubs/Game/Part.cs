// Stand-in for the game's parts (not the game): the part tree, its resources, crew and effects,
// and the part classes the plug-in's modules cast to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public delegate void Callback();

public class ProtoCrewMember { }

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
}

public class PartResourceList : List<PartResource>
{
    public PartResource this[string name] { get { return Find(r => r.resourceName == name); } }
}

public class PartModuleList : List<PartModule>
{
    public bool Contains(string name) { return this[name] != null; }
    public PartModule this[string name] { get { return Find(m => m.GetType().Name == name); } }
}

/// <summary>An effect group; it is lit until something puts it out.</summary>
public class FXGroup
{
    public string name;
    public bool active = true;

    public void setActive(bool value) { active = value; }
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();
    public float mass;
    public int CrewCapacity;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public bool isControllable = true;
    public Callback OnJustAboutToBeDestroyed;
    /// <summary>Set by explode(); the runner destroys the part at the end of the frame.</summary>
    public bool exploded;
    public List<FXGroup> fxGroups = new List<FXGroup>();

    public FXGroup findFxGroup(string name)
    {
        FXGroup fx = fxGroups.Find(f => f.name == name);
        if (fx == null) fxGroups.Add(fx = new FXGroup { name = name });
        return fx;
    }

    /// <summary>
    /// Takes up to amount from this part's own resource; a negative amount adds up to the room
    /// left. Gives what moved, negative when added.
    /// </summary>
    public double RequestResource(string name, double amount)
    {
        PartResource r = Resources[name];
        if (r == null) return 0;
        double moved = amount >= 0 ? Math.Min(amount, r.amount) : Math.Max(amount, r.amount - r.maxAmount);
        r.amount -= moved;
        return moved;
    }

    /// <summary>Calls the [KSPEvent] method name on this part's modules, then on every part below.</summary>
    public void SendEvent(string name, BaseEventData data)
    {
        foreach (PartModule m in Modules.ToList())
        {
            MethodInfo method = m.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null || method.GetCustomAttribute<KSPEvent>() == null) continue;
            method.Invoke(m, method.GetParameters().Length == 1 ? new object[] { data } : null);
        }
        foreach (Part child in children.ToList()) child.SendEvent(name, data);
    }

    public void explode() { exploded = true; }
}

public class CommandPod : Part { }

public class LiquidFuelEngine : Part
{
    public float maxThrust, minThrust, heatProduction;
}

public class AtmosphericEngine : Part
{
    public float maximumEnginePower, stallThreshold, heatProduction;
}

public class RCSModule : Part
{
    public Vector4 thrustVector0, thrustVector1, thrustVector2, thrustVector3, thrustVector4, thrustVector5;
    public float[] thrusterPowers = new float[6];
    public float fuelConsumption;
}

/// <summary>Stand-in for another plug-in's remote-control pod, read by the cart's vessel state.</summary>
public class RemotePod : Part
{
    public bool inRadioContact { get; set; }
    public bool localControl { get; set; }
    public double controlDelay { get; set; }
}

/// <summary>Stand-in for another plug-in's autopilot part, found by its type name.</summary>
public class MuMechJebPart : Part { }
