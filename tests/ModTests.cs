/*
 * Checks the mod's scene behaviours end to end: each test builds objects with the SceneTest
 * helpers Make and Capture, advances the scene with Run, then reads back transforms, materials,
 * property-block tints or logged text. The file's own factories assemble the pieces: Loader points
 * a PrefabLoader at a bundle file, Opaque and Renderer give each mesh one Standard-shader
 * material, Tint reads a renderer's block colour, and Crank places a drill against the crank's hit
 * detector.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using FistVR;
using MelteRen;
using MelteRen.PIVOT_Rifle_Scope;
using UnityEngine;
using Xunit;

public class ModTests : SceneTest
{
    [Fact]
    public void PluginSetsItsLoggerAndRegistersThePivotBundle()
    {
        string output = Capture(() => new GameObject("BepInEx_Manager").AddComponent<PIVOT_Rifle_ScopePlugin>());
        Assert.Contains("MelteRen.PIVOT_Rifle_Scope: bundle pivot loaded, 0 assets", output);
        // Logger is read by reflection as a non-public static field, so renaming it or making it
        // an instance field breaks this test; the expected source name lacks the MelteRen prefix
        // that the log line carries.
        ManualLogSource logger = (ManualLogSource)typeof(PIVOT_Rifle_ScopePlugin)
            .GetField("Logger", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal("PIVOT_Rifle_Scope", logger.SourceName);
    }

    [Fact]
    public void PrefabLoaderSpawnsTheNamedPrefabAtItsPose()
    {
        string bundle = Path.GetTempFileName();
        // The bundle file lists one prefab name per line, as AssetBundle.LoadFromFile reads it, so
        // Crate and Barrel both exist and only Barrel is requested.
        File.WriteAllText(bundle, "Crate\nBarrel\n");
        PrefabLoader loader = Loader(bundle, "Barrel");
        loader.transform.position = new Vector3(1f, 2f, 3f);
        loader.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Run(1);
        // Single fails unless exactly one Barrel(Clone) exists, so a loader that spawns twice or
        // not at all is caught.
        Transform spawned = UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "Barrel(Clone)");
        Assert.Equal(new Vector3(1f, 2f, 3f), spawned.position);
        // Compared to three decimals because the yaw comes back through a quaternion and
        // eulerAngles with float rounding.
        Assert.Equal(90f, spawned.rotation.eulerAngles.y, 3);
    }

    [Fact]
    public void PrefabLoaderSpawnsNothingForAMissingBundleOrAsset()
    {
        string bundle = Path.GetTempFileName();
        File.WriteAllText(bundle, "Crate\n");
        // The first loader finds its bundle but no Barrel in it, the second has no bundle file at
        // all; the failure text must appear, and the Transform count, taken after both loaders
        // exist, must not grow.
        Loader(bundle, "Barrel");
        Loader(bundle + ".missing", "Crate");
        int before = UnityEngine.Object.FindObjectsOfType<Transform>().Length;
        string output = Capture(() => Run(1));
        Assert.Contains("AssetBundle Failed to load", output);
        Assert.Equal(before, UnityEngine.Object.FindObjectsOfType<Transform>().Length);
    }

    private static PrefabLoader Loader(string path, string prefab)
    {
        PrefabLoader loader = Make("Loader").AddComponent<PrefabLoader>();
        loader.PrefabPath = path;
        loader.Prefab_to_Load = prefab;
        return loader;
    }

    private static Material Opaque(string name, int renderQueue = 2000)
    {
        // Built with the public Shader constructor rather than Shader.Find, so no shader file is
        // needed; 2000 is the opaque queue the dither effect replaces, while the 3000 passed for
        // Glass is expected to be left alone.
        Material material = new Material(new Shader("Standard")) { name = name, renderQueue = renderQueue };
        material.SetColor("_Color", new Color(0.5f, 0.4f, 0.3f, 1f));
        return material;
    }

    private static MeshRenderer Renderer(string name, Material material, GameObject parent = null)
    {
        MeshRenderer renderer = Make(name, parent).AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { material };
        return renderer;
    }

    /// <summary>
    /// A renderer with no block set reads back as an all-zero colour, so an alpha of zero in the
    /// asserts means no tint was applied.
    /// </summary>
    private static Color Tint(Renderer renderer)
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block.GetColor("_Color");
    }

    [Fact]
    public void DitherGlassesSwapOpaqueMaterialsTintInteractablesAndRestore()
    {
        Material concrete = Opaque("Concrete");
        MeshRenderer wall = Renderer("Wall", concrete);
        // Part hangs under Gun, whose FVRPhysicalObject is expected to make it interactable, so it
        // is tinted rather than dithered although its own object has no such component.
        MeshRenderer part = Renderer("Part", Opaque("Metal"), Make("Gun").AddComponent<FVRPhysicalObject>().gameObject);
        CustomDitherGlassesEffect glasses = Make("Glasses").AddComponent<CustomDitherGlassesEffect>();
        Run(1);
        Material dither = wall.sharedMaterials[0];
        Assert.Equal("Concrete_Dither", dither.name);
        Assert.Equal("Hidden/MelteRen/MonochromeDither", dither.shader.name);
        Assert.Equal(concrete.GetColor("_Color"), dither.GetColor("_Color"));
        Assert.Equal(16f, dither.GetFloat("_Levels"));
        Assert.Equal(glasses.InteractableTint, Tint(part));
        Assert.Equal("Metal", part.sharedMaterials[0].name);

        // Disabling the component must put back the very same material object, not an equal copy,
        // and clear the interactable's tint.
        glasses.enabled = false;
        Assert.Same(concrete, wall.sharedMaterials[0]);
        Assert.Equal(0f, Tint(part).a);
    }

    [Fact]
    public void SosigsAreTintedNeverDitheredAndTransparentsAndCollectiblesLeftAlone()
    {
        Material concrete = Opaque("Concrete");
        MeshRenderer wall = Renderer("Wall", concrete);
        MeshRenderer floor = Renderer("Floor", concrete);
        MeshRenderer window = Renderer("Window", Opaque("Glass", 3000));
        MeshRenderer sosigSkin = Renderer("SosigSkin", Opaque("Skin"));
        // The sosig skin is both listed in Sosig.Renderers and carries FVRPhysicalObject;
        // SosigTint is expected, so the sosig case wins over the interactable one.
        sosigSkin.gameObject.AddComponent<Sosig>().Renderers = new Renderer[] { sosigSkin };
        sosigSkin.gameObject.AddComponent<FVRPhysicalObject>();
        MeshRenderer pickup = Renderer("Pickup", Opaque("Heart"));
        pickup.gameObject.AddComponent<HealthPickUp>();
        CustomDitherGlassesEffect glasses = Make("Glasses").AddComponent<CustomDitherGlassesEffect>();
        Run(60);
        // Wall and Floor share one concrete material, and Assert.Same shows they end up sharing
        // one dither material too rather than one copy each.
        Assert.Same(wall.sharedMaterials[0], floor.sharedMaterials[0]);
        Assert.Equal("Glass", window.sharedMaterials[0].name);
        Assert.Equal("Skin", sosigSkin.sharedMaterials[0].name);
        Assert.Equal(glasses.SosigTint, Tint(sosigSkin));
        Assert.Equal("Heart", pickup.sharedMaterials[0].name);
        Assert.Equal(0f, Tint(pickup).a);
    }

    /// <summary>
    /// The bit ends up at z 0.03 (0.3 - 0.27), inside the 0.1 m detector box centred on the crank;
    /// with bitTouches false the bit is lifted 1 m away and the drill's 0.6 m body box, spanning z
    /// 0 to 0.6, overlaps the detector instead.
    /// </summary>
    private static HandCrankFrankOverhaul Crank(float motorSpeed, bool bitTouches, bool triggerDetector)
    {
        HandCrankFrankOverhaul crank = Make("HandCrankFrank").AddComponent<HandCrankFrankOverhaul>();
        crank.GunBarrels = Make("GunBarrels", crank.gameObject).transform;
        GameObject detector = Make("Detector", crank.gameObject);
        BoxCollider box = detector.AddComponent<BoxCollider>();
        box.size = new Vector3(0.1f, 0.1f, 0.1f);
        box.isTrigger = triggerDetector;
        detector.AddComponent<HandCrankDrillHitDetector>().Crank = crank;

        Drill drill = Make("Drill", null, new Vector3(0f, 0f, 0.3f)).AddComponent<Drill>();
        GameObject bit = Make("Bit", drill.gameObject, new Vector3(0f, 0f, -0.27f));
        SphereCollider bitCollider = bit.AddComponent<SphereCollider>();
        bitCollider.radius = 0.02f;
        drill.DrillBit = bitCollider;
        drill.SpinnyBit = bit.transform;
        // The drill's body reaches the detector when the bit doesn't.
        if (!bitTouches) bit.transform.localPosition = new Vector3(0f, 1f, 0f);
        if (!bitTouches) drill.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.6f);
        drill.RunMotor(motorSpeed);
        return crank;
    }

    [Fact]
    public void RunningDrillTurnsTheCrankEachPhysicsStep()
    {
        HandCrankFrankOverhaul crank = Crank(0.8f, true, false);
        Run(3);
        // Three steps at speed 0.8 give 2.4 times DegreesPerMotorSpeed, so the barrels turn on
        // every step the motor runs, not once.
        Assert.Equal(3 * 0.8f * crank.DegreesPerMotorSpeed, crank.GunBarrels.localEulerAngles.z, 3);
    }

    [Theory]
    [InlineData(0.05f, true, false, false)]
    [InlineData(0.1f, true, false, false)]
    [InlineData(0.8f, false, false, false)]
    [InlineData(0.8f, true, true, true)]
    public void SlowMotorOrBodyTouchDoesNothingAndTriggersCount(float motorSpeed, bool bitTouches, bool triggerDetector, bool turns)
    {
        // Rows: speeds 0.05 and 0.1 are too slow to turn the barrels, a body-only touch at 0.8
        // turns nothing, and a bit touch on a trigger detector turns like one on a solid collider.
        HandCrankFrankOverhaul crank = Crank(motorSpeed, bitTouches, triggerDetector);
        Run(1);
        Assert.Equal(turns ? motorSpeed * crank.DegreesPerMotorSpeed : 0f, crank.GunBarrels.localEulerAngles.z, 3);
    }
}
