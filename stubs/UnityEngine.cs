// Stand-in for the game engine's core (UnityEngine): objects, components, math, time and assets.
// Only the members the mod calls; no rendering, physics or audio happen here.
namespace UnityEngine
{
    public class Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public sealed class GameObject : Object { }
    public class Transform : Component { }
    public class RectTransform : Transform { }
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Color { }
    public struct Rect { }
    public class Sprite : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Material : Object { }
    public class AssetBundle : Object { }
    public class AudioSource : Behaviour { }
    public class AudioClip : Object { }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
    public class Rigidbody : Component { }
    public class Renderer : Component { }
}
namespace UnityEngine.Rendering { }
namespace UnityEngine.Audio
{
    public class AudioMixer : UnityEngine.Object { }
    public class AudioMixerGroup : UnityEngine.Object { }
}
namespace UnityEngine.SceneManagement { }
namespace UnityEngine.AI { }
namespace UnityEngine.Animations { }
