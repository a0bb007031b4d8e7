/*
 * Entry point for a BepInEx plugin loaded only in h3vr.exe. On Awake it keeps the logger, applies
 * every Harmony patch in this assembly, and registers the plugin's folder with OtherLoader for a
 * direct load under the "pivot" name.
 */
using UnityEngine;
using BepInEx;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using HarmonyLib;
using OtherLoader;

namespace MelteRen.PIVOT_Rifle_Scope
{
    [BepInPlugin("MelteRen.PIVOT_Rifle_Scope", "PIVOT_Rifle_Scope", "1.0.1")]
    [BepInDependency("h3vr.otherloader", "1.3.0")]
    [BepInProcess("h3vr.exe")]
    [Description("Built with MeatKit")]
    public class PIVOT_Rifle_ScopePlugin : BaseUnityPlugin
    {
        internal static new BepInEx.Logging.ManualLogSource Logger;
        /// <summary>
        /// The directory holding this plugin's assembly, worked out once when the type is
        /// initialised.
        /// </summary>
        private static readonly string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public PIVOT_Rifle_ScopePlugin()
        {
        }

        private void Awake()
        {
            // Assigned before LoadAssets so the logger is available to anything that runs during
            // patching or loading.
            Logger = base.Logger;
            LoadAssets();
        }

        private void LoadAssets()
        {
            var harmony = new Harmony("MelteRen.PIVOT_Rifle_Scope");
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            OtherLoader.OtherLoader.RegisterDirectLoad(BasePath, "MelteRen.PIVOT_Rifle_Scope", "", "", "pivot", "");

        }
    }
}
