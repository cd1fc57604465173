/*
 * On each Update call, recomputes whether the vessel holding a part can be driven, and why not
 * when it can't. It walks every part of the vessel, summing mass and recognising autopilot and
 * remote-control parts by the names in their class hierarchy. Remote-control status is read
 * through reflection. The collected flags then decide controllable and a short menuHint text.
 */
using System;
using System.Reflection;
using UnityEngine;
using KSP;

namespace SyveTo.WheeledVehicle {
	public class CartVesselState
	{
		public bool controllable = false;
		public float mass = 0.0f;
		public bool onRemoteControl = false;
		public bool hasRemoteControlRoute = false;
		public double remoteControlDelay = 0.0;
		public string menuHint;

		public void
		Update(Part part)
		{
			// Outputs are reset first, so a null part leaves them false or zero, while menuHint
			// keeps its previous text.
			mass = 0.0f;
			onRemoteControl = false;
			hasRemoteControlRoute = false;
			remoteControlDelay = 0.0;
			controllable = false;

			if (!part)
				return;

			bool hasAutoPilot = false;
			bool hasCommandPod = false;
			bool hasCrewCapacity = false;
			bool hasCrew = false;
			
			if (part.vessel) {
				foreach (Part p in part.vessel.parts) {
					bool isAutoPilot = false;
					bool isRemoteControlPart = false;
					bool isRemotePod = false;
					
					Type type = p.GetType();
					// Walks from the part's runtime class up to Part, so only subclass names are
					// checked.
					for (Type t = type; null != t; t = t.BaseType) {
						if (t.Name == "Part")
							break;
						
						if (t.Name.StartsWith("MuMechJeb"))
							isAutoPilot = true;
						else if (t.Name == "RemoteTech")
							isRemoteControlPart = true;
						else if (t.Name == "RemotePod")
							isRemotePod = true;
					}
					
					if (isAutoPilot)
						hasAutoPilot = true;
					
					if (0 < p.protoModuleCrew.Count)
						hasCrew = true;
					
					if (0 < p.CrewCapacity)
						hasCrewCapacity = true;
					
					if (p is CommandPod)
						hasCommandPod = true;
					
					// The properties are read from the part's runtime type. If any is missing
					// nothing is read, a failing read is ignored, and with several such parts the
					// last one read wins.
					if (isRemoteControlPart || isRemotePod) {
						const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
						
						PropertyInfo inRadioContact = type.GetProperty("inRadioContact", flags);
						PropertyInfo localControl = type.GetProperty("localControl", flags);
						PropertyInfo controlDelay = type.GetProperty("controlDelay", flags);
						
						try {
							if (inRadioContact != null && localControl != null && controlDelay != null) {
								onRemoteControl = !(bool)localControl.GetValue(p, null);
								hasRemoteControlRoute = (bool)inRadioContact.GetValue(p, null);
								remoteControlDelay = (double)controlDelay.GetValue(p, null);
							}
						} catch {
							// ignored
						}
					}
					
					mass += p.mass;
				}
			}
			
			// An autopilot part overrides remote control, so the vessel is judged as locally
			// controlled.
			if (hasAutoPilot)
				onRemoteControl = false;
			
			// Under remote control a route is needed, plus crew unless no part has crew capacity.
			// Locally, crew is enough; otherwise an autopilot or CommandPod works only when no
			// part has crew capacity.
			if (onRemoteControl) {
				controllable = hasRemoteControlRoute && (hasCrew || !hasCrewCapacity);
			} else {
				controllable = hasCrew || ((hasAutoPilot || hasCommandPod) && !hasCrewCapacity);
			}

			// Any result also needs the vessel to exist and be the active vessel.
			controllable = controllable && part.vessel && part.vessel.isActiveVessel;
			
			if (controllable) {
				menuHint = onRemoteControl ? string.Format ("RC delay {0:0.0}s", remoteControlDelay) : "";
			} else {
				// Reasons are tested in this order, so the first one that applies is shown.
				if (!part.vessel)
					menuHint = "No vessel";
				else if (!part.vessel.isActiveVessel)
					menuHint = "It's not an active vessel";
				else if (hasCrewCapacity && !hasCrew)
					menuHint = "No crew";
				else if (onRemoteControl && !hasRemoteControlRoute)
					menuHint = "Out of RC";
				else
					menuHint = "No control";
			}
		}
	}
}
