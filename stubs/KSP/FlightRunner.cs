// Stand-in for the game's flight scene host (not the game): it loads a craft, starts the part
// modules, plays frames with their GUI pass, and presses part-menu entries, as the host would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KSP
{
    public static class FlightRunner
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static bool pluginsLoaded;

        public static IEnumerable<Part> Parts { get { return FlightGlobals.Vessels.SelectMany(v => v.parts); } }

        /// <summary>
        /// Starts a fresh flight from craft text: VESSEL { PART { RESOURCE, MODULE, PART } }. The
        /// earlier flight's objects are destroyed, as leaving the scene does.
        /// </summary>
        public static void Load(string craftText)
        {
            foreach (GameObject g in GameObject.live.ToList()) Object.Destroy(g);
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ActiveVessel = null;
            RenderingManager.queues.Clear();
            GUI.BeginPass();
            GUI.EndPass();
            Time.time = Time.fixedTime = 0;
            Staging.CurrentStage = 0;

            var modules = new List<PartModule>();
            foreach (ConfigNode vn in ConfigNode.Parse(craftText).GetNodes("VESSEL"))
            {
                Vessel v = new GameObject(vn.GetValue("name")).AddComponent<Vessel>();
                v.vesselName = vn.GetValue("name");
                v.transform.position = (Vector3)Convert(vn.GetValue("position") ?? "0,0,0", typeof(Vector3));
                FlightGlobals.Vessels.Add(v);
                if (vn.GetValue("active")?.ToLowerInvariant() == "true") FlightGlobals.ActiveVessel = v;
                foreach (ConfigNode pn in vn.GetNodes("PART")) LoadPart(pn, v, null, modules);
            }
            new GameObject("Krakensbane").AddComponent<Krakensbane>();
            foreach (PartModule m in modules) m.OnAwake();
            foreach (PartModule m in modules) m.OnStart(PartModule.StartState.Flight);
        }

        private static void LoadPart(ConfigNode pn, Vessel v, Part parent, List<PartModule> modules)
        {
            var go = new GameObject(pn.GetValue("name"));
            go.transform.parent = v.transform;
            go.transform.localPosition = (Vector3)Convert(pn.GetValue("position") ?? "0,0,0", typeof(Vector3));
            go.AddComponent<Collider>();
            var p = (Part)go.AddComponent(FindType(pn.GetValue("type") ?? "Part", typeof(Part)));
            p.vessel = v;
            p.parent = parent;
            parent?.children.Add(p);
            v.parts.Add(p);
            foreach (KeyValuePair<string, string> kv in pn.values)
            {
                if (kv.Key == "crew")
                    for (int i = 0; i < int.Parse(kv.Value); i++) p.protoModuleCrew.Add(new ProtoCrewMember());
                else if (kv.Key != "type" && kv.Key != "position")
                    Set(p, p.GetType().GetField(kv.Key), p.GetType().GetProperty(kv.Key), kv.Value);
            }
            foreach (ConfigNode rn in pn.GetNodes("RESOURCE"))
                p.Resources.Add(new PartResource { resourceName = rn.GetValue("name"), amount = double.Parse(rn.GetValue("amount"), CultureInfo.InvariantCulture), maxAmount = double.Parse(rn.GetValue("maxAmount"), CultureInfo.InvariantCulture) });
            foreach (ConfigNode mn in pn.GetNodes("MODULE"))
            {
                var m = (PartModule)go.AddComponent(FindType(mn.GetValue("name"), typeof(PartModule)));
                m.part = p;
                foreach (KeyValuePair<string, string> kv in mn.values)
                    Set(m, m.Fields[kv.Key]?.FieldInfo, null, kv.Value);
                p.Modules.Add(m);
                m.OnLoad(mn);
                modules.Add(m);
            }
            foreach (ConfigNode cn in pn.GetNodes("PART")) LoadPart(cn, v, p, modules);
        }

        private static void Set(object target, FieldInfo field, PropertyInfo property, string text)
        {
            if (field != null) field.SetValue(target, Convert(text, field.FieldType));
            else if (property != null && property.CanWrite) property.SetValue(target, Convert(text, property.PropertyType));
        }

        /// <summary>float, double, int, bool, string, and Vector3 or Vector4 written as "x,y,z[,w]".</summary>
        private static object Convert(string text, Type type)
        {
            if (type == typeof(Vector3) || type == typeof(Vector4))
            {
                float[] f = text.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).Concat(new float[4]).ToArray();
                return type == typeof(Vector3) ? new Vector3(f[0], f[1], f[2]) : new Vector4(f[0], f[1], f[2], f[3]);
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>A class of that name, from the assemblies beside the host (the plug-ins).</summary>
        private static Type FindType(string name, Type baseType)
        {
            if (!pluginsLoaded)
            {
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                    try { Assembly.LoadFrom(file); } catch (Exception) { }
                pluginsLoaded = true;
            }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                Type found = types.FirstOrDefault(t => t.Name == name && baseType.IsAssignableFrom(t));
                if (found != null) return found;
            }
            throw new InvalidOperationException("no " + baseType.Name + " class named " + name);
        }

        /// <summary>
        /// One frame: the clock moves on, every module gets FixedUpdate, Update, OnFixedUpdate and
        /// OnUpdate, the post-draw queue is drawn, then exploded parts are destroyed.
        /// </summary>
        public static void Frame()
        {
            Time.time += TimeWarp.fixedDeltaTime;
            Time.fixedTime += TimeWarp.fixedDeltaTime;
            // Unlike Unity, each module gets FixedUpdate and then Update exactly once per frame,
            // with the clock moved by the fixed step, and a module whose enabled is false is still
            // called; Unity calls Update once per rendered frame, calls FixedUpdate zero or more
            // times per frame, and calls neither on a disabled behaviour.
            foreach (PartModule m in Parts.SelectMany(p => p.Modules).ToList())
            {
                m.GetType().GetMethod("FixedUpdate", Members, Type.EmptyTypes)?.Invoke(m, null);
                m.GetType().GetMethod("Update", Members, Type.EmptyTypes)?.Invoke(m, null);
                m.OnFixedUpdate();
                m.OnUpdate();
            }
            GUI.BeginPass();
            foreach (Callback draw in RenderingManager.queues.Values.ToList()) draw?.Invoke();
            GUI.EndPass();
            foreach (Part p in Parts.Where(p => p.exploded).ToList())
            {
                p.OnJustAboutToBeDestroyed?.Invoke();
                p.vessel.parts.Remove(p);
                p.parent?.children.Remove(p);
                Object.Destroy(p.gameObject);
            }
        }

        public static void Run(double seconds)
        {
            for (int i = (int)Math.Round(seconds / TimeWarp.fixedDeltaTime); i > 0; i--) Frame();
        }

        public static Part FindPart(string name) { return Parts.FirstOrDefault(p => p.name == name); }

        public static Vessel FindVessel(string name) { return FlightGlobals.Vessels.FirstOrDefault(v => v.vesselName == name); }

        /// <summary>Presses the part's menu entry (a guiActive module event) by its current guiName.</summary>
        public static bool PressMenu(Part part, string guiName)
        {
            BaseEvent e = part.Modules.SelectMany(m => m.Events).FirstOrDefault(x => x.guiActive && x.guiName == guiName);
            e?.Invoke();
            return e != null;
        }
    }
}
