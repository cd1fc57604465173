/*
 * Scales an atmospheric engine part's power and heat from a shared engine group's throttle.
 * OnStart copies the part's maximumEnginePower, stallThreshold and heatProduction into orig*
 * fields. Each UpdateEngineGroup event whose group name matches this module's engineGroup
 * recomputes working copies from those values, and UpdateEngineThrust writes the power and heat
 * copies back onto the part. The first such event also sets controlled; from then on OnFixedUpdate
 * switches off the part's "active" effect group while the engine is inactive or powered down.
 */
using UnityEngine;

namespace SyveTo.EngineController
{
	public class ModuleCleverAtmosphericEngine : PartModule {

        [KSPField]
        public bool debug = false;

		[KSPField]
		public string engineGroup = "default";

        [KSPField]
        public bool engineActive = false;

        [KSPField]
        public float engineThrottle = 0;

        /// <summary>
        /// Small positive amount added to the computed power in both branches and used as the
        /// inactive heat, so neither value is exactly zero even when the stall threshold is zero.
        /// </summary>
        public float minValue = 0.00000001f;

        float maximumEnginePower;
        float stallThreshold;
        float heatProduction;
        float origMaximumEnginePower;
        float origStallThreshold;
        float origHeatProduction;

        public bool controlled = false;

        private void Update() {
		}

        private void FixedUpdate() {
        }

		public override void OnAwake() {
		}

		public override void OnStart(PartModule.StartState state) {
            SyveTo.Core.Logger.Debug(debug, "CleverAtmosphericEngine.OnStart");

			// The hard cast expects this module to sit on an AtmosphericEngine part; on any other
			// part type it throws InvalidCastException.
			AtmosphericEngine myPart = (AtmosphericEngine) part;

            maximumEnginePower = myPart.maximumEnginePower;
            stallThreshold = myPart.stallThreshold;
            heatProduction = myPart.heatProduction;
            // The orig* values are read only here and are the base that every later throttle
            // change scales from, so the part's own fields can be overwritten without losing them.
            origMaximumEnginePower = myPart.maximumEnginePower;
            origStallThreshold = myPart.stallThreshold;
            origHeatProduction = myPart.heatProduction;

            SyveTo.Core.Logger.Debug(debug, "maximumEnginePower", maximumEnginePower.ToString());
            SyveTo.Core.Logger.Debug(debug, "stallThreshold", stallThreshold.ToString());
            SyveTo.Core.Logger.Debug(debug, "heatProduction", heatProduction.ToString());
            SyveTo.Core.Logger.Debug(debug, "origMaximumEnginePower", origMaximumEnginePower.ToString());
            SyveTo.Core.Logger.Debug(debug, "origStallThreshold", origStallThreshold.ToString());
            SyveTo.Core.Logger.Debug(debug, "origHeatProduction", origHeatProduction.ToString());
		}

		public override void OnUpdate() {
		}

		public override void OnFixedUpdate() {
            if (controlled)
            {
                UpdateEngineFX();
            }
		}

		public override void OnSave(ConfigNode node) {
		}

		public override void OnLoad(ConfigNode node) {
		}

        [KSPEvent]
        public void UpdateEngineGroup(BaseEventData data) {
            // Set before the name check, so an event for any group, even another one, turns on the
            // effects handling in OnFixedUpdate.
            controlled = true;
            CleverEngineGroup myEngineGroup = (CleverEngineGroup) data.Get("engineGroup");
            if (myEngineGroup.name == engineGroup) {
                SyveTo.Core.Logger.Debug(debug, "UpdateEngineGroup", "CleverAtmosphericEngine");

                if (myEngineGroup.active) {
                    // set our variables to those of the engine group
                    engineActive = true;
                    engineThrottle = myEngineGroup.throttle;
                    // Throttle is treated as a percentage of the span between stall threshold and
                    // original maximum. With origStallThreshold 20, origMaximumEnginePower 100 and
                    // throttle 50, power becomes 20 + 80 × 50 / 100 = 60 plus minValue, and heat
                    // becomes half of origHeatProduction.
                    maximumEnginePower = minValue + origStallThreshold + (origMaximumEnginePower - origStallThreshold) * engineThrottle / 100;
                    stallThreshold = origStallThreshold;
                    heatProduction = origHeatProduction * engineThrottle / 100;
                    LogStatus();
                }
                else {
                    engineActive = false;
                    engineThrottle = myEngineGroup.throttle;
                    // Inactive group: power drops to just above the original stall threshold and
                    // heat to minValue, while the throttle is still copied so it can be logged.
                    maximumEnginePower = minValue + origStallThreshold;
                    stallThreshold = origStallThreshold;
                    heatProduction = minValue;
                    LogStatus();
                }
                SyveTo.Core.Logger.Debug(debug, "engineActive", engineActive.ToString());
                SyveTo.Core.Logger.Debug(debug, "engineThrottle", engineThrottle.ToString());
                SyveTo.Core.Logger.Debug(debug, "maximumEnginePower", maximumEnginePower.ToString());
                SyveTo.Core.Logger.Debug(debug, "stallThreshold", stallThreshold.ToString());
                SyveTo.Core.Logger.Debug(debug, "heatProduction", heatProduction.ToString());
            }
            // Runs whether or not the group name matched, so a non-matching event re-applies the
            // current working values to the part.
            UpdateEngineThrust();
        }

        private void UpdateEngineThrust() {
            SyveTo.Core.Logger.Debug(debug, "UpdateEngineThrust", "CleverAtmosphericEngine");
			AtmosphericEngine myPart = (AtmosphericEngine) part;

            // Only power and heat are written back; the working stallThreshold stays in this
            // module.
            myPart.maximumEnginePower = maximumEnginePower;
            myPart.heatProduction = heatProduction;
            SyveTo.Core.Logger.Debug(debug, "maximumEnginePower", myPart.maximumEnginePower.ToString());
            SyveTo.Core.Logger.Debug(debug, "heatProduction", myPart.heatProduction.ToString());
        }

        private void UpdateEngineFX() {
            // turn off FXs of individual thrusters when throttled down.
            if (!engineActive || maximumEnginePower <= minValue) part.findFxGroup("active").setActive(false);
        }

        private void LogStatus() {
            SyveTo.Core.Logger.Debug(debug, "EngineGroup:[" + engineGroup +
                                        "] Active:[" + engineActive +
                                        "] Throttle:[" + engineThrottle + "]");
        }
    }
}
