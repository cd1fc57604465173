using System;
using UnityEngine;

namespace SyveTo.Core
{
	public class KrakensbaneUtils
	{
		private static Krakensbane cachedBane;

		/// <summary>
		/// Uses the Krakensbane to set an offset on the physics system
		/// </summary>
		/// <param name="offset"></param>
		public static void setOffset(Vector3 offset)
		{
			// Every other vessel still in physics goes on rails before the offset is applied.
			foreach (Vessel vessel in FlightGlobals.Vessels)
			{
				if (vessel != FlightGlobals.ActiveVessel && !vessel.packed)
				{
					vessel.GoOnRails();
				}
			}
			// The Krakensbane instance is cached, and looked up again once the cached one is destroyed.
			cachedBane = cachedBane ? cachedBane : (Krakensbane)UnityEngine.Object.FindObjectOfType(typeof(Krakensbane));
			cachedBane.setOffset(offset);
		}
	}
}
