/*
 * Ramps a float toward a target at a fixed rate per second of Time.time. The current value is
 * computed only when it is read.
 */
using UnityEngine;

namespace SyveTo.LegacyCart
{
	public class SmoothControl
	{
		private float mValuePerSecond = 5;
	
		private float mCurrentValue = 0;
		private float mTargetValue = 0;
		
		private float mStartTime = 0;
		private float mStartValue = 0;
		private float mIncrement = 0;
		private bool  mTargetReached = false;
		
		public SmoothControl (float valuePerSecond)
		{
			mValuePerSecond = valuePerSecond;
		}
		
		public  float value {
			get {
				if (!mTargetReached) {
					// Extrapolates from the ramp start and clamps once the target is passed. For
					// example, at rate 5 from 0 to 2, a read after 0.3 s gives 1.5, and after 0.5
					// s 2.5 is clamped to 2.
					mCurrentValue = mStartValue + (Time.time - mStartTime) * mIncrement;
				
					if ((mIncrement > 0 && mCurrentValue > mTargetValue) || (mIncrement < 0 && mCurrentValue < mTargetValue)) {
						mTargetReached = true;
						mCurrentValue = mTargetValue;
					}
				}
			
				return mCurrentValue;
			}
			
			set {
				// Setting the same target again is ignored, so the ramp doesn't restart.
				if (mTargetValue == value)
					return;
				
				mTargetValue = value;
				mTargetReached = false;
				
				mStartTime = Time.time;
				// mCurrentValue only changes on reads, so a new ramp starts from the value last
				// read.
				mStartValue = mCurrentValue;
				mIncrement = mValuePerSecond * Mathf.Sign (mTargetValue - mCurrentValue);
			}
		}
		
		/// <summary>
		/// The getter returns the value the ramp has reached. The setter jumps to a new value at
		/// once, without ramping.
		/// </summary>
		public float currentValue {
			get {
				return this.value;
			}
		
			set {
				mTargetValue = value;
				mCurrentValue = value;
				mTargetReached = true;
			}
		}
		
		/// <summary>
		/// Using the object as a float reads value, which advances and clamps the ramp.
		/// </summary>
		static public implicit operator float (SmoothControl v)
		{
			return v.value;
		}
	}
}
