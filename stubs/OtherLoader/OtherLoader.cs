// Stand-in for the OtherLoader mod loader: registers a plugin's asset bundles and loads them
// through the engine's AssetBundle.LoadFromFile. Not OtherLoader itself.
using System.IO;
using UnityEngine;

namespace OtherLoader
{
    public class OtherLoader
    {
        private static readonly BepInEx.Logging.ManualLogSource Logger = new BepInEx.Logging.ManualLogSource("OtherLoader");

        /// <summary>Loads each bundle named in the comma-separated lists from the folder path.</summary>
        public static void RegisterDirectLoad(string path, string guid, string dependancies, string loadFirst, string loadAny, string loadLast)
        {
            foreach (string names in new[] { loadFirst, loadAny, loadLast })
            {
                foreach (string bundleName in names.Split(','))
                {
                    if (bundleName.Trim().Length == 0) continue;
                    AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(path, bundleName.Trim()));
                    Logger.LogInfo(bundle == null
                        ? guid + ": bundle " + bundleName.Trim() + " failed to load"
                        : guid + ": bundle " + bundleName.Trim() + " loaded, " + bundle.GetAllAssetNames().Length + " assets");
                }
            }
        }
    }
}
