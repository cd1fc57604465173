/*
 * Drives one cart wheel: it holds suspension, torque, steering and friction settings, adds or
 * removes a Unity WheelCollider on the anchor transform, and moves the visible wheel and optional
 * lever to match. Initialize must run first to measure radius and spring length, since CreateWheel
 * builds nothing while the radius is still negative. Setters store their value and push it to the
 * collider only while one exists, and CreateWheel copies every stored value in. Deploy and retract
 * animate over the owner's deployTime, advanced by calls to CheckGroundContact, which also places
 * the wheel from the ground hit.
 */
using System;
using UnityEngine;

namespace SyveTo.LegacyCart
{
    public class CartWheel
    {
        private CartWheelList mOwner;
        private Transform mWheel;
        private Transform mAnchor;
        private Transform mLever;
        /// <summary>
        /// Suspension settings are kept here so spring and damper can be set before a collider
        /// exists and copied into it later.
        /// </summary>
        private JointSpring mJoint;
        private float mSteerAngle = 0.0f;
        private float mMotorTorque = 0.0f;
        private float mBrakeTorque = 0.0f;

        private bool mHasMotor;
        private bool mCanSteer;
        public bool hasMotor
        {
            get { return mHasMotor; }
        }
        public bool canSteer
        {
            get { return mCanSteer; }
        }
        private WheelCollider mCollider = null;

        private float mMass = 0.1f;

        /// <summary>
        /// A value of -1 marks the wheel as not yet initialized; Initialize returns early once it
        /// is positive.
        /// </summary>
        private float mRadius = -1f;
        /// <summary>
        /// Full suspension travel, measured along the anchor's up axis from the anchor to the
        /// wheel's rest position.
        /// </summary>
        private float mSpringLength = 0f;
        /// <summary>
        /// Visible roll angle in degrees, wrapped into -360..360.
        /// </summary>
        private float mRotation = 0f;

        /// <summary>
        /// Scales the requested steer angle before it reaches the collider, on steering wheels
        /// only.
        /// </summary>
        public float SteerCoeff = 1f;
        Vector3 eulerAngles = Vector3.zero;

        /// <summary>
        /// The anchor's original local position, used as the stowed wheel position.
        /// </summary>
        private Vector3 mRetractedPosition = Vector3.zero;
        private Quaternion mInitialRotation;
        private Vector3 mLeverOrigin = Vector3.zero;
        private float mLeverLength = 0f;
        private bool mLeverRotating = false;
        private float mStartTime = 0f;

        private bool mInitialized = false;
        /// <summary>
        /// Records that a wheel is wanted, even when CreateWheel returns early; unlike created, it
        /// does not test for a collider.
        /// </summary>
        private bool mCreated = false;
        private bool mDeploying = false;
        private bool mRetracting = false;

        /// <summary>
        /// The anchor's axes in its parent's space, so they can be used directly with localPosition
        /// values.
        /// </summary>
        private Vector3 mForward = Vector3.zero;
        private Vector3 mUp = Vector3.zero;
        private Vector3 mRight = Vector3.zero;

        public CartWheel(CartWheelList owner, Transform wheel, Transform anchor, Transform lever, bool hasMotor, bool canSteer)
        {
            mOwner = owner;
            mWheel = wheel;
            mAnchor = anchor;
            mLever = lever;
            mHasMotor = hasMotor;
            mCanSteer = canSteer;

            // Removes the anchor's renderer so only the wheel mesh is drawn.
            GameObject.Destroy(mAnchor.renderer);
            mJoint.targetPosition = 0f;

            mForward = mAnchor.parent.InverseTransformDirection(mAnchor.forward);
            mUp = mAnchor.parent.InverseTransformDirection(mAnchor.up);
            mRight = mAnchor.parent.InverseTransformDirection(mAnchor.right);

            mRetractedPosition = mAnchor.localPosition;
            // Keeps the retracted position but takes the wheel's coordinate along forward (see
            // SetCoord).
            mAnchor.localPosition = SetCoord(mRetractedPosition, mWheel.localPosition, mForward);

            // A lever whose name starts with "rotating" pivots to follow the wheel; any other
            // lever just copies the wheel position.
            if (mLever && mLever.name.StartsWith("rotating"))
            {
                mLeverRotating = true;
                mLeverOrigin = mLever.localPosition;
                mLeverLength = (mWheel.localPosition - mLeverOrigin).magnitude;
            }

            this.mInitialRotation = mWheel.localRotation;
        }

