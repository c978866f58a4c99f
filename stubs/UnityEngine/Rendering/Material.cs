// Stand-in for UnityEngine's Material and Shader: a material keeps the properties set on it (by
// Shader.PropertyToID id), a shader is a named handle, and shader globals live in a static table.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A named shader handle. Find returns the same shader for the same name; PropertyToID hands out
    /// one stable id per property name; global values are kept in a static table.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shadersByName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> idsByName = new Dictionary<string, int>();
        private static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();

        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }

            Shader shader;
            if (!shadersByName.TryGetValue(name, out shader) || shader == null)
            {
                shader = new Shader();
                shader.name = name;
                shadersByName[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (name == null)
            {
                name = string.Empty;
            }

            int id;
            if (!idsByName.TryGetValue(name, out id))
            {
                id = idsByName.Count;
                idsByName[name] = id;
            }
            return id;
        }

        public static void SetGlobalVector(string name, Vector4 value)
        {
            globalVectors[PropertyToID(name)] = value;
        }

        internal static bool TryGetGlobalVector(int nameID, out Vector4 value)
        {
            return globalVectors.TryGetValue(nameID, out value);
        }
    }

    /// <summary>
    /// Holds a shader and the property values set on it, keyed by Shader.PropertyToID of the name.
    /// Colours and vectors share one table (as in Unity); a texture's scale/offset is kept per
    /// texture property. A colour never set on the material falls back to the shader global.
    /// </summary>
    public class Material : Object
    {
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private Shader shaderValue;
        private Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private Dictionary<int, float> floats = new Dictionary<int, float>();
        private Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private Dictionary<int, Vector4> textureScaleOffsets = new Dictionary<int, Vector4>();

        /// <summary>The renderer whose Renderer.material copy this is, if any.</summary>
        internal Renderer instanceOwner;

        public Material(Shader shader)
        {
            shaderValue = shader;
        }

        public Material(Material source)
        {
            CopyFrom(source);
            if (source != null)
            {
                name = source.name;
            }
        }

        public Shader shader
        {
            get { return shaderValue; }
            set { shaderValue = value; }
        }

        /// <summary>The "_Color" property. A material that never had it set reads white, the tint default.</summary>
        public Color color
        {
            get { return GetColor(ColorId); }
            set { SetColor(ColorId, value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale(MainTexId); }
            set { SetTextureScale(MainTexId, value); }
        }

        /// <summary>Whether the property has a value on this material (shaders carry no property lists here).</summary>
        public bool HasProperty(string name)
        {
            int nameID = Shader.PropertyToID(name);
            return vectors.ContainsKey(nameID) || floats.ContainsKey(nameID) || textures.ContainsKey(nameID);
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetColor(int nameID, Color value)
        {
            vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);
        }

        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        public Color GetColor(int nameID)
        {
            Vector4 v;
            if (vectors.TryGetValue(nameID, out v) || Shader.TryGetGlobalVector(nameID, out v))
            {
                return new Color(v.x, v.y, v.z, v.w);
            }
            return nameID == ColorId ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        public void SetVector(string name, Vector4 value)
        {
            vectors[Shader.PropertyToID(name)] = value;
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            floats[nameID] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            textures[nameID] = value;
        }

        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 st = GetScaleOffset(nameID);
            textureScaleOffsets[nameID] = new Vector4(st.x, st.y, value.x, value.y);
        }

        private void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = GetScaleOffset(nameID);
            textureScaleOffsets[nameID] = new Vector4(value.x, value.y, st.z, st.w);
        }

        private Vector2 GetTextureScale(int nameID)
        {
            Vector4 st = GetScaleOffset(nameID);
            return new Vector2(st.x, st.y);
        }

        /// <summary>Nothing is drawn here; the pass is always available.</summary>
        public bool SetPass(int pass)
        {
            return true;
        }

        private void CopyFrom(Material source)
        {
            if (source == null)
            {
                return;
            }
            shaderValue = source.shaderValue;
            vectors = new Dictionary<int, Vector4>(source.vectors);
            floats = new Dictionary<int, float>(source.floats);
            textures = new Dictionary<int, Texture>(source.textures);
            textureScaleOffsets = new Dictionary<int, Vector4>(source.textureScaleOffsets);
        }

        private Vector4 GetScaleOffset(int nameID)
        {
            Vector4 st;
            if (textureScaleOffsets.TryGetValue(nameID, out st))
            {
                return st;
            }
            return new Vector4(1f, 1f, 0f, 0f);
        }
    }
}
