// Stand-in for Unity's rendering types (Camera, renderers, Sprite, Texture2D, RenderTexture, Mesh, Material, Shader,
// ParticleSystem, TextAsset): nothing is drawn; the values set are kept. Texture2D keeps real pixels and reads and
// writes JPEG and PNG through StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum RenderTextureFormat
    {
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default = 0
    }

    public sealed class Plane
    {
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            Resize(width, height, format, mipmap);
        }

        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            return Resize(width, height);
        }

        private bool Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
            return true;
        }

        public Color[] GetPixels() { return (Color[])pixels.Clone(); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(pixels, (y + j) * width + x, block, j * blockWidth, blockWidth);
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// Both arguments are ignored, so the pixels stay readable even after makeNoLongerReadable
        /// is true, whereas Unity then refuses to read them.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Reads from the active render texture: nothing is rendered, so the pixels read are black.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int j = 0; j < (int)source.height && destY + j < height; j++)
                for (int i = 0; i < (int)source.width && destX + i < width; i++)
                    pixels[(destY + j) * width + destX + i] = Color.black;
        }

        /// <summary>Replaces the texture with the PNG or JPEG image in the bytes; false when they hold none.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            // Image rows run top to bottom, Unity's from the bottom up.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
                }
            return true;
        }

        public byte[] EncodeToJPG()
        {
            var data = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 3;
                    data[i] = ToByte(c.r);
                    data[i + 1] = ToByte(c.g);
                    data[i + 2] = ToByte(c.b);
                }
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WriteJpg(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, 75);
                return stream.ToArray();
            }
        }

        private static byte ToByte(float f) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255); }
    }

    public sealed class RenderTexture : Texture
    {
        public bool useMipMap;
        public FilterMode filterMode;

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Every call makes a new texture, where Unity hands out pooled ones, and ReleaseTemporary
        /// below does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            return new RenderTexture { width = width, height = height };
        }

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>The sprite's size in world units, at 100 pixels a unit.</summary>
        public Bounds bounds { get { return new Bounds(Vector3.zero, new Vector3(rect.width / 100f, rect.height / 100f, 0)); } }

        /// <summary>
        /// The pivot is not kept, so bounds are always centred on zero, which in Unity holds only
        /// for a pivot of (0.5, 0.5).
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, name = texture == null ? "" : texture.name };
        }
    }

    public sealed class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; private set; }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a shader here, whereas Unity's Shader.Find returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { }

        public HideFlags hideFlags { get; set; }
        public Texture mainTexture { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public HideFlags hideFlags { get; set; }
        public int[] triangles { get; set; }
        public int subMeshCount { get; set; }

        /// <summary>
        /// Does nothing, so triangles keeps whatever was last assigned to it, whereas Unity stores
        /// the array as that submesh's triangles.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;

        public Bounds bounds { get { return sprite == null ? new Bounds() : sprite.bounds; } }
    }

    public sealed class MeshRenderer : Renderer
    {
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public bool useLightProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class ParticleSystem : Component
    {
        public bool playOnAwake = true;
        public bool loop = true;

        public void Play() { }
        public void Stop() { }
    }

    public sealed class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5;
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.FindGameObjectsWithTag("MainCamera"))
                {
                    var camera = go.GetComponent<Camera>();
                    if (camera != null && camera.enabled) return camera;
                }
                return null;
            }
        }

        public float aspect { get { return (float)pixelWidth / pixelHeight; } }

        /// <summary>
        /// Only these four values are copied and the other fields, such as targetTexture, keep
        /// their values, whereas Unity's CopyFrom copies all of the camera's settings.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }

        public void Render() { }
    }
}
