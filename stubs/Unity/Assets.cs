// Stand-in for Unity's UnityEngine asset types: meshes, shaders, materials, textures, sprites, fonts, asset bundles and Resources (plain, for running the plug-in outside the game).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];

        // Setting the vertices sets the count and recomputes the bounds.
        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set
            {
                verts = (Vector3[])value.Clone();
                if (verts.Length == 0)
                {
                    bounds = new Bounds();
                    return;
                }
                Vector3 min = verts[0], max = verts[0];
                foreach (var v in verts)
                {
                    min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                bounds = new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public int vertexCount { get { return verts.Length; } }
        public Bounds bounds { get; private set; }
        public int subMeshCount { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials { get; set; }
    }

    public class Shader : Object
    {
        private readonly string[] propertyNames;
        private readonly ShaderPropertyType[] propertyTypes;

        // Stand-in only: the engine builds shaders itself; here the caller lists the properties.
        public Shader(string name, string[] propertyNames, ShaderPropertyType[] propertyTypes)
        {
            this.name = name;
            this.propertyNames = propertyNames;
            this.propertyTypes = propertyTypes;
        }

        public int GetPropertyCount() { return propertyNames.Length; }
        public string GetPropertyName(int propertyIndex) { return propertyNames[propertyIndex]; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return propertyTypes[propertyIndex]; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        // Copy: same shader, name and values.
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name)
        {
            return shader != null && Array.IndexOf(PropertyNames(shader), name) >= 0;
        }

        public void SetFloat(string name, float value) { floats[name] = value; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public void SetColor(string name, Color value) { colors[name] = value; }

        // Unset values read as 0, null and clear.
        public float GetFloat(string name)
        {
            float value;
            return floats.TryGetValue(name, out value) ? value : 0f;
        }

        public Texture GetTexture(string name)
        {
            Texture value;
            return textures.TryGetValue(name, out value) ? value : null;
        }

        public Color GetColor(string name)
        {
            Color value;
            return colors.TryGetValue(name, out value) ? value : new Color();
        }

        private static string[] PropertyNames(Shader shader)
        {
            var names = new string[shader.GetPropertyCount()];
            for (int i = 0; i < names.Length; i++) names[i] = shader.GetPropertyName(i);
            return names;
        }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4) { name = "black" };
        public static Texture2D normalTexture { get; } = new Texture2D(4, 4) { name = "normal" };

        // RGBA32 with a full mip chain, down to 1x1.
        public Texture2D(int width, int height)
        {
            name = "";
            this.width = width;
            this.height = height;
            format = TextureFormat.RGBA32;
            mipmapCount = 1;
            for (int size = Math.Max(width, height); size > 1; size /= 2) mipmapCount++;
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { name = "", texture = texture, rect = rect };
        }
    }

    public class Font : Object
    {
    }

    // A bundle is any readable file; its art is not here, so each asset is a blank placeholder.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        // Null when the file is missing or cannot be read.
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                File.OpenRead(path).Dispose();
            }
            catch (Exception)
            {
                return null;
            }
            return new AssetBundle { name = Path.GetFileName(path) };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAsset(name, typeof(T)) as T;
        }

        // A GameObject (or any type it fits) gives a placeholder prefab, a Sprite a blank sprite,
        // other types null. Each is named after the last part of the asset path and made once.
        public Object LoadAsset(string name, Type type)
        {
            string kind = type.IsAssignableFrom(typeof(GameObject)) ? "prefab"
                : type.IsAssignableFrom(typeof(Sprite)) ? "sprite" : null;
            if (kind == null) return null;
            Object asset;
            if (loaded.TryGetValue(kind + ":" + name, out asset)) return asset;
            string shortName = Path.GetFileNameWithoutExtension(name);
            asset = kind == "prefab" ? (Object)PlaceholderPrefab(shortName) : PlaceholderSprite(shortName);
            loaded[kind + ":" + name] = asset;
            return asset;
        }

        // A box mesh with one sub-mesh and one "Standard" material whose only set texture is _MainTex.
        private static GameObject PlaceholderPrefab(string name)
        {
            var prefab = new GameObject(name);
            var mesh = new Mesh { name = name };
            mesh.vertices = new[]
            {
                new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(1f, 0f, 1f), new Vector3(-1f, 0f, 1f),
                new Vector3(-1f, 2f, -1f), new Vector3(1f, 2f, -1f), new Vector3(1f, 2f, 1f), new Vector3(-1f, 2f, 1f),
            };
            mesh.subMeshCount = 1;
            prefab.AddComponent<MeshFilter>().sharedMesh = mesh;

            var shader = new Shader("Standard",
                new[] { "_MainTex", "_BumpMap", "_EmissionMap", "_MetallicGlossMap" },
                new[] { ShaderPropertyType.Texture, ShaderPropertyType.Texture, ShaderPropertyType.Texture, ShaderPropertyType.Texture });
            var material = new Material(shader) { name = name };
            material.SetTexture("_MainTex", new Texture2D(4, 4) { name = name + "_MainTex" });
            prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            return prefab;
        }

        private static Sprite PlaceholderSprite(string name)
        {
            var sprite = Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }

    public static class Resources
    {
        // Stand-in only: what the player's build ships, by path (the game stand-in fills it).
        public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // Stand-in only: extra lookups (e.g. a mod's bundle), asked before assets in order; the
        // first result that fits the type wins.
        public static readonly List<Func<string, Type, Object>> loaders = new List<Func<string, Type, Object>>();

        private static readonly Font arial = new Font { name = "Arial" };

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        // Null when nothing matches or the match is not of the type.
        public static Object Load(string path, Type systemTypeInstance)
        {
            foreach (var loader in loaders)
            {
                var found = loader(path, systemTypeInstance);
                if (systemTypeInstance.IsInstanceOfType(found)) return found;
            }
            Object asset;
            return assets.TryGetValue(path, out asset) && systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return path == "Arial.ttf" ? arial as T : null;
        }
    }
}
