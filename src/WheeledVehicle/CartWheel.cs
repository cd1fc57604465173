using System;
using UnityEngine;

namespace SyveTo.WheeledVehicle {
	/// <summary>
	/// One wheel of a CartWheelList. Its WheelCollider lives between CreateWheel and DestroyWheel;
	/// deploying and retracting are played out in CheckGroundContact over the owner's deployTime.
	/// </summary>
	public class CartWheel
	{
		private CartWheelList mOwner;
		private Transform     mWheel;
		private Transform     mAnchor;
		private Transform     mLever;
		private WheelCollider mCollider = null;
		private JointSpring   mJoint;
		
		private bool  mHasMotor;
		private bool  mCanSteer;
		private float mMotorTorque = 0;
		private float mBrakeTorque = 0;
		private float mSteerAngle  = 0;
		private float mMass        = 0.1f;
		
		// A negative radius means Initialize has not run yet.
		private float mRadius       = -1;
		private float mSpringLength = 0;
		private float mRotation     = 0;
		
		private Vector3    mForward;
		private Vector3    mUp;
		private Vector3    mRight;
		private Vector3    mRetractedPosition;
		private Quaternion mInitialRotation;
		
		private bool    mLeverRotating = false;
		private Vector3 mLeverOrigin   = Vector3.zero;
		private float   mLeverLength   = 0;
		
		private bool  mInitialized = false;
		private bool  mCreated     = false;
		private bool  mDeploying   = false;
		private bool  mRetracting  = false;
		private float mStartTime   = 0;
		
		public float SteerCoeff = 1;
		
		public CartWheel(CartWheelList owner, Transform wheel, Transform anchor, Transform lever, bool hasMotor, bool canSteer)
		{
			mOwner    = owner;
			mWheel    = wheel;
			mAnchor   = anchor;
			mLever    = lever;
			mHasMotor = hasMotor;
			mCanSteer = canSteer;
			
			// The anchor only marks where the collider sits; its mesh is not shown.
			GameObject.Destroy(mAnchor.renderer);
			mJoint.targetPosition = 0;
			
			// The axes are kept in the parent's space, the space of every localPosition used here.
			mForward = mAnchor.parent.InverseTransformDirection(mAnchor.forward);
			mUp      = mAnchor.parent.InverseTransformDirection(mAnchor.up);
			mRight   = mAnchor.parent.InverseTransformDirection(mAnchor.right);
			
			// Retracted, the anchor stands where it was built; deployed, it comes forward level
			// with the wheel.
			mRetractedPosition = mAnchor.localPosition;
			mAnchor.localPosition = SetCoord(mRetractedPosition, mWheel.localPosition, mForward);
			
			// A lever named "rotating..." swings to follow the wheel at a fixed length; any other
			// lever slides with it.
			if (mLever && mLever.name.StartsWith("rotating")) {
				mLeverRotating = true;
				mLeverOrigin   = mLever.localPosition;
				mLeverLength   = (mWheel.localPosition - mLeverOrigin).magnitude;
			}
			
			mInitialRotation = mWheel.localRotation;
		}
		
		public Vector3 origin {
			get {
				return mAnchor.localPosition;
			}
		}
		