        public Vector3 origin { get { return mAnchor.localPosition; } }

        public Vector3 direction { get { return mForward; } }

        /// <summary>
        /// A destroyed or absent collider converts to false, so this is true only while a live
        /// collider exists.
        /// </summary>
        public bool created { get { return mCollider; } }

        public bool intermediate
        {
            get { return mDeploying || mRetracting; }
        }

        public void Initialize()
        {
            if (mRadius > 0f)
                return;

            // Positive when the wheel sits below the anchor: anchor (0,1,0), wheel (0,0.6,0), up
            // (0,1,0) gives 0.4.
            mSpringLength = Vector3.Dot(origin - mWheel.localPosition, mUp);

            Mesh mesh = mWheel.GetComponent<MeshFilter>().mesh;
            if (mesh)
            {
                foreach (Vector3 v in mesh.vertices)
                {
                    // The radius is the largest distance from the mesh's local x axis, compared
                    // squared so only one square root is needed. Example: vertex (0.1, 0.3, 0.4)
                    // gives a squared distance of 0.25, so the radius is 0.5.
                    float radiusSquared = v.y * v.y + v.z * v.z;
                    // mRadius starts at -1, so the first vertex always replaces it; it holds a
                    // squared value until the square root below.
                    if (radiusSquared > mRadius)
                        mRadius = radiusSquared;
                }
                mRadius = Mathf.Sqrt(mRadius);
            }
            // A missing mesh leaves -1 and a flat mesh leaves 0; either falls back to a radius of
            // 1.
            if (mRadius <= 0f)
            {
                Debug.Log("CART: WARNING - failed to determine wheel radius");
                mRadius = 1f;
            }
            mInitialized = true;
        }

        public float mass
        {
            get { return mMass; }
            set
            {
                // Non-positive masses are logged and ignored, keeping the previous mass.
                if (value <= 0f)
                    Debug.Log("CART: WARNING - wheelMass must be positive");
                else
                {
                    this.mMass = value;
                    if (mCollider)
                        mCollider.mass = value;
                }
            }
        }

        public float spring
        {
            get { return mJoint.spring; }
            set
            {
                // JointSpring is a struct, so the whole value must be reassigned to the collider
                // for the change to take effect.
                mJoint.spring = value;
                if (mCollider)
                    mCollider.suspensionSpring = mJoint;
            }
        }

        public float damper
        {
            get { return mJoint.damper; }
            set
            {
                mJoint.damper = value;
                if (mCollider)
                    mCollider.suspensionSpring = mJoint;
            }
        }

        public float motorTorque
        {
            get { return mMotorTorque; }
            set
            {
                mMotorTorque = value;
                // The value is stored on every wheel but reaches the collider only on motorized
                // ones.
                if (mCollider && mHasMotor)
                    mCollider.motorTorque = mMotorTorque;
            }
        }

        public float brakeTorque
        {
            get { return mBrakeTorque; }
            set
            {
                // Negative values are logged and ignored; zero is accepted and releases the brake.
                if (value < 0f)
                    Debug.Log("CART: WARNING - brakeTorque must be positive");
                else
                {
                    mBrakeTorque = value;
                    if (mCollider)
                        mCollider.brakeTorque = mBrakeTorque;
                }
            }
        }

