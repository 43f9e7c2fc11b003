// Stand-in of Unity's shaders, bundles, materials and textures, for running the plug-in without the game.
// Nothing is rasterised: textures hold no pixels on a GPU, shaders are names.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly List<string> propertyNames = new List<string>();

        // The shaders loaded from bundles, kept until the host starts a new game.
        internal static readonly List<Shader> Loaded = new List<Shader>();

        internal Shader(string name)
        {
            this.name = name;
        }

        public bool isSupported
        {
            // Always true in this stub; Unity reports whether the shader can run on the current
            // graphics hardware.
            get { return true; }
        }

        // One id per name, for the life of the process.
        public static int PropertyToID(string name)
        {
            int index = propertyNames.IndexOf(name);
            if (index < 0)
            {
                propertyNames.Add(name);
                index = propertyNames.Count - 1;
            }
            return index;
        }

        // The name an id was made from (host side).
        public static string PropertyName(int id)
        {
            return propertyNames[id];
        }

        public static Shader Find(string name)
        {
            foreach (var shader in Loaded)
            {
                if (shader != null && shader.name == name)
                {
                    return shader;
                }
            }
            return null;
        }
    }

    // The placeholder bundle is a text file with one shader name a line.
    public sealed class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> Loaded = new List<AssetBundle>();

        private readonly string path;
        private readonly List<Shader> shaders = new List<Shader>();

        private AssetBundle(string path)
        {
            this.path = path;
            name = Path.GetFileName(path);
        }

        // Null when the file can't be read or the same file is already loaded.
        public static AssetBundle LoadFromFile(string path)
        {
            string fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath) || Loaded.Exists(b => b.path == fullPath))
            {
                return null;
            }

            var bundle = new AssetBundle(fullPath);
            foreach (string line in File.ReadAllLines(fullPath))
            {
                if (line.Trim().Length > 0)
                {
                    var shader = new Shader(line.Trim());
                    bundle.shaders.Add(shader);
                    Shader.Loaded.Add(shader);
                }
            }

            Loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            return Loaded.ToArray();
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var assets = new List<T>();
            foreach (var shader in shaders)
            {
                var asset = shader as T;
                if (asset != null)
                {
                    assets.Add(asset);
                }
            }
            return assets.ToArray();
        }

        // With false the shaders stay loaded; with true they go too.
        public void Unload(bool unloadAllLoadedObjects)
        {
            Loaded.Remove(this);
            if (unloadAllLoadedObjects)
            {
                foreach (var shader in shaders)
                {
                    Shader.Loaded.Remove(shader);
                    Destroy(shader);
                }
            }
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        public void SetTexture(int nameID, Texture value)
        {
            textures[nameID] = value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        // Values by property id: Vector4, Vector4[] or Texture.
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetVector(int nameID, Vector4 value)
        {
            values[nameID] = value;
        }

        public void SetVectorArray(int nameID, Vector4[] values)
        {
            this.values[nameID] = (Vector4[])values.Clone();
        }

        public void SetTexture(int nameID, Texture value)
        {
            values[nameID] = value;
        }

        // A copy of the values, keyed by property name.
        internal Dictionary<string, object> Snapshot()
        {
            var copy = new Dictionary<string, object>();
            foreach (var pair in values)
            {
                var array = pair.Value as Vector4[];
                copy[Shader.PropertyName(pair.Key)] = array != null ? array.Clone() : pair.Value;
            }
            return copy;
        }
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;

        private Texture2D()
        {
            name = "white";
        }

        public static Texture2D whiteTexture
        {
            get { return white ?? (white = new Texture2D()); }
        }
    }

    public sealed class Texture3D : Texture
    {
        private Color[] pixels;

        /// <summary>
        /// The empty body ignores width, height, depth, format and mipChain and allocates nothing.
        /// Unity creates a texture of that size and format.
        /// </summary>
        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
        }

        public void SetPixels(Color[] colors)
        {
            pixels = (Color[])colors.Clone();
        }

        // Making it non-readable drops the CPU-side copy.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
            {
                pixels = null;
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        private bool created;

        /// <summary>
        /// The depth argument is not kept, whereas Unity uses it for the depth buffer's bit count.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            dimension = TextureDimension.Tex2D;
            volumeDepth = 1;
        }

        internal int width { get; }
        internal int height { get; }
        internal RenderTextureFormat format { get; }

        public TextureDimension dimension;
        public int volumeDepth;

        /// <summary>
        /// Always succeeds and allocates nothing, while Unity's Create can fail and return false.
        /// </summary>
        public bool Create()
        {
            created = true;
            return true;
        }

        public bool IsCreated()
        {
            return created && !destroyed;
        }

        public void Release()
        {
            created = false;
        }

        public override string ToString()
        {
            return "RenderTexture " + width + "x" + height
                + (dimension == TextureDimension.Tex3D ? "x" + volumeDepth : "") + " " + format;
        }
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum TextureFormat
    {
        RFloat,
    }

    public enum RenderTextureFormat
    {
        ARGBHalf,
        RGHalf,
        RGFloat,
        Depth,
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
    }

    public enum MeshTopology
    {
        Triangles,
    }

    public enum CubemapFace
    {
        Unknown,
    }
}
