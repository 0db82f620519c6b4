// Stand-in for the Unity engine: textures holding CPU pixels, render textures, Blit, and a renderer-less Graphics/GL/Material/Shader/Camera.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Unknown = -1,
        None = 0,
        Any = 1,
        Tex2D = 2,
        Tex3D = 3,
        Cube = 4
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear,
        sRGB
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    /// <summary>Pixels are rows from the bottom: index y * width + x.</summary>
    public class Texture : Object
    {
        internal Color32[] pixels;
        internal int w, h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;

        public virtual int width => w;
        public virtual int height => h;

        /// <summary>Nearest-sample copy of this texture's pixels at another size.</summary>
        internal Color32[] Sample(int width, int height)
        {
            var result = new Color32[width * height];
            if (pixels == null || w == 0 || h == 0) return result;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    result[y * width + x] = pixels[Math.Min(h - 1, y * h / height) * w + Math.Min(w - 1, x * w / width)];
                }
            }
            return result;
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private bool readable = true;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored and no mip levels exist, and pixels are always Color32 whatever the
        /// format. Unity builds a mip chain when asked and stores pixels in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width;
            h = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        /// <summary>A 4x4 opaque white texture named "UnityWhite", remade if it was destroyed.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        public bool isReadable => readable;

        private void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, pixels, colors.Length);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h) throw new ArgumentException("Texture rectangle is out of bounds");
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                for (int column = 0; column < blockWidth; column++) result[row * blockWidth + column] = pixels[(y + row) * w + x + column];
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>
        /// Does nothing, as the pixels live only on the CPU; Unity's Apply uploads them to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>makeNoLongerReadable drops CPU access, as the engine does.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // updateMipmaps is ignored, as no mip levels are kept.
            if (makeNoLongerReadable) readable = false;
        }

        /// <summary>Copies the source rect (bottom-left origin) of RenderTexture.active to (destX, destY); no target reads black.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
            {
                for (int column = 0; column < (int)source.width; column++)
                {
                    int sx = (int)source.x + column, sy = (int)source.y + row, dx = destX + column, dy = destY + row;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    bool inside = rt && rt.pixels != null && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height;
                    pixels[dy * w + dx] = inside ? rt.pixels[sy * rt.width + sx] : new Color32(0, 0, 0, 255);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format;
        public TextureDimension dimension = TextureDimension.Tex2D;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            w = width;
            h = height;
            this.format = format;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        /// <summary>There is no pool: the temporary is released and destroyed.</summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!temp) return;
            temp.Release();
            Destroy(temp);
        }

        public bool Create()
        {
            if (pixels == null) pixels = new Color32[w * h];
            return true;
        }

        public bool IsCreated() => pixels != null;

        public void Release() => pixels = null;
    }

    public static class Graphics
    {
        /// <summary>Copies the source pixels (nearest sample) into dest, creating it, and makes dest the active target.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest does nothing here, whereas Unity's Blit then draws to the screen.
            // Sampling is always nearest and ignores the source's filterMode, which Unity honours.
            if (dest == null) return;
            dest.Create();
            Array.Copy(source.Sample(dest.width, dest.height), dest.pixels, dest.pixels.Length);
            RenderTexture.active = dest;
        }

        /// <summary>No renderer here: nothing is drawn.</summary>
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix)
        {
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active target nothing is cleared, whereas Unity clears the screen.
            // clearDepth has no effect, as no depth is kept.
            if (clearColor && rt && rt.pixels != null) Array.Fill(rt.pixels, (Color32)backgroundColor);
        }
    }

    public sealed class Mesh : Object
    {
    }

    public sealed class Shader : Object
    {
        /// <summary>No shaders exist here.</summary>
        public static Shader Find(string name) => null;
    }

    public class Material : Object
    {
        private readonly List<string> keywords = new List<string>();
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set
            {
                keywords.Clear();
                keywords.AddRange(value ?? new string[0]);
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword)) keywords.Add(keyword);
        }

        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetVector(string name, Vector4 value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;

        /// <summary>No renderer: there is no pass to set.</summary>
        public bool SetPass(int pass) => false;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>No camera renders here.</summary>
        public static Camera main => null;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear, whereas Unity reports the project's colour space.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always false, whereas Unity gives true on graphics APIs such as Direct3D, Metal and
        /// Vulkan.
        /// </summary>
        public static bool graphicsUVStartsAtTop => false;
    }
}
