// Stand-in for BepInEx, the loader that starts the plug-in: the plug-in base class, its attributes
// and the log source. Written from the calls in src/, not BepInEx's code.
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class BepInPlugin : System.Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class BepInProcess : System.Attribute
    {
        public BepInProcess(string processName) { }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : System.Attribute
    {
        public BepInDependency(string guid, string minimumVersion) { }
    }

    /// <summary>A plug-in: a behaviour whose log source is named from its [BepInPlugin].</summary>
    public class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
    }
}
