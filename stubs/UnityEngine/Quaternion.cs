// Stand-in for UnityEngine's Quaternion: a rotation value type with Unity's conventions (Euler angles
// in degrees applied Z, then X, then Y; approximate == by dot product) and real rotation math.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Quaternion also has Slerp, ToAngleAxis, SetFromToRotation, SetLookRotation and an
    /// indexer over x, y, z and w. This stub has none of these, so code that uses them does not
    /// compile against it.
    /// </summary>
    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        public const float kEpsilon = 0.000001f;

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        #region Instance members

        /// <summary>The rotation as Euler angles in degrees, each in [0, 360) (Unity's Z, X, Y order).</summary>
        public Vector3 eulerAngles
        {
            get { return MakePositive(ToEulerDegrees(this)); }
            set { this = Euler(value); }
        }

        public Quaternion normalized { get { return Normalize(this); } }

        public void Normalize()
        {
            this = Normalize(this);
        }

        public void Set(float newX, float newY, float newZ, float newW)
        {
            x = newX;
            y = newY;
            z = newZ;
            w = newW;
        }

        #endregion

        #region Construction

        /// <summary>Rotation of z degrees around the z axis, then x around the x axis, then y around the y axis.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            double hx = x * (Math.PI / 180.0) * 0.5;
            double hy = y * (Math.PI / 180.0) * 0.5;
            double hz = z * (Math.PI / 180.0) * 0.5;
            double cx = Math.Cos(hx), sx = Math.Sin(hx);
            double cy = Math.Cos(hy), sy = Math.Sin(hy);
            double cz = Math.Cos(hz), sz = Math.Sin(hz);

            // q = qy * qx * qz
            return new Quaternion(
                (float)(cy * sx * cz + sy * cx * sz),
                (float)(sy * cx * cz - cy * sx * sz),
                (float)(cy * cx * sz - sy * sx * cz),
                (float)(cy * cx * cz + sy * sx * sz));
        }

        public static Quaternion Euler(Vector3 euler)
        {
            return Euler(euler.x, euler.y, euler.z);
        }

        /// <summary>Rotation of angle degrees around axis (any length; a zero axis gives identity).</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double mag = Math.Sqrt((double)axis.x * axis.x + (double)axis.y * axis.y + (double)axis.z * axis.z);
            if (mag < 1e-6)
            {
                return identity;
            }
            double half = angle * (Math.PI / 180.0) * 0.5;
            double s = Math.Sin(half) / mag;
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
        }

        /// <summary>
        /// Shortest rotation turning fromDirection onto toDirection. For opposite directions the
        /// half-turn axis is chosen from the coordinate axis least aligned with fromDirection.
        /// </summary>
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            double fl = Math.Sqrt((double)fromDirection.x * fromDirection.x + (double)fromDirection.y * fromDirection.y + (double)fromDirection.z * fromDirection.z);
            double tl = Math.Sqrt((double)toDirection.x * toDirection.x + (double)toDirection.y * toDirection.y + (double)toDirection.z * toDirection.z);
            if (fl < Vector3.kEpsilon || tl < Vector3.kEpsilon)
            {
                return identity;
            }
            double fx = fromDirection.x / fl, fy = fromDirection.y / fl, fz = fromDirection.z / fl;
            double tx = toDirection.x / tl, ty = toDirection.y / tl, tz = toDirection.z / tl;
            double e = fx * tx + fy * ty + fz * tz;

            if (Math.Abs(e) > 1.0 - 1e-6)
            {
                // Nearly parallel: build the rotation as two reflections (Moller-Hughes).
                double ax = Math.Abs(fx), ay = Math.Abs(fy), az = Math.Abs(fz);
                double px, py, pz;
                if (ax < ay)
                {
                    if (ax < az) { px = 1; py = 0; pz = 0; }
                    else { px = 0; py = 0; pz = 1; }
                }
                else
                {
                    if (ay < az) { px = 0; py = 1; pz = 0; }
                    else { px = 0; py = 0; pz = 1; }
                }
                double[] u = { px - fx, py - fy, pz - fz };
                double[] v = { px - tx, py - ty, pz - tz };
                double c1 = 2.0 / (u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
                double c2 = 2.0 / (v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
                double c3 = c1 * c2 * (u[0] * v[0] + u[1] * v[1] + u[2] * v[2]);
                double[,] m = new double[3, 3];
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        m[i, j] = -c1 * u[i] * u[j] - c2 * v[i] * v[j] + c3 * v[i] * u[j];
                    }
                    m[i, i] += 1.0;
                }
                return FromRotationMatrix(m[0, 0], m[0, 1], m[0, 2], m[1, 0], m[1, 1], m[1, 2], m[2, 0], m[2, 1], m[2, 2]);
            }

            // General case: axis from the cross product, half angle through (1 + cos).
            double cx = fy * tz - fz * ty;
            double cy = fz * tx - fx * tz;
            double cz = fx * ty - fy * tx;
            double qw = 1.0 + e;
            double n = Math.Sqrt(cx * cx + cy * cy + cz * cz + qw * qw);
            return new Quaternion((float)(cx / n), (float)(cy / n), (float)(cz / n), (float)(qw / n));
        }

        public static Quaternion LookRotation(Vector3 forward)
        {
            return LookRotation(forward, Vector3.up);
        }

        /// <summary>Rotation whose forward (z) is along forward and whose up (y) is as close to upwards as possible.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            double fl = Math.Sqrt((double)forward.x * forward.x + (double)forward.y * forward.y + (double)forward.z * forward.z);
            if (fl < Vector3.kEpsilon)
            {
                // A zero forward gives identity here and nothing else happens. Unity also returns
                // identity in this case, but it first logs a message to the console that the look
                // rotation viewing vector is zero.
                return identity;
            }
            double zx = forward.x / fl, zy = forward.y / fl, zz = forward.z / fl;
            // x = up x z
            double xx = upwards.y * zz - upwards.z * zy;
            double xy = upwards.z * zx - upwards.x * zz;
            double xz = upwards.x * zy - upwards.y * zx;
            double xl = Math.Sqrt(xx * xx + xy * xy + xz * xz);
            if (xl < 1e-6)
            {
                // Up is parallel to forward: the shortest rotation from the forward axis.
                return FromToRotation(Vector3.forward, forward);
            }
            xx /= xl;
            xy /= xl;
            xz /= xl;
            // y = z x x
            double yx = zy * xz - zz * xy;
            double yy = zz * xx - zx * xz;
            double yz = zx * xy - zy * xx;
            return FromRotationMatrix(xx, yx, zx, xy, yy, zy, xz, yz, zz);
        }

        #endregion

        #region Operations

        public static Quaternion Inverse(Quaternion rotation)
        {
            float sq = Dot(rotation, rotation);
            if (sq < Mathf.Epsilon)
            {
                return rotation;
            }
            float inv = 1f / sq;
            return new Quaternion(-rotation.x * inv, -rotation.y * inv, -rotation.z * inv, rotation.w * inv);
        }

        public static Quaternion Normalize(Quaternion q)
        {
            float mag = (float)Math.Sqrt(Dot(q, q));
            if (mag < Mathf.Epsilon)
            {
                return identity;
            }
            return new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag);
        }

        public static float Dot(Quaternion a, Quaternion b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        }

        /// <summary>Angle in degrees between two rotations; rotations closer than Unity's epsilon give 0.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return IsEqualUsingDot(dot) ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        /// <summary>Spherical interpolation along the shorter arc; t outside 0..1 extrapolates.</summary>
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            double dot = (double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z + (double)a.w * b.w;
            double bx = b.x, by = b.y, bz = b.z, bw = b.w;
            if (dot < 0.0)
            {
                dot = -dot;
                bx = -bx;
                by = -by;
                bz = -bz;
                bw = -bw;
            }
            double wa, wb;
            if (dot > 0.9999999)
            {
                wa = 1.0 - t;
                wb = t;
            }
            else
            {
                double theta = Math.Acos(Math.Min(dot, 1.0));
                double sinTheta = Math.Sin(theta);
                wa = Math.Sin((1.0 - t) * theta) / sinTheta;
                wb = Math.Sin(t * theta) / sinTheta;
            }
            double rx = wa * a.x + wb * bx;
            double ry = wa * a.y + wb * by;
            double rz = wa * a.z + wb * bz;
            double rw = wa * a.w + wb * bw;
            double n = Math.Sqrt(rx * rx + ry * ry + rz * rz + rw * rw);
            if (n < 1e-12)
            {
                return identity;
            }
            return new Quaternion((float)(rx / n), (float)(ry / n), (float)(rz / n), (float)(rw / n));
        }

        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            return LerpUnclamped(a, b, Mathf.Clamp01(t));
        }

        /// <summary>Normalized linear interpolation along the shorter arc.</summary>
        public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            Quaternion r;
            if (Dot(a, b) < 0f)
            {
                r = new Quaternion(a.x + t * (-b.x - a.x), a.y + t * (-b.y - a.y), a.z + t * (-b.z - a.z), a.w + t * (-b.w - a.w));
            }
            else
            {
                r = new Quaternion(a.x + t * (b.x - a.x), a.y + t * (b.y - a.y), a.z + t * (b.z - a.z), a.w + t * (b.w - a.w));
            }
            return Normalize(r);
        }

        /// <summary>Turns from towards to by at most maxDegreesDelta degrees (a negative delta turns away).</summary>
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            if (angle == 0f)
            {
                return to;
            }
            return SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
        }

        #endregion

        #region Operators

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        /// <summary>Rotates the point by the rotation.</summary>
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float x2 = rotation.x * 2f;
            float y2 = rotation.y * 2f;
            float z2 = rotation.z * 2f;
            float xx = rotation.x * x2;
            float yy = rotation.y * y2;
            float zz = rotation.z * z2;
            float xy = rotation.x * y2;
            float xz = rotation.x * z2;
            float yz = rotation.y * z2;
            float wx = rotation.w * x2;
            float wy = rotation.w * y2;
            float wz = rotation.w * z2;

            Vector3 res;
            res.x = (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z;
            res.y = (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z;
            res.z = (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z;
            return res;
        }

        /// <summary>True when the rotations are the same within Unity's dot-product epsilon.</summary>
        public static bool operator ==(Quaternion lhs, Quaternion rhs)
        {
            return IsEqualUsingDot(Dot(lhs, rhs));
        }

        public static bool operator !=(Quaternion lhs, Quaternion rhs)
        {
            return !(lhs == rhs);
        }

        #endregion

        #region Helpers

        private static bool IsEqualUsingDot(float dot)
        {
            return dot > 1f - kEpsilon;
        }

        /// <summary>Quaternion of an orthonormal rotation matrix given by rows (m[row][col]).</summary>
        internal static Quaternion FromRotationMatrix(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22)
        {
            double trace = m00 + m11 + m22;
            double qx, qy, qz, qw;
            if (trace > 0.0)
            {
                double s = Math.Sqrt(trace + 1.0) * 2.0;
                qw = 0.25 * s;
                qx = (m21 - m12) / s;
                qy = (m02 - m20) / s;
                qz = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
                qw = (m21 - m12) / s;
                qx = 0.25 * s;
                qy = (m01 + m10) / s;
                qz = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
                qw = (m02 - m20) / s;
                qx = (m01 + m10) / s;
                qy = 0.25 * s;
                qz = (m12 + m21) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
                qw = (m10 - m01) / s;
                qx = (m02 + m20) / s;
                qy = (m12 + m21) / s;
                qz = 0.25 * s;
            }
            double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            return new Quaternion((float)(qx / n), (float)(qy / n), (float)(qz / n), (float)(qw / n));
        }

        /// <summary>Euler angles in degrees (x in [-90, 90]) of the rotation, for Z, then X, then Y order.</summary>
        private static Vector3 ToEulerDegrees(Quaternion q)
        {
            double x = q.x, y = q.y, z = q.z, w = q.w;
            double norm = x * x + y * y + z * z + w * w;
            if (norm < 1e-20)
            {
                return Vector3.zero;
            }
            double s = 2.0 / norm;
            double m00 = 1.0 - s * (y * y + z * z);
            double m01 = s * (x * y - w * z);
            double m02 = s * (x * z + w * y);
            double m10 = s * (x * y + w * z);
            double m11 = 1.0 - s * (x * x + z * z);
            double m12 = s * (y * z - w * x);
            double m22 = 1.0 - s * (x * x + y * y);

            // R = Ry * Rx * Rz: m12 = -sin(ex), m10 = cos(ex) sin(ez), m11 = cos(ex) cos(ez),
            // m02 = sin(ey) cos(ex), m22 = cos(ey) cos(ex).
            double cosX = Math.Sqrt(m10 * m10 + m11 * m11);
            double ex = Math.Atan2(-m12, cosX);
            double ey, ez;
            if (cosX > 1e-6)
            {
                ey = Math.Atan2(m02, m22);
                ez = Math.Atan2(m10, m11);
            }
            else
            {
                // Gimbal lock: only the sum or difference of y and z is defined; put it all in y.
                ez = 0.0;
                ey = -m12 > 0.0 ? Math.Atan2(m01, m00) : Math.Atan2(-m01, m00);
            }
            const double toDeg = 180.0 / Math.PI;
            return new Vector3((float)(ex * toDeg), (float)(ey * toDeg), (float)(ez * toDeg));
        }

        private static Vector3 MakePositive(Vector3 euler)
        {
            float negativeFlip = -0.0001f * Mathf.Rad2Deg;
            float positiveFlip = 360f + negativeFlip;
            euler.x = MakePositive(euler.x, negativeFlip, positiveFlip);
            euler.y = MakePositive(euler.y, negativeFlip, positiveFlip);
            euler.z = MakePositive(euler.z, negativeFlip, positiveFlip);
            return euler;
        }

        private static float MakePositive(float angle, float negativeFlip, float positiveFlip)
        {
            if (angle < negativeFlip)
            {
                return angle + 360f;
            }
            if (angle > positiveFlip)
            {
                return angle - 360f;
            }
            return angle;
        }

        #endregion

        #region Object

        public override bool Equals(object other)
        {
            return other is Quaternion q && Equals(q);
        }

        public bool Equals(Quaternion other)
        {
            // Components are compared with ==, so a quaternion holding a NaN is never Equal to
            // itself here. Unity compares each component with float.Equals, which treats NaN as
            // equal to NaN, so its Equals returns true in that case.
            return x == other.x && y == other.y && z == other.z && w == other.w;
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        }

        public override string ToString()
        {
            return ValueFormat.Join("({0}, {1}, {2}, {3})", "F1", x, y, z, w);
        }

        #endregion
    }
}
