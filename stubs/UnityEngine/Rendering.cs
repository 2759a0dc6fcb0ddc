// Stand-in for the Unity engine's cameras, meshes, materials, text and textures. Nothing is
// drawn: textures hold real RGBA pixels, Blit resamples them bilinearly and ReadPixels copies
// them back, which is all the plug-in asks of the graphics card.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Components and meshes here only hold the values set on them; pixels move through
    /// Graphics.Blit into a RenderTexture and through Texture2D.ReadPixels from
    /// RenderTexture.active.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// <summary>
        /// This stays fixed at 16:9 until it is set, where Unity derives it from the screen or
        /// target size.
        /// </summary>
        public float aspect = 16f / 9f;

        // Set by the host, which makes the main camera
        public static Camera main { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class BoxCollider : Component
    {
        public Vector3 size = Vector3.one;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds
            {
                center = new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, (min.z + max.z) / 2f),
                size = new Vector3(max.x - min.x, max.y - min.y, max.z - min.z)
            };
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here; Unity gives null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;
        public Vector2 mainTextureScale = Vector2.one;
        public Vector2 mainTextureOffset = Vector2.zero;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            color = source.color;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
        }
    }

    public sealed class Font : Object { }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextAlignment { Left, Center, Right }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public Color color = Color.white;
        public Font font;
        public FontStyle fontStyle;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, DXT1 = 10, DXT5 = 12 }

    public enum RenderTextureFormat { ARGB32 }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        // Four bytes a pixel, red, green, blue and alpha, row by row
        internal byte[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : base(width, height)
        {
            format = textureFormat;
            mipmapCount = mipChain ? (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) + 1 : 1;
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = 255;
                }
                return white;
            }
        }

        internal static Texture2D FromPixels(int width, int height, byte[] rgba) =>
            new Texture2D(width, height, TextureFormat.RGBA32, false, false) { pixels = rgba };

        // Copies a block of the active render texture to (destX, destY)
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                Array.Copy(from.pixels, (((int)source.y + y) * from.width + (int)source.x) * 4,
                           pixels, ((destY + y) * width + destX) * 4, (int)source.width * 4);
        }

        // The stand-in has no graphics card to upload to
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // The block formats are only named: the stand-in keeps the pixels as they are
        public void Compress(bool highQuality)
        {
            format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture, and depthBuffer, format and readWrite are ignored; Unity
        /// hands out pooled textures for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
                                                 RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        /// <summary>
        /// Destroying it ends the texture here, where Unity returns it to the pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temporary) => Destroy(temporary);
    }

    public static class Graphics
    {
        // Bilinear resampling of the whole source into the whole destination
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                float sy = Math.Max(0f, Math.Min(source.height - 1f, (y + 0.5f) * source.height / dest.height - 0.5f));
                int y0 = (int)sy, y1 = Math.Min(source.height - 1, y0 + 1);
                float fy = sy - y0;
                for (int x = 0; x < dest.width; x++)
                {
                    float sx = Math.Max(0f, Math.Min(source.width - 1f, (x + 0.5f) * source.width / dest.width - 0.5f));
                    int x0 = (int)sx, x1 = Math.Min(source.width - 1, x0 + 1);
                    float fx = sx - x0;
                    for (int c = 0; c < 4; c++)
                    {
                        float top = Lerp(source.pixels[(y0 * source.width + x0) * 4 + c], source.pixels[(y0 * source.width + x1) * 4 + c], fx);
                        float bottom = Lerp(source.pixels[(y1 * source.width + x0) * 4 + c], source.pixels[(y1 * source.width + x1) * 4 + c], fx);
                        dest.pixels[(y * dest.width + x) * 4 + c] = (byte)(Lerp(top, bottom, fy) + 0.5f);
                    }
                }
            }
        }

        static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