        public float steerAngle
        {
            get { return mSteerAngle; }
            set
            {
                this.mSteerAngle = value;
                if (mCollider)
                {
                    mCollider.steerAngle = mCanSteer ? value * SteerCoeff : 0;

                    // Resetting first makes the axes below measured against the unsteered pose
                    // rather than last frame's.
                    this.mWheel.localRotation = this.mInitialRotation;

                    Vector3 steerAxis = mWheel.InverseTransformDirection(mAnchor.up);
                    Vector3 rollAxis = mWheel.InverseTransformDirection(mAnchor.right);

                    // Steer turns about the anchor's up axis, scaled by the owner's
                    // steerVisibility, and roll turns about its right axis.
                    mWheel.localRotation =
                        this.mInitialRotation
                        * Quaternion.AngleAxis(mOwner.steerVisibility * mCollider.steerAngle, steerAxis)
                        * Quaternion.AngleAxis(this.mRotation, rollAxis);

                    // rpm times 360/60 gives degrees per second: 100 rpm over 0.02 s adds 12
                    // degrees.
                    this.mRotation = this.mRotation + 6f * mCollider.rpm * TimeWarp.fixedDeltaTime;
                    while (this.mRotation > 360) this.mRotation -= 360;
                    while (this.mRotation < -360) this.mRotation += 360;
                }
            }
        }

        public void Deploy(bool value)
        {
            // Requests during a deploy or retract animation are ignored.
            if (intermediate)
                return;

            if (value && !mCollider)
            {
                // Rebuilding needs mCreated, which stays true after a finished retract, so a wheel
                // that was never created is not deployed here.
                if (mCreated)
                    CreateWheel(true);
            }
            else if (!value)
            {
                // With no wheel wanted, this only snaps the visuals to the retracted pose.
                if (!mCreated)
                    ResetPosition();

                if (mCollider)
                {
                    this.mRetracting = true;
                    this.mStartTime = Time.fixedTime;
                }
            }
        }

        private void RotateLever()
        {
            // Aims the lever at the wheel and slides it along that line so it stays mLeverLength
            // from the wheel, keeping its length fixed.
            Vector3 vec = this.mWheel.localPosition - this.mLeverOrigin;
            bool sameSide = Vector3.Dot(this.mLever.up, this.mAnchor.up) > 0f;
            mLever.localRotation = Quaternion.LookRotation(vec, sameSide ? Vector3.up : -Vector3.up);
            mLever.localPosition = this.mWheel.localPosition - this.mLeverLength * vec.normalized;
        }

        private void ResetPosition()
        {
            // Before Initialize there is no radius or spring length, so nothing is moved.
            if (!mInitialized)
                return;

            mWheel.localPosition = SetCoord(mRetractedPosition, mWheel.localPosition, mRight); // project wheel onto wheel axis
            if (mLever)
                if (mLeverRotating)
                    RotateLever();
                else
                    mLever.localPosition = mWheel.localPosition;
        }

        public void CreateWheel(bool deploy)
        {
            // Set before the early returns so a later Deploy(true) can retry.
            mCreated = true;
            if (mCollider)
                return;

            if (mRadius < 0f)
                return; // wheel was not initialized for flight, can't create

            // A deploying wheel starts from the retracted pose with zero suspension, which
            // CheckGroundContact then grows.
            if (deploy)
                ResetPosition();

            mCollider = mAnchor.gameObject.AddComponent<WheelCollider>();
            mCollider.radius = mRadius;
            mCollider.mass = mMass;
            mCollider.suspensionSpring = mJoint;
            mCollider.motorTorque = mHasMotor ? mMotorTorque : 0f;
            mCollider.brakeTorque = mBrakeTorque;
            mCollider.steerAngle = mCanSteer ? mSteerAngle * SteerCoeff : 0;
            // Friction curves are structs, so each is copied, changed and assigned back.
            var t = mCollider.forwardFriction;
            t.stiffness = mOwner.forwardFriction;
            mCollider.forwardFriction = t;
            t = mCollider.sidewaysFriction;
            t.stiffness = mOwner.sidewaysFriction;
            mCollider.sidewaysFriction = t;

            if (deploy)
            {
                mCollider.suspensionDistance = 0f;
                mStartTime = Time.fixedTime;
                mDeploying = true;
            }
            else
            {
                mCollider.suspensionDistance = mSpringLength;
            }
        }

