/*
 * Loads an asset bundle from the file at PrefabPath when the object starts, then instantiates the
 * asset named Prefab_to_Load at this object's position and rotation. A failed load is logged and a
 * missing asset is skipped; in either case nothing is spawned.
 */
using UnityEngine;

public class PrefabLoader : MonoBehaviour
{
    private AssetBundle LoadedPrefabAssetBundle;
    public string PrefabPath;
    public string Prefab_to_Load;

    private void Start()
    {
        LoadPrefab(PrefabPath);
        ActivatePrefab(Prefab_to_Load);
    }

    private void LoadPrefab(string bundleURL)
    {
        LoadedPrefabAssetBundle = AssetBundle.LoadFromFile(bundleURL);
        if (LoadedPrefabAssetBundle == null)
        {
            Debug.Log("AssetBundle Failed to load");
        }
        else
        {
            Debug.Log("Loaded AssetBundle " + PrefabPath);
        }
    }

    private void ActivatePrefab(string Prefab_to_Load)
    {
        if (LoadedPrefabAssetBundle == null) return;
        Object prefab = LoadedPrefabAssetBundle.LoadAsset(Prefab_to_Load);
        if (prefab == null) return;
        Object.Instantiate(prefab, base.transform.position, base.transform.rotation);
    }
}
