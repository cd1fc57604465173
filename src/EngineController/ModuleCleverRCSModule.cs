/*
 * Scales an RCS part's six thruster powers and its fuel consumption from a shared engine group's
 * throttle. OnStart copies the w component of thrustVector0 to thrustVector5 into both an original
 * and a working array, and records fuelConsumption. Each UpdateEngineGroup event naming this
 * module's engineGroup rebuilds the working values from the originals and pushes them to the part
 * through UpdateEngineThrust. Once any group event has arrived, Unity's FixedUpdate switches off
 * the effect group of each thruster whose power is zero, or of all six while the group is
 * inactive.
 */
using UnityEngine;

namespace SyveTo.EngineController
{
	public class ModuleCleverRCSModule : PartModule {

		[KSPField]
		public bool debug = false;

		[KSPField]
		public string engineGroup = "default";

        [KSPField]
        public bool engineActive = false;

        [KSPField]
        public float engineThrottle = 0;

        public float minValue = 0.00000001f;

        /// <summary>
        /// Index i matches thrustVector i and effect group rcsGroup i. Both arrays are created only
        /// in OnStart, so OnStart must run before UpdateEngineGroup.
        /// </summary>
        private float[] thrusterPowers;
        private float[] origThrusterPowers;
        private float fuelConsumption;
        private float origFuelConsumption;

        public bool controlled = false;

        private void Update() {
		}

        private void FixedUpdate() {
            if (controlled)
            {
                UpdateEngineFX();
            }
		}

		public override void OnAwake() {
		}

		public override void OnStart(PartModule.StartState state) {
            SyveTo.Core.Logger.Debug(debug, "CleverRCSModule.OnStart");
            
			RCSModule myPart = (RCSModule) part;

            origThrusterPowers = new float[6];
            origThrusterPowers[0] = myPart.thrustVector0.w;
            origThrusterPowers[1] = myPart.thrustVector1.w;
            origThrusterPowers[2] = myPart.thrustVector2.w;
            origThrusterPowers[3] = myPart.thrustVector3.w;
            origThrusterPowers[4] = myPart.thrustVector4.w;
            origThrusterPowers[5] = myPart.thrustVector5.w;

            thrusterPowers = new float[6];
            thrusterPowers[0] = myPart.thrustVector0.w;
            thrusterPowers[1] = myPart.thrustVector1.w;
            thrusterPowers[2] = myPart.thrustVector2.w;
            thrusterPowers[3] = myPart.thrustVector3.w;
            thrusterPowers[4] = myPart.thrustVector4.w;
            thrusterPowers[5] = myPart.thrustVector5.w;

            fuelConsumption = myPart.fuelConsumption;
            origFuelConsumption = myPart.fuelConsumption;

            for (int i = 0; i < 6; i++)
            {
                SyveTo.Core.Logger.Debug(debug, "thrusterPowers[" + i + "]", thrusterPowers[i].ToString());
            }
            SyveTo.Core.Logger.Debug(debug, "fuelConsumption", fuelConsumption.ToString());
		}

		public override void OnUpdate() {
		}

		public override void OnFixedUpdate() {
		}

		public override void OnSave(ConfigNode node) {
		}

		public override void OnLoad(ConfigNode node) {
		}

        [KSPEvent]
        public void UpdateEngineGroup(BaseEventData data) {
            // Set before the name check, so events for any group turn on the effects handling in
            // FixedUpdate.
            controlled = true;
            CleverEngineGroup myEngineGroup = (CleverEngineGroup) data.Get("engineGroup");
            if (myEngineGroup.name == engineGroup) {
                SyveTo.Core.Logger.Debug(debug, "UpdateEngineGroup", "CleverRCSModule");

                if (myEngineGroup.active) {
                    // set our variables to those of the engine group
                    engineActive = true;
                    engineThrottle = myEngineGroup.throttle;
                    // set the thrust vectors
                    for (int i = 0; i < 6; i++)
                    {
                        SyveTo.Core.Logger.Debug(debug, "origThrusterPowers[" + i + "]", origThrusterPowers[i].ToString());
                        // Throttle is a percentage of the original power: an original thruster
                        // power of 2 at throttle 25 gives 2 × 25 / 100 = 0.5. Fuel consumption
                        // scales the same way.
                        thrusterPowers[i] = origThrusterPowers[i] * engineThrottle / 100;
                    }
                    fuelConsumption = origFuelConsumption * engineThrottle / 100;
                    LogStatus();
                }
                else
                {
                    // Inactive group: every thruster and the fuel consumption go to exactly zero,
                    // which UpdateEngineFX treats as off.
                    engineActive = false;
                    engineThrottle = myEngineGroup.throttle;
                    for (int i = 0; i < 6; i++)
                    {
                        thrusterPowers[i] = 0;
                    }
                    fuelConsumption = 0;
                    LogStatus();
                }
                for (int i = 0; i < 6; i++)
                {
                    SyveTo.Core.Logger.Debug(debug, "thrusterPowers[" + i + "]", thrusterPowers[i].ToString());
                }
                SyveTo.Core.Logger.Debug(debug, "fuelConsumption", fuelConsumption.ToString());
                // Unlike the atmospheric module, the part is updated only when the group name
                // matches.
                UpdateEngineThrust();
            }
        }

        private void UpdateEngineThrust() {
            RCSModule myPart = (RCSModule) part;

            for (int i = 0; i < 6; i++)
            {
                // Writes into the part's thrusterPowers array using the same six indices as this
                // module's array.
                myPart.thrusterPowers[i] = thrusterPowers[i];
            }
            myPart.fuelConsumption = fuelConsumption;
        }

        private void UpdateEngineFX() {
            // turn off FXs of individual thrusters when throttled down.
            if (!engineActive || thrusterPowers[0] == 0) part.findFxGroup("rcsGroup0").setActive(false);
            if (!engineActive || thrusterPowers[1] == 0) part.findFxGroup("rcsGroup1").setActive(false);
            if (!engineActive || thrusterPowers[2] == 0) part.findFxGroup("rcsGroup2").setActive(false);
            if (!engineActive || thrusterPowers[3] == 0) part.findFxGroup("rcsGroup3").setActive(false);
            if (!engineActive || thrusterPowers[4] == 0) part.findFxGroup("rcsGroup4").setActive(false);
            if (!engineActive || thrusterPowers[5] == 0) part.findFxGroup("rcsGroup5").setActive(false);
        }

        private void LogStatus() {
            SyveTo.Core.Logger.Debug(debug, "EngineGroup:[" + engineGroup +
                                        "] Active:[" + engineActive +
                                        "] Throttle:[" + engineThrottle + "]");
        }

    }
}
