// Stand-in for the plug-in host (BepInEx): the plug-in base class and attributes, config files
// and entries, log sources and the loaded-plug-in list.
namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) { } }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }
    public static class Paths { }
}
namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }
    public class ConfigEntry<T> { }
}
namespace BepInEx.Logging
{
    public class ManualLogSource { }
    public static class Logger { }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader { }
}
