// Stand-in for the game's part modules (not the game): the base class, its fields and menu
// events found by their attributes, and the data that events carry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Takes no settings here, whereas the game's KSPField attribute carries options such as guiName,
/// guiActive and isPersistant.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute { }

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public string guiName;
}

public class BaseField
{
    public FieldInfo FieldInfo;
}

public class BaseFieldList : List<BaseField>
{
    public BaseField this[string name] { get { return Find(f => f.FieldInfo.Name == name); } }
}

public class BaseEvent
{
    private readonly PartModule module;
    private readonly MethodInfo method;
    public string name;
    public string guiName;
    public bool guiActive;

    public BaseEvent(PartModule module, MethodInfo method)
    {
        this.module = module;
        this.method = method;
        KSPEvent a = method.GetCustomAttribute<KSPEvent>();
        name = method.Name;
        guiName = a.guiName ?? method.Name;
        guiActive = a.guiActive;
    }

    public void Invoke() { method.Invoke(module, new object[method.GetParameters().Length]); }
}

public class BaseEventList : List<BaseEvent>
{
    public BaseEvent this[string name] { get { return Find(e => e.name == name); } }
}

public class BaseEventData
{
    public enum Sender { USER }

    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public BaseEventData(Sender sender) { }

    public void Set<T>(string key, T value) { values[key] = value; }
    public object Get(string key) { return values.TryGetValue(key, out object v) ? v : null; }
}

public class PartModule : MonoBehaviour
{
    public enum StartState { Flight }

    private BaseFieldList fields;
    private BaseEventList events;
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public Part part;
    public Vessel vessel { get { return part?.vessel; } }

    /// <summary>One for each [KSPField] of the module.</summary>
    public BaseFieldList Fields
    {
        get
        {
            if (fields == null)
            {
                fields = new BaseFieldList();
                fields.AddRange(GetType().GetFields(Members).Where(f => f.IsDefined(typeof(KSPField))).Select(f => new BaseField { FieldInfo = f }));
            }
            return fields;
        }
    }

    /// <summary>One for each [KSPEvent] method of the module.</summary>
    public BaseEventList Events
    {
        get
        {
            if (events == null)
            {
                events = new BaseEventList();
                events.AddRange(GetType().GetMethods(Members).Where(m => m.IsDefined(typeof(KSPEvent))).Select(m => new BaseEvent(this, m)));
            }
            return events;
        }
    }

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnLoad(ConfigNode node) { }
}
