/*
 * A part module whose right-click event arms or disarms a fuse. Once the fuse has run longer than
 * fuseTime seconds, each physics step explodes the vessel's parts that the filter below selects.
 */
using System.Linq;
using UnityEngine;

namespace SyveTo.Misc {
    class ModuleCleverSelfDestruct : PartModule {
        [KSPField]
        public float fuseTime = 5f;

        public bool fuseActive = false;
        private float fuseTimer;

        private void FixedUpdate() {
            if (fuseActive && Time.time - fuseTimer > fuseTime) {
                // Only parts whose protoModuleCrew list has a capacity of zero or less are
                // exploded.
                foreach (Part p in vessel.parts.Where(p => p.protoModuleCrew.Capacity <= 0)) {
                    p.explode();
                }
            }
        }

        [KSPEvent(guiActive = true, guiName = "Self Destruct")]
        public void SelfDestruct()
        {
            if (fuseActive) {
                Events["SelfDestruct"].guiName = "Self Destruct";
                fuseActive = false;
                fuseTimer = 0;
            }
            else {
                Events["SelfDestruct"].guiName = "Stop Self Destruct";
                fuseActive = true;
                fuseTimer = Time.time;
            }
        }
    }
}
