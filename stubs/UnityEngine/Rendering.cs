// Stands in for Unity's Shader and Material (and the UnityEngine.Rendering enums they use): no drawing,
// a material only holds the named colours, floats and textures of its shader.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly List<Shader> Loaded = new List<Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> Names = new List<string>();
        readonly (string name, ShaderPropertyType type)[] _properties;

        // Unity loads shaders from its assets; here the game's content makes them.
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            _properties = properties;
            Loaded.Add(this);
        }

        /// <summary>
        /// Settable here, whereas Unity's Shader.renderQueue is read-only and comes from the shader
        /// itself.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public static Shader Find(string name) => Loaded.FirstOrDefault(s => s != null && s.name == name);

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) { Ids[name] = id = Names.Count; Names.Add(name); }
            return id;
        }

        internal static string NameOf(int id) => Names[id];

        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int index) => _properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => _properties[index].type;
        public int FindPropertyIndex(string name) => System.Array.FindIndex(_properties, p => p.name == name);
    }

    public class Material : Object
    {
        Shader _shader;
        Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        Dictionary<int, float> _floats = new Dictionary<int, float>();
        Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        Dictionary<int, Vector4> _tiling = new Dictionary<int, Vector4>();
        HashSet<string> _keywords = new HashSet<string>();
        int _queue = -1;
        internal Renderer _owner;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            _shader = source._shader;
            _colors = new Dictionary<int, Color>(source._colors);
            _floats = new Dictionary<int, float>(source._floats);
            _textures = new Dictionary<int, Texture>(source._textures);
            _tiling = new Dictionary<int, Vector4>(source._tiling);
            _keywords = new HashSet<string>(source._keywords);
            _queue = source._queue;
        }

        protected internal override Object CloneAsset() => new Material(this);

        // A new shader brings its properties' defaults; values already set are kept.
        public Shader shader
        {
            get => _shader;
            set
            {
                _shader = value;
                for (int i = 0; value != null && i < value.GetPropertyCount(); i++)
                {
                    var name = value.GetPropertyName(i);
                    int id = Shader.PropertyToID(name);
                    // The defaults are fixed by this stub: white, or black for names containing
                    // Emission, zero for floats and no texture, whereas Unity uses the defaults
                    // declared in the shader.
                    switch (value.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Color:
                        case ShaderPropertyType.Vector:
                            if (!_colors.ContainsKey(id)) _colors[id] = name.Contains("Emission") ? Color.black : Color.white; break;
                        case ShaderPropertyType.Texture:
                            if (!_tiling.ContainsKey(id)) { _textures[id] = null; _tiling[id] = new Vector4(1, 1, 0, 0); } break;
                        default:
                            if (!_floats.ContainsKey(id)) _floats[id] = 0f; break;
                    }
                }
            }
        }

        public int renderQueue { get => _queue < 0 && _shader != null ? _shader.renderQueue : _queue; set => _queue = value; }

        public bool HasProperty(string name) => _shader != null && _shader.FindPropertyIndex(name) >= 0;
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => _colors.TryGetValue(id, out var c) ? c : default;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => _colors[id] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => _floats.TryGetValue(id, out var f) ? f : 0f;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => _floats[id] = value;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => _textures.TryGetValue(id, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => _textures[id] = value;

        Vector4 Tiling(int id) => _tiling.TryGetValue(id, out var st) ? st : new Vector4(1, 1, 0, 0);
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int id) { var st = Tiling(id); return new Vector2(st.x, st.y); }
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int id, Vector2 value) { var st = Tiling(id); _tiling[id] = new Vector4(value.x, value.y, st.z, st.w); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int id) { var st = Tiling(id); return new Vector2(st.z, st.w); }
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int id, Vector2 value) { var st = Tiling(id); _tiling[id] = new Vector4(st.x, st.y, value.x, value.y); }

        public string[] GetTexturePropertyNames() => _shader == null ? new string[0]
            : Enumerable.Range(0, _shader.GetPropertyCount()).Where(i => _shader.GetPropertyType(i) == ShaderPropertyType.Texture).Select(_shader.GetPropertyName).ToArray();

        /// <summary>
        /// Keywords are only recorded here, whereas in Unity they choose which shader variant is
        /// used.
        /// </summary>
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }
}
