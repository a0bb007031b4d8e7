// Stand-in for the game engine's rendering data, assets and UI (UnityEngine, UnityEngine.UI):
// shaders found by the *.shader files beside the program, materials and property blocks as
// plain property stores, asset bundles read from text files, canvases and texts. Nothing is
// drawn. Not the engine itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Material and Renderer keep each value in a dictionary holding whatever was last set, and
    /// Renderer copies material arrays and block colours in and out, so callers never share its
    /// storage.
    /// </summary>
    public class Shader : Object
    {
        private static Dictionary<string, Shader> s_declared;

        /// <summary>For a host: a shader of the game's own, such as a scene material's.</summary>
        public Shader(string name) { this.name = name; }

        /// <summary>The shader that a *.shader file beside the running program declares by this name, else null.</summary>
        public static Shader Find(string name)
        {
            if (s_declared == null)
            {
                s_declared = new Dictionary<string, Shader>();
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.shader"))
                {
                    Match m = Regex.Match(File.ReadAllText(file), "Shader\\s+\"([^\"]+)\"");
                    if (m.Success) s_declared[m.Groups[1].Value] = new Shader(m.Groups[1].Value);
                }
            }
            Shader shader;
            return s_declared.TryGetValue(name, out shader) ? shader : null;
        }
    }

    public class Texture : Object
    {
    }

    public class Font : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public Shader shader;
        /// <summary>Geometry (opaque) queue by default.</summary>
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>
        /// True only once a Set call has stored the name, unlike Unity, where the answer comes from
        /// the properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string propertyName) { return m_properties.ContainsKey(propertyName); }
        public void SetTexture(string propertyName, Texture value) { m_properties[propertyName] = value; }
        public Texture GetTexture(string propertyName) { return Get<Texture>(propertyName); }
        public void SetColor(string propertyName, Color value) { m_properties[propertyName] = value; }
        public Color GetColor(string propertyName) { return Get<Color>(propertyName); }
        public void SetFloat(string propertyName, float value) { m_properties[propertyName] = value; }
        public float GetFloat(string propertyName) { return Get<float>(propertyName); }

        private T Get<T>(string propertyName)
        {
            object value;
            return m_properties.TryGetValue(propertyName, out value) ? (T)value : default(T);
        }
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) { m_colors[name] = value; }

        public Color GetColor(string name)
        {
            Color value;
            return m_colors.TryGetValue(name, out value) ? value : new Color(0f, 0f, 0f, 0f);
        }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private Dictionary<string, Color> m_block = new Dictionary<string, Color>();

        public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = (Material[])value.Clone(); } }
        /// <summary>
        /// Returns the same material objects as sharedMaterials, unlike Unity, where reading
        /// materials gives the renderer its own copies of them.
        /// </summary>
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }

        /// <summary>Copies the block's values onto the renderer; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block = properties == null ? new Dictionary<string, Color>() : new Dictionary<string, Color>(properties.m_colors);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_colors = new Dictionary<string, Color>(m_block);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        /// <summary>Null when the file is missing; else each non-empty line names a prefab.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                bundle.m_prefabs[line] = new GameObject(line, false, true);
            }
            return bundle;
        }

        public Object LoadAsset(string name)
        {
            GameObject prefab;
            return name != null && m_prefabs.TryGetValue(name, out prefab) ? prefab : null;
        }

        public string[] GetAllAssetNames() { return m_prefabs.Keys.ToArray(); }
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Makes a new, empty object on every call, named after the path, unlike Unity, which
            // hands back the engine's own built-in asset.
            T resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = path;
            return resource;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
    }

    public class TextMesh : Component
    {
        public string text;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public float dynamicPixelsPerUnit = 1f;
    }

    public class GraphicRaycaster : Behaviour
    {
    }

    public class Text : Behaviour
    {
        public string text = string.Empty;
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public Color color = Color.white;
    }
}
