/*
 * Tests line of sight by casting a line between two objects' positions while every child collider
 * of both is disabled, so that neither object blocks its own ray. All of those colliders are set
 * enabled again before returning.
 */
using UnityEngine;
 
namespace SyveTo.Core {
	public class LosUtils {
	    public static bool Obstructed (GameObject source, GameObject target) {
	    	bool obstructed;

	        Collider[] colliders = source.GetComponentsInChildren<Collider>();
			foreach (Collider collider in colliders) {
				collider.enabled = false;
			}
			colliders = target.GetComponentsInChildren<Collider>();
			foreach (Collider collider in colliders) {
				collider.enabled = false;
			}

			// The line is obstructed if it hits any still-enabled collider between the two
			// positions.
			if (!Physics.Linecast(source.transform.position, target.transform.position)) {
				obstructed = false;
			} else {
				obstructed = true;
			}

			colliders = source.GetComponentsInChildren<Collider>();
			foreach (Collider collider in colliders) {
				collider.enabled = true;
			}
			colliders = target.GetComponentsInChildren<Collider>();
			foreach (Collider collider in colliders) {
				collider.enabled = true;
			}
	       
			return obstructed;
	    }
	}
}
