/*
 * Data holder for one named engine group: its active flag, its throttle, and copies of both from
 * the previous GUI pass. The controller fills name, active and throttle from an engine module. It
 * compares the last values with the current ones to tell when the user changed something.
 */
using System;
using KSP;
using UnityEngine;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Random = System.Random;
using Font = UnityEngine.Font;
using Vector3 = UnityEngine.Vector3;
using SyveTo;
using SyveTo.Core;

namespace SyveTo.EngineController {
    public class CleverEngineGroup {
        private string _name;
        public string name {
            get { return _name; }
            set { _name = value; }
        }
        private bool _active;
        public bool active {
            get { return _active; }
            set { _active = value; }
        }
        private bool _lastActive;
        public bool lastActive {
            get { return _lastActive; }
            set { _lastActive = value; }
        }
        private float _throttle;
        public float throttle {
            get { return _throttle; }
            set { _throttle = value; }
        }
        private float _lastThrottle;
        public float lastThrottle {
            get { return _lastThrottle; }
            set { _lastThrottle = value; }
        }
    }
}
