// Stand-in for the Unity.Mathematics package: the vector and matrix types the code uses, with real arithmetic.
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float3 xyz => new float3(x, y, z);
    }

    /// <summary>Column-major 4x4 matrix; the indexer gives a column.</summary>
    public struct float4x4
    {
        public float4 c0, c1, c2, c3;
        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public static readonly float4x4 identity = new float4x4(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0), new float4(0, 0, 1, 0), new float4(0, 0, 0, 1));
        public float4 this[int column]
        {
            // Any column other than 0, 1 or 2 reads or writes c3 here, with no range check; in
            // Unity.Mathematics only columns 0 to 3 are valid.
            get => column switch { 0 => c0, 1 => c1, 2 => c2, _ => c3 };
            set { if (column == 0) c0 = value; else if (column == 1) c1 = value; else if (column == 2) c2 = value; else c3 = value; }
        }
        public static implicit operator float4x4(Matrix4x4 m)
        {
            var r = new float4x4();
            for (int c = 0; c < 4; c++) { Vector4 v = m.GetColumn(c); r[c] = new float4(v.x, v.y, v.z, v.w); }
            return r;
        }
    }

    public static class math
    {
        public static float abs(float v) => System.Math.Abs(v);
        public static float length(float3 v) => (float)System.Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        public static float4 mul(float4x4 m, float4 v) => new float4(
            m.c0.x * v.x + m.c1.x * v.y + m.c2.x * v.z + m.c3.x * v.w,
            m.c0.y * v.x + m.c1.y * v.y + m.c2.y * v.z + m.c3.y * v.w,
            m.c0.z * v.x + m.c1.z * v.y + m.c2.z * v.z + m.c3.z * v.w,
            m.c0.w * v.x + m.c1.w * v.y + m.c2.w * v.z + m.c3.w * v.w);
        public static float4x4 mul(float4x4 a, float4x4 b) => new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));
    }
}
