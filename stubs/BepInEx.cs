// Stand-in for BepInEx, the plug-in loader: its plug-in attributes, base class and console logging.
using System;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute : Attribute
    {
        /// <summary>
        /// Only the name is kept here, and the GUID and version are dropped. BepInEx keeps all
        /// three as properties.
        /// </summary>
        public BepInPluginAttribute(string guid, string name, string version) => Name = name;

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcessAttribute : Attribute
    {
        public BepInProcessAttribute(string processName)
        {
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin() => Log = Logger.CreateLogSource(
            GetType().GetCustomAttribute<BepInPluginAttribute>()?.Name ?? GetType().Name);

        public ManualLogSource Log { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName) : IDisposable
    {
        private bool disposed;

        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        // A disposed source is no longer heard, as in the loader.
        public void Dispose() => disposed = true;

        private void Write(string level, object data)
        {
            if (!disposed) Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
