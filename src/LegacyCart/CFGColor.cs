/*
 * Converts Color to Vector3 through RGB, dropping alpha, and back with alpha 1.
 */
using UnityEngine;

namespace SyveTo.LegacyCart
{
    public class CFGColor
    {
        public static Vector3 Vector3(Color v)
        {
            return new Vector3(v.r, v.g, v.b);
        }
 
        public static Color Color(Vector3 v)
        {
            return new Color(v.x, v.y, v.z, 1f);
        }
    }
}