        public void DestroyWheel()
        {
            // A finished retract sets this back to true right after calling here.
            mCreated = false;
            if (!mCollider)
                return;

            GameObject.Destroy(mCollider);
            this.mCollider = null;
        }


        private static Vector3 SetCoord(Vector3 whatVector, Vector3 whatTarget, Vector3 whatAxis)
        {
            // Replaces whatVector's component along whatAxis with whatTarget's: (0,0,0), (1,2,3)
            // and axis (0,1,0) give (0,2,0).
            return whatVector + Vector3.Project(whatTarget - whatVector, whatAxis);
        }

        private static float Exprp(float t, float expBase)
        {
            if (expBase <= 1f)
                throw new System.ArithmeticException("ExpBase must be greater than 1");
            // An exponential ease-in-out from 0 to 1 that passes 0.5 at the midpoint; with base 7,
            // input 0.25 gives about 0.137.
            t = Mathf.Clamp01(t) * 2;
            return (t < 1f) ?
                0.5f - (expBase - Mathf.Pow(expBase, t)) / (expBase - 1f) / 2f :
                0.5f + (expBase - Mathf.Pow(expBase, 2f - t)) / (expBase - 1f) / 2f;
        }

        public bool CheckGroundContact()
        {
            bool ret = false;
            if (!mCollider)
                return ret;

            // Without a ground hit, the wheel hangs at full suspension distance.
            float dist = mCollider.suspensionDistance;
            WheelHit hit;
            if (mCollider.GetGroundHit(out hit))
            {
                hit.point = mAnchor.InverseTransformPoint(hit.point);
                // Gap from the anchor to the wheel centre: radius 0.5 with a hit at y -0.9 gives
                // 0.4, clamped to 0..suspensionDistance.
                dist = -(mCollider.radius + hit.point.y);
                if (dist < 0)
                    dist = 0;
                if (dist > mCollider.suspensionDistance)
                    dist = mCollider.suspensionDistance;
                ret = true;
            }
            mWheel.localPosition = SetCoord(mWheel.localPosition, origin - dist * mUp, mUp);

            if (mDeploying || mRetracting)
            {
                // Fraction of deployTime elapsed, eased, and reversed when retracting so it runs
                // from 1 down to 0.
                float relTime = (Time.fixedTime - this.mStartTime) / this.mOwner.deployTime;
                relTime = Exprp(relTime, 7f);
                if (mRetracting)
                    relTime = 1f - relTime;

                if (this.mDeploying && relTime >= 1f)
                {
                    relTime = 1f;
                    this.mDeploying = false;
                }
                else if (this.mRetracting && relTime <= 0f)
                {
                    this.mRetracting = false;
                    // The collider is removed but mCreated is restored so a later Deploy(true) can
                    // rebuild it.
                    DestroyWheel();
                    mCreated = true;
                    ResetPosition();
                    return ret;
                }

                // Suspension travel and forward position scale together: spring 0.4 at relTime 0.5
                // gives 0.2.
                mCollider.suspensionDistance = mSpringLength * relTime;
                mWheel.localPosition = SetCoord(mWheel.localPosition, Vector3.Lerp(this.mRetractedPosition, this.origin, relTime), mForward);
            }

            if (mLever)
                if (mLeverRotating)
                    RotateLever();
                else
                    mLever.localPosition = mWheel.localPosition;

            return ret;
        }
    }
}
