// Stand-in for the game engine: the UnityEngine types the mod calls, plain and without a renderer.
// Graphics.DrawMesh records what was drawn instead of putting it on a screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    }

    /// <summary>Row-major 4x4 matrix; column 3 holds the translation.</summary>
    public struct Matrix4x4
    {
        /// <summary>
        /// Only TRS creates this array, so a default Matrix4x4 here has none and reading it throws;
        /// Unity's default matrix is all zeros.
        /// </summary>
        private float[] m;

        public float this[int row, int col] => m[row * 4 + col];

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
            return new Matrix4x4
            {
                m = new[]
                {
                    (1f - 2f * (yy + zz)) * s.x, 2f * (xy - wz) * s.y, 2f * (xz + wy) * s.z, pos.x,
                    2f * (xy + wz) * s.x, (1f - 2f * (xx + zz)) * s.y, 2f * (yz - wx) * s.z, pos.y,
                    2f * (xz - wy) * s.x, 2f * (yz + wx) * s.y, (1f - 2f * (xx + yy)) * s.z, pos.z,
                    0f, 0f, 0f, 1f
                }
            };
        }

        public Vector3 Position => new Vector3(this[0, 3], this[1, 3], this[2, 3]);

        public Vector3 Scale => new Vector3(ColumnLength(0), ColumnLength(1), ColumnLength(2));

        private float ColumnLength(int c) => (float)Math.Sqrt(this[0, c] * this[0, c] + this[1, c] * this[1, c] + this[2, c] * this[2, c]);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public enum TextureFormat { ARGB32, RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D
    {
        private readonly Color[] pixels;

        public string name;
        public TextureWrapMode wrapMode;
        public int width { get; }
        public int height { get; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// Out-of-range coordinates index the array directly here and in GetPixel, so an x past
        /// width lands in the next row or throws; Unity clamps or repeats them according to
        /// wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return pixels[y * width + x];
        }

        /// <summary>
        /// Only the readable flag changes here: updateMipmaps is ignored and nothing is uploaded,
        /// whereas Unity's Apply copies the pixel changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            }
        }
    }

    public class Shader
    {
        public readonly string name;

        public Shader(string name)
        {
            this.name = name;
        }
    }

    public class Material
    {
        public Shader shader;
        public Texture2D mainTexture;
        public Color color;
        public int renderQueue;
    }

    public class Mesh
    {
        public string name;
    }

    /// <summary>One mesh drawn for a frame or printed into a map section.</summary>
    public struct DrawnMesh
    {
        public Vector3 position;
        public Vector3 scale;
        public Material material;

        public override string ToString() => $"at {position} size {scale.x:0.##}x{scale.z:0.##} {material.color}";
    }

    public static class Graphics
    {
        /// <summary>What was drawn since the host last cleared it, in call order.</summary>
        public static readonly List<DrawnMesh> Drawn = new List<DrawnMesh>();

        /// <summary>
        /// Mesh and layer are ignored here; Unity draws the mesh in that layer.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
            Drawn.Add(new DrawnMesh { position = matrix.Position, scale = matrix.Scale, material = material });
        }
    }
}