		public Vector3 direction {
			get {
				return mForward;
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
		
		public bool created {
			get {
				return mCollider;
			}
		}
		
		public bool intermediate {
			get {
				return mDeploying || mRetracting;
			}
		}
		
		public void
		Initialize()
		{
			if (mRadius > 0)
				return;
			
			// The spring travel is the anchor-to-wheel distance along up.
			mSpringLength = Vector3.Dot(origin - mWheel.localPosition, mUp);
			
			// The radius is the farthest any vertex lies from the mesh's x axis.
			Mesh mesh = mWheel.GetComponent<MeshFilter>().mesh;
			if (mesh) {
				foreach (Vector3 v in mesh.vertices)
					mRadius = Math.Max(mRadius, v.y * v.y + v.z * v.z);
				mRadius = Mathf.Sqrt(mRadius);
			}
			
			if (mRadius <= 0) {
				Debug.Log("CART: WARNING - failed to determine wheel radius");
				mRadius = 1;
			}
			mInitialized = true;
		}
		
		public float motorTorque {
			get {
				return mMotorTorque;
			}
			
			set {
				// Kept either way, but only a motor wheel passes it to its collider.
				mMotorTorque = value;
				if (mCollider && mHasMotor)
					mCollider.motorTorque = value;
			}
		}
		
		public float brakeTorque {
			get {
				return mBrakeTorque;
			}
			
			set {
				if (value < 0) {
					Debug.Log("CART: WARNING - brakeTorque must be positive");
					return;
				}
				mBrakeTorque = value;
				if (mCollider)
					mCollider.brakeTorque = value;
			}
		}
		
		public float steerAngle {
			get {
				return mSteerAngle;
			}
			
			set {
				mSteerAngle = value;
				if (!mCollider)
					return;
				
				mCollider.steerAngle = mCanSteer ? value * SteerCoeff : 0;
				
				// The wheel's look is rebuilt from its first rotation: turned for steering (as far
				// as steerVisibility shows it), then rolled.
				mWheel.localRotation = mInitialRotation;
				Vector3 steerAxis = mWheel.InverseTransformDirection(mAnchor.up);
				Vector3 rollAxis  = mWheel.InverseTransformDirection(mAnchor.right);
				mWheel.localRotation = mInitialRotation
					* Quaternion.AngleAxis(mOwner.steerVisibility * mCollider.steerAngle, steerAxis)
					* Quaternion.AngleAxis(mRotation, rollAxis);
				
				// rpm * 6 is degrees a second; the roll moves on one physics step each call.
				mRotation += 6 * mCollider.rpm * TimeWarp.fixedDeltaTime;
				while (mRotation > 360)
					mRotation -= 360;
				while (mRotation < -360)
					mRotation += 360;
			}
		}
		
		public void
		Deploy(bool value)
		{
			// No new request while one is being played out.
			if (intermediate)
				return;
			
			if (value) {
				if (!mCollider && mCreated)
					CreateWheel(true);
			} else {
				if (!mCreated)
					ResetPosition();
				
				if (mCollider) {
					mRetracting = true;
					mStartTime  = Time.fixedTime;
				}
			}
		}
		
		public void
		CreateWheel(bool deploy)
		{
			// Marked before the checks below, so that a later Deploy(true) can still create it.
			mCreated = true;
			if (mCollider || mRadius < 0)
				return;
			
			if (deploy)
				ResetPosition();
			
			mCollider = mAnchor.gameObject.AddComponent<WheelCollider>();
			mCollider.radius = mRadius;
			mCollider.mass = mMass;
			mCollider.suspensionSpring = mJoint;
			mCollider.motorTorque = mHasMotor ? mMotorTorque : 0;
			mCollider.brakeTorque = mBrakeTorque;
			mCollider.steerAngle = mCanSteer ? mSteerAngle * SteerCoeff : 0;
			
			WheelFrictionCurve friction = mCollider.forwardFriction;
			friction.stiffness = mOwner.forwardFriction;
			mCollider.forwardFriction = friction;
			friction = mCollider.sidewaysFriction;
			friction.stiffness = mOwner.sidewaysFriction;
			mCollider.sidewaysFriction = friction;
			
			if (deploy) {
				// The travel grows from nothing to the full spring in CheckGroundContact.
				mCollider.suspensionDistance = 0;
				mStartTime = Time.fixedTime;
				mDeploying = true;
			} else {
				mCollider.suspensionDistance = mSpringLength;
			}
		}
		
		public void
		DestroyWheel()
		{
			// Once destroyed here, Deploy(true) does not bring the wheel back.
			mCreated = false;
			if (!mCollider)
				return;
			
			GameObject.Destroy(mCollider);
			mCollider = null;
		}
		
		public bool
		CheckGroundContact()
		{
			if (!mCollider)
				return false;
			
			// The wheel hangs at full travel unless the ground pushes it up.
			bool grounded = false;
			float dist = mCollider.suspensionDistance;
			WheelHit hit;
			
			if (mCollider.GetGroundHit(out hit)) {
				Vector3 ground = mAnchor.InverseTransformPoint(hit.point);
				dist = Math.Min(Math.Max(-(mCollider.radius + ground.y), 0), mCollider.suspensionDistance);
				grounded = true;
			}
			mWheel.localPosition = SetCoord(mWheel.localPosition, origin - dist * mUp, mUp);
			
			if (mDeploying || mRetracting) {
				float t = Ease((Time.fixedTime - mStartTime) / mOwner.deployTime, 7);
				if (mRetracting)
					t = 1 - t;
				
				if (mDeploying && t >= 1) {
					t = 1;
					mDeploying = false;
				} else if (mRetracting && t <= 0) {
					// Retracted: the collider goes, but the wheel stays created for a redeploy.
					mRetracting = false;
					DestroyWheel();
					mCreated = true;
					ResetPosition();
					return grounded;
				}
				
				mCollider.suspensionDistance = mSpringLength * t;
				mWheel.localPosition = SetCoord(mWheel.localPosition, Vector3.Lerp(mRetractedPosition, origin, t), mForward);
			}
			
			MoveLever();
			return grounded;
		}
		
		private void
		ResetPosition()
		{
			if (!mInitialized)
				return;
			
			// Back onto the retracted position, keeping the wheel's place along its axle.
			mWheel.localPosition = SetCoord(mRetractedPosition, mWheel.localPosition, mRight);
			MoveLever();
		}
		
		private void
		MoveLever()
		{
			if (!mLever)
				return;
			
			if (!mLeverRotating) {
				mLever.localPosition = mWheel.localPosition;
				return;
			}
			
			// The lever points at the wheel from its length away; its up is flipped when it faces
			// the other way from the anchor.
			Vector3 toWheel = mWheel.localPosition - mLeverOrigin;
			Vector3 up = Vector3.Dot(mLever.up, mAnchor.up) > 0 ? Vector3.up : -Vector3.up;
			mLever.localRotation = Quaternion.LookRotation(toWheel, up);
			mLever.localPosition = mWheel.localPosition - mLeverLength * toWheel.normalized;
		}
		
		/// <summary>
		/// v moved along axis until its coordinate on that axis is target's.
		/// </summary>
		private static Vector3
		SetCoord(Vector3 v, Vector3 target, Vector3 axis)
		{
			return v + Vector3.Project(target - v, axis);
		}
		
		/// <summary>
		/// Slow at both ends, fast in the middle: 0 gives 0, 0.5 gives 0.5, 1 gives 1.
		/// </summary>
		private static float
		Ease(float t, float b)
		{
			t = Mathf.Clamp01(t) * 2;
			if (t < 1)
				return 0.5f - (b - Mathf.Pow(b, t)) / (b - 1) / 2;
			return 0.5f + (b - Mathf.Pow(b, 2 - t)) / (b - 1) / 2;
		}
	}
}
