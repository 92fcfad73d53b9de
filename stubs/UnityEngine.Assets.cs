// Stand-in for the engine's assets and built-in components (UnityEngine, UnityEngine.Audio, UnityEngine.Animations):
// textures hold pixels, sprites and materials hold their values, asset bundles hold named assets,
// audio sources, cameras, canvases, renderers and bodies keep the values set on them. Nothing is drawn,
// simulated or played.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter, MiddleRight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] m_pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width; base.height = height; format = textureFormat;
            m_pixels = new Color[Math.Max(0, width * height)];
        }
        public void SetPixels(Color[] colors) { if (colors.Length != m_pixels.Length) throw new ArgumentException("Texture pixel array has the wrong size."); colors.CopyTo(m_pixels, 0); }
        public void SetPixels32(Color32[] colors) { if (colors.Length != m_pixels.Length) throw new ArgumentException("Texture pixel array has the wrong size."); for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i]; }
        public void Apply() { }
        static Texture2D s_white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null) { s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; s_white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return s_white;
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle lies outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), border = border };
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        // Any shader name resolves to one shared shader object with that name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }


    public class Material : Object
    {
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
    }

    // Holds named assets. LoadFromMemory reads a bundle file in the stand-in's plain text form; any other
    // bytes are not a bundle and give null, as in the engine. The lines of the text:
    //   UnityFS-standin:<bundle name>      the first line
    //   # ...                              a comment
    //   <name>: <Type> [<Component> ...]   an asset of that type; a GameObject gets the components listed
    //     <child/path>: [<Component> ...]  (indented) a child of that GameObject, missing parents made on the
    //                                      way, each with the same kind of transform as the GameObject
    //     <member.member> = <value>        (indented) a field or property of the asset or child above, set by
    //                                      reflection; on a GameObject the first name is one of its component
    //                                      types; "@name" is the asset of that name (defined above or itself)
    // A material is just its name. GameObjects in a bundle are assets: they neither wake nor are in the
    // scene until they are instantiated.
    public class AssetBundle : Object
    {
        const string Header = "UnityFS-standin:";
        const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;
        static Dictionary<string, Type> s_types;
        readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string[] lines = binary == null ? new string[0] : System.Text.Encoding.UTF8.GetString(binary).Split('\n');
            if (lines.Length == 0 || !lines[0].StartsWith(Header)) return null;
            var bundle = new AssetBundle { name = lines[0].Substring(Header.Length).Trim() };
            GameObject root = null;
            object target = null;
            foreach (string line in lines.Skip(1))
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                int equals = text.IndexOf(" = ", StringComparison.Ordinal);
                if (equals > 0) { bundle.Set(target, text.Substring(0, equals).Split('.'), 0, text.Substring(equals + 3).Trim()); continue; }
                int colon = text.IndexOf(':');
                if (colon <= 0) throw new FormatException("Not a bundle line: " + text);
                string name = text.Substring(0, colon);
                string[] types = text.Substring(colon + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                GameObject made = null;
                if (char.IsWhiteSpace(line[0])) target = made = Child(root, name);
                else
                {
                    Unscene(root);
                    root = null;
                    Type type = Find(types[0]);
                    types = types.Skip(1).ToArray();
                    Object asset = type == typeof(GameObject) ? root = made = new GameObject(name) { m_activeSelf = false }
                        : typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type)
                        : type == typeof(Material) ? new Material((Shader)null) : (Object)Activator.CreateInstance(type, true);
                    asset.name = name;
                    bundle.m_assets[name] = asset;
                    target = asset;
                }
                foreach (string component in types) made.AddComponent(Find(component));
            }
            Unscene(root);
            return bundle;
        }

        static GameObject Child(GameObject root, string path)
        {
            Transform parent = root.transform;
            foreach (string part in path.Split('/'))
            {
                Transform child = parent.Find(part);
                if (child == null)
                {
                    child = new GameObject(part, root.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes).transform;
                    child.SetParent(parent, false);
                }
                parent = child;
            }
            return parent.gameObject;
        }

        // A finished GameObject asset is taken out of the scene, active in itself but not awoken.
        static void Unscene(GameObject go)
        {
            if (go == null) return;
            go.m_activeSelf = true;
            foreach (GameObject each in go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject)) EngineLoop.Unregister(each);
        }

        static Type Find(string name)
        {
            s_types ??= AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types).Where(t => typeof(Object).IsAssignableFrom(t))
                .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
            return s_types.TryGetValue(name, out Type type) ? type : throw new FormatException("Unknown asset or component type: " + name);
        }
        static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // Sets the member at the end of the path; returns the target, so a struct on the way is written back.
        object Set(object target, string[] path, int index, string value)
        {
            if (target is GameObject go)
            {
                Set(go.GetComponent(Find(path[index])) ?? throw new FormatException(go.name + " has no " + path[index]), path, index + 1, value);
                return go;
            }
            FieldInfo field = target.GetType().GetField(path[index], Members);
            PropertyInfo property = field == null ? target.GetType().GetProperty(path[index], Members) : null;
            Type type = field?.FieldType ?? property?.PropertyType ?? throw new FormatException(target.GetType().Name + " has no " + path[index]);
            object member = index < path.Length - 1 ? Set(field != null ? field.GetValue(target) : property.GetValue(target), path, index + 1, value)
                : value.StartsWith("@") ? m_assets[value.Substring(1)]
                : type == typeof(string) ? value : type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (field != null) field.SetValue(target, member); else property.SetValue(target, member);
            return target;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null) return null;
            if (m_assets.TryGetValue(name, out var a) && a is T t) return t;
            string shortName = System.IO.Path.GetFileNameWithoutExtension(name);
            return m_assets.Values.OfType<T>().FirstOrDefault(x => string.Equals(x.name, shortName, StringComparison.OrdinalIgnoreCase));
        }
        public T[] LoadAllAssets<T>() where T : Object => m_assets.Values.OfType<T>().ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in m_assets.Values) DestroyImmediate(a);
            __destroyed = true;
        }
    }

    // ---- audio: values only, nothing is heard
    public sealed class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    // ---- rendering and scene components: values only
    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new[] { value }; else m_materials[0] = value; }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Camera : Behaviour { }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public class Collider : Component { }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        // Position and rotation of the body are those of its transform.
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    }

    // ---- UI roots
    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

}

namespace UnityEngine.Audio
{
    public class AudioMixer : UnityEngine.Object
    {
        readonly List<AudioMixerGroup> m_groups = new List<AudioMixerGroup>();
        // Groups whose name contains the sub-path, like the engine's search.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            m_groups.Where(g => subPath == null || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }
    public class AudioMixerGroup : UnityEngine.Object { }
}

namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    // Keeps the values set on it; no constraint solving happens here.
    public sealed class PositionConstraint : Behaviour
    {
        readonly List<ConstraintSource> m_sources = new List<ConstraintSource>();
        public Vector3 translationAtRest { get; set; }
        public Vector3 translationOffset { get; set; }
        public bool locked { get; set; }
        public bool constraintActive { get; set; }
        public int AddSource(ConstraintSource source) { m_sources.Add(source); return m_sources.Count - 1; }
    }
}
