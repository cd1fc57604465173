/*
 * Manages a set of CartWheel objects as one unit. Initialize averages the wheel origins into a
 * centre and gives each wheel a steering coefficient from its offset along its own direction. It
 * also sums the directions, notes whether any wheel can steer or has a motor, and deploys every
 * wheel to the stored state. CreateWheels and DestroyWheels are guarded by a created flag, and
 * FixedUpdate pushes the same torques and steering angle to every wheel each physics step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SyveTo.LegacyCart {
    /// <summary>
    /// Simplifies the use of Wheel Colliders in KSP environment
    /// </summary>
    public class CartWheelList : List<CartWheel> {
        public float steerVisibility = 1f;
        public float deployTime = 0.5f;

        public float forwardFriction = 1f;
        public float sidewaysFriction = 1f;

        private bool mCreated = false;
        private bool mDeployed = false;
        private bool mHasMotor = false;
        private bool mCanSteer = false;
        private Vector3 mDirection = Vector3.zero;

        public void Initialize() {
            Vector3 center = Vector3.zero;
            foreach (CartWheel wheel in this) {
                center += wheel.origin;
            }
            if (Count > 0) {
                // An empty list keeps a zero centre instead of dividing by zero.
                center /= this.Count;
            }
            else {
                center = Vector3.zero;
            }

            mDirection = Vector3.zero;
            float size = 0;
            foreach (CartWheel wheel in this) {
                float s = Mathf.Abs(Vector3.Dot(wheel.origin - center, wheel.direction));
                if (s > size) {
                    size = s;
                }

                mDirection += wheel.direction;
            }

            // Normalize leaves a near-zero vector at zero, so an empty list or directions that
            // cancel out give a zero direction.
            mDirection.Normalize();

            if (size > 0) {
                foreach (CartWheel wheel in this) {
                    // Coefficients fall in -1 to 1, scaled by the largest offset: wheels at
                    // offsets +2 and -2 along their direction from the centre get 1 and -1, and
                    // one at 0 gets 0. If every offset is zero, the coefficients are left
                    // untouched.
                    wheel.SteerCoeff = Vector3.Dot(wheel.origin - center, wheel.direction) / size;
                }
            }

            foreach (CartWheel wheel in this) {
                wheel.Initialize();
                if (wheel.canSteer) mCanSteer = true;
                if (wheel.hasMotor) mHasMotor = true;
            }

            foreach (CartWheel wheel in this) {
                wheel.Deploy(mDeployed);
            }
        }

        public void CreateWheels(bool deploy) {
            if (!mCreated) {
                foreach (CartWheel wheel in this) {
                    wheel.CreateWheel(deploy);
                }


                // A list with no wheels stays marked as not created, so a later call tries again.
                mCreated = Count > 0;
            }
        }

        public void DestroyWheels() {
            if (mCreated) {
                mCreated = false;
                foreach (CartWheel wheel in this) {
                    wheel.DestroyWheel();
                }
            }
        }

        public bool deployed {
            get {
                return mDeployed;
            }
            set {
                bool wheelCreated = false;
                bool intermediate = false;

                foreach (CartWheel wheel in this) {
                    if (wheel.created) wheelCreated = true;
                    if (wheel.intermediate) intermediate = true;
                }

                // A change applies only when the requested state differs from whether any wheel
                // currently exists and no wheel is mid-transition. Otherwise the request is
                // dropped.
                if (value != wheelCreated && !intermediate) {
                    mDeployed = value;
                    foreach (CartWheel wheel in this) {
                        wheel.Deploy(mDeployed);
                    }
                }
            }
        }

        public bool wheelsCreated {
            get {
                foreach (CartWheel wheel in this) {
                    if (wheel.created) return true;
                }
                return false;
            }
        }

        public Vector3 direction {
            get {
                return mDirection;
            }
        }

        public bool created {
            get {
                return mCreated;
            }
        }

        public bool hasMotor {
            get {
                return mHasMotor;
            }
        }

        public bool canSteer {
            get {
                return mCanSteer;
            }
        }

        //NOTE: this function needs to be called in the vehicle's FixedUpdate function,
        //      or else it will glitch!
        public void FixedUpdate(float motorTorque, float brakingTorque, float steeringAngle, out bool grounded) {
            grounded = false;
            foreach (CartWheel wheel in this) {
                wheel.motorTorque = motorTorque;
                wheel.brakeTorque = brakingTorque;
                wheel.steerAngle = steeringAngle;
                // Every wheel gets the same motor, brake and steering values; grounded becomes
                // true if any wheel reports ground contact.
                if (wheel.CheckGroundContact())
                    grounded = true;
            }
        }
    }
}
