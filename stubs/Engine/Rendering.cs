// Stand-in for the engine's rendering (UnityEngine cameras, textures, lights, render settings and
// UnityEngine.Rendering). Nothing is drawn: captures are blank images of the requested size.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RenderingPath { Forward, DeferredShading }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureFormat { RGB24 = 3, ARGB32 = 5 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public static class SystemInfo
    {
        // As the engine does, -nographics leaves the player without a graphics device.
        public static GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> enabledCameras = new List<Camera>();
        public static Camera[] allCameras => enabledCameras.ToArray();

        public RenderingPath renderingPath { get; set; }
        public bool allowHDR { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public DepthTextureMode depthTextureMode { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Unlike Unity, which renders the camera into its target texture, this stub's Render does
        /// nothing.
        /// </summary>
        public void Render() { }

        private void OnEnable() => enabledCameras.Add(this);
        private void OnDisable() => enabledCameras.Remove(this);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        /// <summary>
        /// Unity allocates the texture on the graphics device and reports whether that worked, but
        /// this stub always returns true and allocates nothing.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        /// <summary>
        /// Unity copies pixels from the active render texture into this texture, but this stub
        /// reads nothing, so the texture stays blank.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }

        /// <summary>A PNG of the texture's size; nothing was drawn, so every pixel is black.</summary>
        public byte[] EncodeToPNG()
        {
            var rows = new byte[(width * 3 + 1) * height];
            var deflated = new MemoryStream();
            using (var deflate = new DeflateStream(deflated, CompressionLevel.Optimal, true)) deflate.Write(rows, 0, rows.Length);
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
            deflated.WriteTo(zlib);
            // Adler-32 of all-zero rows: the first sum stays 1, the second grows by 1 per byte.
            uint adler = (uint)(rows.Length % 65521) << 16 | 1;
            Big(zlib, adler);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            Big(header, (uint)width); Big(header, (uint)height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Big(Stream s, uint value)
        {
            for (int shift = 24; shift >= 0; shift -= 8) s.WriteByte((byte)(value >> shift));
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            Big(png, (uint)data.Length);
            png.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            Big(png, ~crc);
        }
    }

    public static class ImageConversion
    {
        // No image decoder stands in here; a failed load keeps the caller's fallback.
        public static bool LoadImage(Texture2D texture, byte[] data) => false;
    }

    public sealed class Shader : Object
    {
        public bool isSupported => true;
    }

    public sealed class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>
        /// Unity gives the world-space box around the rendered geometry, but this stub gives a
        /// zero-size box at the object's position.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1, 1, 1);
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientLight { get; set; }
        public static Light sun { get; set; }
    }

    public static class GeometryUtility
    {
        /// <summary>
        /// Unity derives the six planes from the camera's view, but this stub returns six default
        /// planes whatever the camera.
        /// </summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera) => new Plane[6];
        /// <summary>
        /// Unity tests the box against the planes, but this stub always returns false, so nothing
        /// counts as inside the view.
        /// </summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => false;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BuiltinShaderType { DeferredShading = 0 }
    public enum BuiltinShaderMode { Disabled, UseBuiltin, UseCustom }

    public struct SphericalHarmonicsL2
    {
        private float[] values;
        public float this[int rgb, int coefficient]
        {
            get => values == null ? 0f : values[rgb * 9 + coefficient];
            set { values = values ?? new float[27]; values[rgb * 9 + coefficient] = value; }
        }
        /// <summary>
        /// Unity adds the light into the harmonics coefficients, but in this stub both Add methods
        /// leave every coefficient unchanged.
        /// </summary>
        public void AddAmbientLight(Color color) { }
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity) { }
    }

    public static class GraphicsSettings
    {
        /// <summary>
        /// This stub always reports no custom shader and the built-in shader mode, whatever the
        /// project's graphics settings are.
        /// </summary>
        public static Shader GetCustomShader(BuiltinShaderType type) => null;
        public static BuiltinShaderMode GetShaderMode(BuiltinShaderType type) => BuiltinShaderMode.UseBuiltin;
    }
}
