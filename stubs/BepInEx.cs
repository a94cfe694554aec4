// Stand-in for the BepInEx mod loader, the plug-in's host: the attribute and base class it uses.
// The logger prints to the console.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
        }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; } = new ManualLogSource();
    }

    public class ManualLogSource
    {
        public void LogInfo(object data) => Console.WriteLine("[Info] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning] " + data);
    }
}
