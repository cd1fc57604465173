/*
 * Holds a vehicle's wheels and applies settings to all of them together. Initialize, called after
 * the list is filled, derives the mean wheel direction and a steering share for each wheel, then
 * initializes and deploys each wheel. CreateWheels and DestroyWheels toggle wheel creation, and
 * the deployed setter starts deploying or retracting. FixedUpdate pushes the same torques and
 * steering angle to every wheel each physics step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SyveTo.WheeledVehicle {
	public class CartWheelList : List<CartWheel> {
		public float steerVisibility = 1;
		public float deployTime = 0.5f;
		public float forwardFriction = 1;
		public float sidewaysFriction = 1;
		
		private bool  mCreated    = false;
		private bool  mDeployed   = false;
		private bool  mHasMotor   = false;
		private bool  mCanSteer   = false;
		
		private Vector3 mDirection = Vector3.zero;
		
		public void
		Initialize()
		{
			// c becomes the centroid of the wheel origins, or zero for an empty list.
			Vector3 c = Vector3.zero;

			foreach (CartWheel wheel in this)
				c += wheel.origin;
			
			if (Count > 0)
				c /= Count;
			else
				c = Vector3.zero;
			
			mDirection = Vector3.zero;
			float max  = 0;
			
			foreach (CartWheel wheel in this) {
				// s is how far a wheel sits ahead of or behind the centroid along its own
				// direction; max keeps the largest.
				float s = Mathf.Abs (Vector3.Dot (wheel.origin - c, wheel.direction));
				
				if (s > max)
					max = s;
				
				mDirection += wheel.direction;
			}
			
			// Unity normalizes a zero vector to zero, which happens with no wheels or with
			// directions that cancel.
			mDirection.Normalize();
			
			// SteerCoeff lies in [-1, 1]: wheels 2 ahead and 2 behind the centroid get 1 and -1,
			// and a central wheel gets 0. When max is 0, the coefficients are left as they were.
			if (max > 0) {
				foreach (CartWheel wheel in this) {
					wheel.SteerCoeff = Vector3.Dot (wheel.origin - c, wheel.direction) / max;			
				}
			}
			
			foreach (CartWheel wheel in this) {
				wheel.Initialize();
				// These flags are only ever set true, never cleared.
				if (wheel.canSteer)
					mCanSteer = true;
				if (wheel.hasMotor)
					mHasMotor = true;
			}
			
			foreach (CartWheel wheel in this)
				wheel.Deploy(mDeployed);
		}
		
		public void
		CreateWheels(bool deploy)
		{
			if (mCreated)
				return;
			
			foreach (CartWheel w in this)
				w.CreateWheel(deploy);
			
			// An empty list stays not created, so a later call can still create wheels.
			mCreated = (Count > 0);
		}
		
		public void
		DestroyWheels()
		{
			if (!mCreated)
				return;
		
			mCreated = false;
			
			foreach (CartWheel w in this)
				w.DestroyWheel();
		}
		
		public bool deployed {
			get {
				return mDeployed;
			}
			
			set {
				bool wheelCreated = false;
				bool intermediate = false;
				
				foreach (CartWheel w in this) {
					if (w.created)
						wheelCreated = true;
					
					if (w.intermediate)
						intermediate = true;
				}
				
				// A request applies only if it differs from whether any wheel exists and no wheel
				// is mid-transition. For example, setting true while wheels exist does nothing.
				if (value != wheelCreated && !intermediate) {
					mDeployed = value;
					
					foreach (CartWheel w in this)
						w.Deploy(mDeployed);
				}
			}
		}
		
		public bool
		wheelsCreated {
			get {
				foreach (CartWheel w in this) {
					if (w.created)
						return true;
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

		public void
		FixedUpdate (float motorTorque, float brakingTorque, float steeringAngle, out bool grounded)
		{
			// Every wheel is checked, and grounded is true if at least one reports ground contact.
			grounded = false;
			foreach (CartWheel wheel in this) {
				wheel.motorTorque = motorTorque;
				wheel.brakeTorque = brakingTorque;
				wheel.steerAngle = steeringAngle;
				
				if (wheel.CheckGroundContact())
					grounded = true;
			}
		}
	}
}
