/*
 * Each Update call recomputes whether the vessel holding a given part can be driven, along with
 * its total mass and any remote-control delay. Update resets every field and walks all parts of
 * the vessel. It detects MuMechJeb, RemoteTech and RemotePod types by class name up the
 * inheritance chain and reads their remote-control properties by reflection. It then derives
 * controllable and a short menuHint that explains why control is missing.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Keep track of the vessel controllability, and remote control (RemoteTech) status.
/// </summary>
namespace SyveTo.LegacyCart {
    public class CartVesselState {
        public bool controllable;
        public float mass;
        public bool onRemoteControl;
        public bool hasRemoteControlRoute;
        public double remoteControlDelay;
        public string menuHint;

        public void Update(Part part) {
            mass = 0f;
            onRemoteControl = false;
            hasRemoteControlRoute = false;
            remoteControlDelay = 0;
            controllable = false;

            // Unity's overloaded bool test also treats a destroyed part as absent. In that case
            // every field stays at its reset value and menuHint keeps its previous text.
            if (!part) {
                return;
            }

            // check for external MuMechJeb, which provides control from RemoteTech pods
            // and check for RemoteTech connection
            bool haveMuMechJeb = false;
            bool haveCommandPod = false;
            bool haveCrew = false;
            bool haveSeat = false;

            if (part.vessel) {
                foreach (Part p in part.vessel.parts) {
                    bool isMechJeb = false;
                    bool isRemoteTech = false;
                    bool isRemotePod = false;
                    Type pType = p.GetType();
                    // Walks from the concrete type up to, but not including, Part, so only
                    // subclasses are matched by name.
                    for (Type t = pType; t != null; t = t.BaseType) {
                        if (t.Name == "Part") {
                            break;
                        }
                        else if (t.Name.StartsWith("MuMechJeb")) {
                            isMechJeb = true;
                        }
                        else if (t.Name == "RemoteTech") {
                            isRemoteTech = true;
                        }
                        else if (t.Name == "RemotePod") {
                            isRemotePod = true;
                        }
                    }
                    if (isMechJeb) {
                        haveMuMechJeb = true;
                    }

                    if (p.protoModuleCrew.Count > 0) {
                        haveCrew = true;
                    }

                    if (p.CrewCapacity > 0) {
                        haveSeat = true;
                    }

                    if (p is CommandPod) {
                        haveCommandPod = true;
                    }

                    if (isRemoteTech || isRemotePod) {
                        BindingFlags attr = BindingFlags.Instance | BindingFlags.Public;
                        PropertyInfo radioProperty = pType.GetProperty("inRadioContact", attr);
                        PropertyInfo localProperty = pType.GetProperty("localControl", attr);
                        PropertyInfo delayProperty = pType.GetProperty("controlDelay", attr);

                        try {
                            if (radioProperty != null && localProperty != null && delayProperty != null) {
                                // All three properties must exist before any is read. A failed
                                // cast or getter is swallowed, keeping whatever values were
                                // already set, and later matching parts overwrite the values of
                                // earlier ones.
                                onRemoteControl = !(bool)localProperty.GetValue(p, null);
                                hasRemoteControlRoute = (bool)radioProperty.GetValue(p, null);
                                remoteControlDelay = (double)delayProperty.GetValue(p, null);
                            }
                        }
                        catch {
                        }
                    }

                    mass += p.mass;
                }
            }

            if (haveMuMechJeb) {
                // A MuMechJeb part cancels remote control, so the local rule below decides.
                onRemoteControl = false;
            }

            if (onRemoteControl) {
                controllable = hasRemoteControlRoute && (haveCrew || !haveSeat);
            }
            else {
                // && binds tighter than ||, so this reads: crew aboard, or no crew seats at all
                // and a MuMechJeb or command pod present. A CommandPod with no seats is
                // controllable; a crewable pod left empty is not.
                controllable = haveCrew || !haveSeat && ((haveMuMechJeb || haveCommandPod));
            }

            // Only the active vessel can ever count as controllable.
            controllable = controllable && part.vessel && part.vessel.isActiveVessel;

            if (controllable) {
                if (onRemoteControl) {
                    menuHint = String.Format("RC delay {0:0.0}s", remoteControlDelay);
                }
                else {
                    menuHint = "";
                }
            }
            else {
                // Reasons are checked in a fixed order, so an inactive vessel reports that before
                // any crew or signal problem.
                if (!part.vessel) {
                    menuHint = "No vessel";
                }
                else if (!part.vessel.isActiveVessel) {
                    menuHint = "It's not an active vessel";
                }
                else if (haveSeat && !haveCrew) {
                    menuHint = "No crew";
                }
                else if (onRemoteControl && !hasRemoteControlRoute) {
                    menuHint = "Out of RC";
                }
                else {
                    menuHint = "No control";
                }
            }
        }
    }
}
