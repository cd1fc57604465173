/*
 * Holds the data for one vessel taking part in a resource transfer: the vessel and part, a
 * distance, the resource name with its available amount and capacity, and an offset vector for the
 * transfer beam. Every property reads or writes its backing field directly, with no checks. Any
 * consistency between values such as availableResource and resourceCapacity is left to the code
 * that fills them.
 */
using UnityEngine;

namespace SyveTo.ResourceTransfer {
    public class CleverResourceTransferVessel {
        private Vessel _vessel;
        private Part _part;
        private float _distance;
        private string _resourceName;
        private double _availableResource;
        private double _resourceCapacity;
        private Vector3 _transferBeamOffset;

        public Vessel vessel {
            get {
                return this._vessel;
            }
            set {
                _vessel = value;
            }
        }

        public Part part {
            get {
                return this._part;
            }
            set {
                _part = value;
            }
        }

        public float distance {
            get {
                return this._distance;
            }
            set {
                _distance = value;
            }
        }

        public string resourceName {
            get {
                return this._resourceName;
            }
            set {
                _resourceName = value;
            }
        }

        public double availableResource {
            get {
                return this._availableResource;
            }
            set {
                _availableResource = value;
            }
        }

        public double resourceCapacity {
            get {
                return this._resourceCapacity;
            }
            set {
                _resourceCapacity = value;
            }
        }

        public Vector3 transferBeamOffset {
            get {
                return this._transferBeamOffset;
            }
            set {
                _transferBeamOffset = value;
            }
        }
    }
}
