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
                foreach (string listed in names.Split(','))
                {
                    string bundleName = listed.Trim();
                    if (bundleName.Length == 0) continue;
                    AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(path, bundleName));
                    Logger.LogInfo(guid + ": bundle " + bundleName + (bundle == null
                        ? " failed to load"
                        : " loaded, " + bundle.GetAllAssetNames().Length + " assets"));
                }
            }
        }
    }
}
