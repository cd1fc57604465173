/*
 * Static helpers write tagged lines to the Unity log through print. Both Debug overloads print
 * only when their flag is true, while Info and Error always print.
 */
using UnityEngine;
 
namespace SyveTo.Core {
	public class Logger : MonoBehaviour {
	    public static void Debug (bool debug, string msg) {
	        if (debug) { print ("DEBUG [" + msg + "]"); }
	    }
	 
	    public static void Debug (bool debug, string var, string msg) {
	        if (debug) { print ("DEBUG [" + var + "]: " + msg); }
	    }
	 
	    public static void Info (string msg) {
	        print ("INFO [" + msg + "]");
	    }
	    
	    public static void Error (string msg) {
	        print ("ERROR [" + msg + "]");
	    }
	}
}
