// Replacement for the maker's Common library: the double-precision vector, the orientation, the
// double helpers and the reference ellipsoid, with only the members that the program calls.
using System;

namespace Common
{
    public struct Vector3d
    {
        public double x;
        public double y;
        public double z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3d zero
        {
            get { return new Vector3d(0.0, 0.0, 0.0); }
        }

        public double magnitude
        {
            get { return Math.Sqrt(Dot(this, this)); }
        }

        public Vector3d normalized
        {
            get { return this * (1.0 / this.magnitude); }
        }

        public static double Dot(Vector3d a, Vector3d b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        /// <summary>
        /// Turns v by the inverse of the orientation, i.e. into the frame that the orientation
        /// describes.
        /// </summary>
        public static Vector3d InverseTransformAsDirection(Quaterniond orientation, Vector3d v)
        {
            Vector3d axis = new Vector3d(-orientation.x, -orientation.y, -orientation.z);
            Vector3d twiceCross = Cross(axis, v) * 2.0;

            return v + twiceCross * orientation.w + Cross(axis, twiceCross);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3d operator -(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3d operator *(Vector3d a, double d)
        {
            return new Vector3d(a.x * d, a.y * d, a.z * d);
        }

        public static explicit operator UnityEngine.Vector3(Vector3d v)
        {
            return new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z);
        }

        private static Vector3d Cross(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
    }

    public struct Quaterniond
    {
        public double x;
        public double y;
        public double z;
        public double w;

        public Quaterniond(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public static class DoubleUtil
    {
        public static double Max(double a, double b)
        {
            return Math.Max(a, b);
        }

        public static double Min(double a, double b)
        {
            return Math.Min(a, b);
        }
    }

    /// <summary>
    /// An ellipsoid of revolution about z: the equatorial radius in x and y, the polar radius along z.
    /// </summary>
    public class Ellipsoid
    {
        public Ellipsoid(double equatorialRadius, double polarRadius)
        {
            this.equatorialRadius = equatorialRadius;
            this.polarRadius = polarRadius;
        }

        /// <summary>
        /// Distance from the centre to the surface along v.
        /// </summary>
        public double CentricVectorToCentricRadius(Vector3d v)
        {
            Vector3d u = v.normalized;
            double equatorial = (u.x * u.x + u.y * u.y) / (this.equatorialRadius * this.equatorialRadius);
            double polar = u.z * u.z / (this.polarRadius * this.polarRadius);

            return 1.0 / Math.Sqrt(equatorial + polar);
        }

        private double equatorialRadius;

        private double polarRadius;
    }
}
