/*
 * BepInEx entry point: on Awake it stores the plugin logger in a static field, applies the Harmony
 * patches found in this assembly, and registers this DLL's folder with OtherLoader as a direct
 * load for the m2ft content.
 */
using System.Reflection;
using System.IO;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using FistVR;
using OtherLoader;

using System.ComponentModel;

namespace DalbeTia.M2FT
{
    [BepInPlugin("DalbeTia.M2FT", "M2FT", "1.0.1")]
    [BepInProcess("h3vr.exe")]
    [BepInDependency("h3vr.otherloader", "1.3.0")] 
    [Description("Built with MeatKit")]
    public class M2FTPlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Logger;
        /// <summary>
        /// Folder holding this DLL, so OtherLoader looks for the content beside the plugin.
        /// </summary>
        static readonly string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        private void Awake()
        {
            // Stored statically so the logger is reachable without a plugin instance.
            Logger = base.Logger;
            LoadAssets();
        }
        private void LoadAssets()
        {
            new Harmony("DalbeTia.M2FT").PatchAll(Assembly.GetExecutingAssembly()); 
            OtherLoader.OtherLoader.RegisterDirectLoad(BasePath, "DalbeTia.M2FT", "", "", "m2ft", "");
        }
        
    }
}
