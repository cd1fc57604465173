/*
 * Moves a float toward a target at a fixed rate per second of game time, computing the current
 * value only when it is read.
 */
using UnityEngine;

namespace SyveTo.WheeledVehicle
{
	public class SmoothControl
	{
		public SmoothControl(float valuePerSecond)
		{
			mValuePerSecond = valuePerSecond;
		}

		public float value
		{
			get
			{
				if (!mTargetReached)
				{
					// Linear ramp from the value at the last target change. At 5 per second,
					// moving from 0 toward 2 reads 1 after 0.2 s, and clamps to 2 once the ramp
					// would pass it.
					mCurrentValue = mStartValue + (Time.time - mStartTime) * mIncrement;
					if (((mIncrement > 0.0f) && (mCurrentValue > mTargetValue)) ||
						((mIncrement < 0.0f) && (mCurrentValue < mTargetValue)))
					{
						mTargetReached = true;
						mCurrentValue = mTargetValue;
					}
				}
				return mCurrentValue;
			}
			set
			{
				if (mTargetValue != value)
				{
					mTargetValue = value;
					mTargetReached = false;
					mStartTime = Time.time;
					mStartValue = mCurrentValue;
					mIncrement = mValuePerSecond * Mathf.Sign(mTargetValue - mCurrentValue);
				}
			}
		}

		public float currentValue
		{
			get
			{
				return this.value;
			}
			set
			{
				// Jumps straight to the given value with no ramp.
				mTargetValue = value;
				mCurrentValue = value;
				mTargetReached = true;
			}
		}

		public static implicit operator float(SmoothControl v)
		{
			return v.value;
		}

		float mValuePerSecond = 5.0f;
		float mCurrentValue = 0.0f;
		float mTargetValue = 0.0f;
		float mStartTime = 0.0f;
		float mStartValue = 0.0f;
		float mIncrement = 0.0f;
		bool mTargetReached = false;
	}
}
