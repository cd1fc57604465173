using UnityEngine;
using SyveTo.Core;

namespace SyveTo.WheeledVehicle
{
    /// <summary>
    /// Declared apart from SyveTo.LegacyCart.CartControlState; the two are distinct types.
    /// </summary>
    public struct CartControlState
    {
        public bool toggleLights;
        public bool toggleHandbrake;
        public bool toggleWheels;
        public bool toggleCruise;
        public bool brake;

        public double time;
    }
}
