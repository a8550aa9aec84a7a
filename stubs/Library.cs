// Stand-in for the game's TaleWorlds.Library, which can't be had here: only what the module calls.
using System;

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float X;
        public float Y;

        public Vec2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float Length => (float)Math.Sqrt(X * X + Y * Y);

        public Vec2 Normalized()
        {
            float length = Length;
            return length > 0f ? this * (1f / length) : this;
        }

        public float Distance(Vec2 v) => (this - v).Length;

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator *(Vec2 a, float f) => new Vec2(a.X * f, a.Y * f);
    }

    public struct Vec3
    {
        public static readonly Vec3 Up = new Vec3(0f, 0f, 1f);

        public float x;
        public float y;
        public float z;
        public float w;

        public Vec3(float x = 0f, float y = 0f, float z = 0f, float w = -1f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float Length => (float)Math.Sqrt(x * x + y * y + z * z);

        public Vec2 AsVec2 => new Vec2(x, y);

        /// <summary>
        /// Scales to unit length and returns the length it had; a zero vector stays zero.
        /// </summary>
        public float Normalize()
        {
            float length = Length;
            if (length > 0f)
            {
                x /= length;
                y /= length;
                z /= length;
            }
            return length;
        }

        public Vec3 NormalizedCopy()
        {
            Vec3 v = this;
            v.Normalize();
            return v;
        }

        public float Distance(Vec3 v) => (this - v).Length;

        public static float DotProduct(Vec3 a, Vec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vec3 CrossProduct(Vec3 a, Vec3 b) => new Vec3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator *(Vec3 a, float f) => new Vec3(a.x * f, a.y * f, a.z * f);
    }

    /// <summary>
    /// Rotation by its side (s), forward (f) and up (u) axes.
    /// </summary>
    public struct Mat3
    {
        public static readonly Mat3 Identity = new Mat3(new Vec3(1f), new Vec3(0f, 1f), Vec3.Up);

        public Vec3 s;
        public Vec3 f;
        public Vec3 u;

        public Mat3(Vec3 s, Vec3 f, Vec3 u)
        {
            this.s = s;
            this.f = f;
            this.u = u;
        }

        public Vec3 TransformToParent(Vec3 v) => s * v.x + f * v.y + u * v.z;
    }

    public struct MatrixFrame
    {
        public Mat3 rotation;
        public Vec3 origin;
    }

    /// <summary>
    /// Bounds of an agent's body: a capsule between two points.
    /// </summary>
    public struct CapsuleData
    {
        private readonly float _radius;
        private readonly Vec3 _p1;
        private readonly Vec3 _p2;

        public CapsuleData(float radius, Vec3 p1, Vec3 p2)
        {
            _radius = radius;
            _p1 = p1;
            _p2 = p2;
        }

        public Vec3 GetBoxMin() => new Vec3(Math.Min(_p1.x, _p2.x) - _radius, Math.Min(_p1.y, _p2.y) - _radius, Math.Min(_p1.z, _p2.z) - _radius);

        public Vec3 GetBoxMax() => new Vec3(Math.Max(_p1.x, _p2.x) + _radius, Math.Max(_p1.y, _p2.y) + _radius, Math.Max(_p1.z, _p2.z) + _radius);
    }

    public static class BasePath
    {
        /// <summary>
        /// The running program's folder, ending in a slash; the game's Modules/ folder lies in it.
        /// </summary>
        public static string Name => AppContext.BaseDirectory.Replace('\\', '/').TrimEnd('/') + "/";
    }
}
