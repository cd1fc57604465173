// Stand-in for the Unity engine's math types (not the engine): only what the plug-in and the
// runner use. System.Numerics does the arithmetic; Unity's left-handed conventions are kept.
using System;
using N = System.Numerics;
using NVector3 = System.Numerics.Vector3;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }

        internal NVector3 Num { get { return new NVector3(x, y, z); } }
        internal static Vector3 From(NVector3 v) { return new Vector3(v.X, v.Y, v.Z); }

        public float magnitude { get { return Num.Length(); } }

        public Vector3 normalized
        {
            get { float m = magnitude; return m > 1e-5f ? this / m : zero; }
        }

        public void Normalize() { this = normalized; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return From(a.Num + b.Num); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return From(a.Num - b.Num); }
        public static Vector3 operator -(Vector3 a) { return From(-a.Num); }
        public static Vector3 operator *(Vector3 a, float d) { return From(a.Num * d); }
        public static Vector3 operator *(float d, Vector3 a) { return From(a.Num * d); }
        public static Vector3 operator /(Vector3 a, float d) { return From(a.Num / d); }

        public static float Distance(Vector3 a, Vector3 b) { return NVector3.Distance(a.Num, b.Num); }
        public static float Dot(Vector3 a, Vector3 b) { return NVector3.Dot(a.Num, b.Num); }
        /// <summary>
        /// Internal here, though Unity's Vector3.Cross is public, so plug-in code cannot call it
        /// against this stub.
        /// </summary>
        internal static Vector3 Cross(Vector3 a, Vector3 b) { return From(NVector3.Cross(a.Num, b.Num)); }

        public static Vector3 Project(Vector3 vector, Vector3 onNormal)
        {
            float sq = Dot(onNormal, onNormal);
            return sq < 1e-12f ? zero : onNormal * (Dot(vector, onNormal) / sq);
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return From(NVector3.Lerp(a.Num, b.Num, Mathf.Clamp01(t)));
        }

        public override string ToString()
        {
            // Prints at most two decimals and drops trailing zeros, so new Vector3(1, 0.5f, 0)
            // prints as (1, 0.5, 0); Unity's Vector3.ToString prints a fixed number of decimals
            // instead.
            return FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public override string ToString()
        {
            return FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##}, {w:0.##})");
        }
    }

    public struct Quaternion
    {
        internal N.Quaternion q;

        public static Quaternion identity { get { return new Quaternion { q = N.Quaternion.Identity }; } }

        /// <summary>Rotation by angle degrees about axis.</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            return new Quaternion { q = N.Quaternion.CreateFromAxisAngle(axis.normalized.Num, angle * MathF.PI / 180f) };
        }

        /// <summary>The rotation that turns +z onto forward and +y towards upwards.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 z = forward.normalized;
            Vector3 x = Vector3.Cross(upwards, z).normalized;
            Vector3 y = Vector3.Cross(z, x);
            var m = new N.Matrix4x4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1);
            return new Quaternion { q = N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(m)) };
        }

        /// <summary>
        /// An internal property here; Unity offers this as the public static Quaternion.Inverse,
        /// which plug-in code cannot call against this stub.
        /// </summary>
        internal Quaternion inverse { get { return new Quaternion { q = N.Quaternion.Inverse(q) }; } }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            // a * b applies b first, then a.
            return new Quaternion { q = N.Quaternion.Concatenate(b.q, a.q) };
        }

        public static Vector3 operator *(Quaternion a, Vector3 v)
        {
            return Vector3.From(NVector3.Transform(v.Num, a.q));
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public override string ToString()
        {
            // Trims trailing zeros as Vector3 does, where Unity's Color.ToString prints a fixed
            // number of decimals.
            return FormattableString.Invariant($"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})");
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp01(float f) { return Math.Clamp(f, 0f, 1f); }
        public static float Pow(float f, float p) { return MathF.Pow(f, p); }
        public static float Sqrt(float f) { return MathF.Sqrt(f); }
        /// <summary>1 for zero and above, -1 below.</summary>
        public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
    }
}
