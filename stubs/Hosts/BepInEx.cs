/*
 * Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class with its
 * logger, and the root folder that the host sets.
 */
using System;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>
        /// The BepInEx folder; set by the host.
        /// </summary>
        public static string BepInExRootPath;
    }

    /// <summary>
    /// Writes each line to the console under the plug-in's name.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + source + "] " + data); }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}
