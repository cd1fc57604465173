/*
 * Holds one snapshot of cart control inputs: four toggle flags, a brake flag and a time value.
 */
using UnityEngine;
using SyveTo.Core;

namespace SyveTo.LegacyCart
{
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
