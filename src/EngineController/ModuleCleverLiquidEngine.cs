/*
 * Scales a liquid-fuel part's thrust and heat to the throttle and on/off state of a named engine
 * group that arrives as an event. OnStart copies the part's maxThrust, minThrust and
 * heatProduction into working fields and into orig fields. UpdateEngineGroup recomputes the
 * working values from the orig ones when the group name matches, then UpdateEngineThrust writes
 * them back to the part. After the first event, OnFixedUpdate turns off the part's "active"
 * effects whenever the engine is inactive or its thrust is at the floor.
 */
using UnityEngine;

namespace SyveTo.EngineController
{
    public class ModuleCleverLiquidEngine : PartModule 
    {
		[KSPField] public bool debug = false;
        [KSPField] public string engineGroup = "default";
        [KSPField] public bool engineActive = false;
        /// <summary>
        /// Read as a percentage: every formula divides it by 100.
        /// </summary>
        [KSPField] public float engineThrottle = 0.0f;


        /// <summary>
        /// Values last written to, or read from, the part.
        /// </summary>
        private float maxThrust;
        private float minThrust;
        private float heatProduction;

        /// <summary>
        /// Baseline captured once in OnStart; every recomputation starts from these, so repeated
        /// events never compound.
        /// </summary>
        private float origMaxThrust;
        private float origMinThrust;
        private float origHeatProduction;

        /// <summary>
        /// Small offset added to maxThrust, and the threshold UpdateEngineFX uses to treat thrust
        /// as zero.
        /// </summary>
        public float minValue = 0.00000001f; 

        /// <summary>
        /// Stays false until the first UpdateEngineGroup event, so OnFixedUpdate does nothing
        /// before then.
        /// </summary>
        public bool controlled = false;


        // Update
        void Update()
        {
        }

        void FixedUpdate()
        {
        }

	    // on awake
        public override void OnAwake() 
        {

        }


        // on start
        public override void OnStart(StartState state) 
        {
            SyveTo.Core.Logger.Debug(debug, "CleverLiquidEngine.OnStart");
        	
            // The part must be a LiquidFuelEngine, or this cast throws.
            LiquidFuelEngine engine = (LiquidFuelEngine)part;

            maxThrust = engine.maxThrust;
            minThrust = engine.minThrust;
            heatProduction = engine.heatProduction;

            origMaxThrust = engine.maxThrust;
            origMinThrust = engine.minThrust;
            origHeatProduction = engine.heatProduction;


            SyveTo.Core.Logger.Debug(debug, "maxThrust", maxThrust.ToString());
            SyveTo.Core.Logger.Debug(debug, "minThrust", minThrust.ToString());
            SyveTo.Core.Logger.Debug(debug, "heatProduction", heatProduction.ToString());
            SyveTo.Core.Logger.Debug(debug, "origMaxThrust", origMaxThrust.ToString());
            SyveTo.Core.Logger.Debug(debug, "origMinThrust", origMinThrust.ToString());
            SyveTo.Core.Logger.Debug(debug, "origHeatProduction", origHeatProduction.ToString());
        }
        
        // on update
        public override void OnUpdate() 
        {

        }

        // on fixed update
        public override void OnFixedUpdate() 
        {      
            if (controlled)
            {
                UpdateEngineFX();
            }            
        }


	    // on save
        public override void OnSave(ConfigNode node) 
        {

        }


	    // on load
        public override void OnLoad(ConfigNode node) 
        {

        }


        [KSPEvent]
        public void UpdateEngineGroup(BaseEventData data) 
        {
            // Set before the name check, so an event for any group turns on effect handling.
            controlled = true;

            CleverEngineGroup engineGroup = (CleverEngineGroup)data.Get("engineGroup");

            // Only events for this part's group change the working values.
            if (engineGroup.name == this.engineGroup)
            {
                SyveTo.Core.Logger.Debug(debug, "UpdateEngineGroup", "CleverLiquidEngine");
                
                if (engineGroup.active == true)
                {
                    engineActive = true;
                    engineThrottle = engineGroup.throttle;
                    // Interpolates between the original minimum and maximum: origMin 0, origMax
                    // 200, throttle 50 gives 100.00000001, which rounds to 100 as a float;
                    // throttle 0 gives exactly minValue.
                    maxThrust = minValue + origMinThrust + (origMaxThrust - origMinThrust) * engineThrottle / 100f;
                    minThrust = origMinThrust;
                    // Heat scales linearly with throttle: 400 at throttle 50 gives 200.
                    heatProduction = origHeatProduction * engineThrottle / 100f;
                    LogStatus();
                }
                else
                {
                    engineActive = false;
                    engineThrottle = engineGroup.throttle;
                    // An inactive group leaves only the minimum thrust plus the offset, and heat
                    // drops to the offset.
                    maxThrust = minValue + origMinThrust;
                    minThrust = origMinThrust;
                    heatProduction = minValue;
                    LogStatus();
                }

                SyveTo.Core.Logger.Debug(debug, "engineActive", engineActive.ToString());
                SyveTo.Core.Logger.Debug(debug, "engineThrottle", engineThrottle.ToString());
                SyveTo.Core.Logger.Debug(debug, "maxThrust", maxThrust.ToString());
                SyveTo.Core.Logger.Debug(debug, "minThrust", minThrust.ToString());
                SyveTo.Core.Logger.Debug(debug, "heatProduction", heatProduction.ToString());
            }

            // Runs for every event, matching or not; without a match it rewrites the unchanged
            // working values.
            UpdateEngineThrust();
        }

        private void UpdateEngineThrust()
        {
            SyveTo.Core.Logger.Debug(debug, "UpdateEngineThrust", "CleverLiquidEngine");

            LiquidFuelEngine engine = (LiquidFuelEngine)part;

            engine.maxThrust = maxThrust;
            engine.minThrust = minThrust;
            engine.heatProduction = heatProduction;

            SyveTo.Core.Logger.Debug(debug, "maxThrust", engine.maxThrust.ToString());
            SyveTo.Core.Logger.Debug(debug, "minThrust", engine.minThrust.ToString());
            SyveTo.Core.Logger.Debug(debug, "heatProduction", engine.heatProduction.ToString());
        }

        private void UpdateEngineFX()
        {
            // With origMinThrust 0, an inactive group or throttle 0 leaves maxThrust equal to
            // minValue, so the effects are switched off.
            if (engineActive == false || maxThrust <= minValue)
            {
                part.findFxGroup("active").setActive(false);
            }
        }

        private void LogStatus()
        {
            SyveTo.Core.Logger.Debug(debug, "EngineGroup:[" + engineGroup + "] Active:[" + engineActive + "] Throttle:["+engineThrottle.ToString()+"]");
        }

    }
}
