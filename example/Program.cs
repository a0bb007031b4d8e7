// The start: does the host's part for the mod. It loads the plugin as BepInEx would, lays out
// what the mod's prefabs would hold through the engine and game stand-ins, runs frames, drags
// the rangefinder's knob once and prints what each part shows.
// Usage: dotnet run --project example -- <wall distance m> <zero distance m>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using FistVR;
using MelteRen;
using MelteRen.PIVOT_Rifle_Scope;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private const float FrameTime = 1f / 90f;

    /// <summary>
    /// Returns 2 when the arguments are wrong, with nothing built or run. Otherwise it returns 0
    /// after printing the report.
    /// </summary>
    private static int Main(string[] args)
    {
        float wallDistance, zeroDistance;
        // Both arguments must parse as finite numbers above zero, with invariant culture, so the
        // decimal separator is always '.'. Some examples: "0" and "-5" fail the > 0 test, "NaN"
        // fails it as well, and "1e40" overflows to infinity and is rejected.
        if (args.Length != 2 || !TryPositive(args[0], out wallDistance) || !TryPositive(args[1], out zeroDistance))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <wall distance m> <zero distance m>  (both positive numbers)");
            return 2;
        }
        // This has to be set before the first Step. With the stub's default of 0.02 s, a 1/90 s
        // frame would run a physics step only about every second frame.
        Time.fixedDeltaTime = FrameTime;

        // BepInEx: the plugin is a component on the manager object.
        BepInPlugin info = typeof(PIVOT_Rifle_ScopePlugin).GetCustomAttribute<BepInPlugin>();
        // Name and version come from the plugin class's BepInPlugin attribute, read by reflection,
        // as the loader would.
        Console.WriteLine("Plugin: " + info.Name + " " + info.Version);
        // The plugin is not called directly. It receives engine messages from the first Run frame
        // on, because each Step broadcasts to every live behaviour.
        new GameObject("BepInEx_Manager").AddComponent<PIVOT_Rifle_ScopePlugin>();

        // The round type's data in the ammo manager: drop (m) by distance (km), drag by Mach.
        AM.SRoundDisplayDataDic[FireArmRoundType.Rifle762] = new FVRFireArmRoundDisplayData
        {
            BulletDropCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.1f, -0.07f), new Keyframe(0.3f, -0.68f), new Keyframe(0.5f, -2.1f), new Keyframe(1f, -11f))
        };
        // Both curves are evaluated by straight lines between keys. Drop at 0.2 km is -0.07 +
        // (-0.68 + 0.07) × 0.5 = -0.375 m. Drag at Mach 1.0 is 0.2 + 0.22 × 0.5 = 0.31. Without
        // this line AM.BDCC stays empty, which evaluates to 0, meaning no drag.
        AM.BDCC = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.9f, 0.2f), new Keyframe(1.1f, 0.42f), new Keyframe(2f, 0.32f), new Keyframe(3f, 0.26f));

        // A rifle facing +Z, its chamber holding a round, and a wall ahead at the first argument.
        GameObject rifleObject = Make("Rifle", null, new Vector3(0f, 1.5f, 0f));
        // The rifle stands 1.5 m up at the origin, so its bore points down +Z at the wall's
        // height.
        FVRFireArm rifle = rifleObject.AddComponent<FVRFireArm>();
        rifle.RoundType = FireArmRoundType.Rifle762;
        rifle.Muzzle = Make("Muzzle", rifleObject, new Vector3(0f, 0f, 0.6f)).transform;
        // The chamber is a child of the rifle, because FVRFireArm.GetChambers looks for chambers
        // among the rifle's children.
        FVRFireArmChamber chamber = Make("Chamber", rifleObject, Vector3.zero).AddComponent<FVRFireArmChamber>();
        chamber.RoundType = FireArmRoundType.Rifle762;
        // The round is placed on its own child object and then loaded. The chamber's round type
        // and the round's type both match the rifle's Rifle762.
        chamber.SetRound(MakeRound("ChamberedRound", Make("RoundHolder", chamber.gameObject, Vector3.zero), FireArmRoundType.Rifle762));

        GameObject wall = Make("Wall", null, new Vector3(0f, 1.5f, wallDistance + 0.5f));
        // At 40 × 40 m, the wall is large enough that rays from the scope or the rangefinder at
        // small angles still hit it.
        wall.AddComponent<BoxCollider>().size = new Vector3(40f, 40f, 1f);
        Material concrete = MakeMaterial("Concrete", 2000);
        wall.AddComponent<MeshRenderer>().sharedMaterials = new[] { concrete };

        // The scope, mounted on the rifle: its camera 5 cm above the bore line.
        GameObject scopeObject = Make("PIPScope", rifleObject, new Vector3(0f, 0.05f, 0f));
        PIPScope scope = scopeObject.AddComponent<PIPScope>();
        scope.scopeCamTransform = Make("ScopeCam", scopeObject, Vector3.zero).transform;
        scope.reticleIllumination = new Color(1f, 0.2f, 0.1f, 1f);
        // The mount's Parent is the rifle and the attachment's curMount is the mount. This chain,
        // scope → attachment → mount → rifle, is how the scope's parts can reach the firearm.
        FVRFireArmAttachmentMount mount = Make("ScopeMount", rifleObject, Vector3.zero).AddComponent<FVRFireArmAttachmentMount>();
        mount.Parent = rifle;
        FVRFireArmAttachment attachment = scopeObject.AddComponent<FVRFireArmAttachment>();
        attachment.curMount = mount;
        PIPScopeController controller = scopeObject.AddComponent<PIPScopeController>();
        controller.PScope = scope;
        controller.Attachment = attachment;
        // The zero argument is merged into the standard list, with duplicates dropped and the list
        // sorted. Zero 250 gives [100, 200, 250, 300, 500, 1000] with index 2. Zero 300 stays a
        // single entry at index 3. Because the argument is always in the list, IndexOf cannot
        // return -1.
        controller.ZeroDistanceValues = new[] { 100f, 200f, 300f, 500f, 1000f, zeroDistance }.Distinct().OrderBy(d => d).ToList();
        controller.ZeroDistanceIndex = controller.ZeroDistanceValues.IndexOf(zeroDistance);
        // One empty reticle is added so that the controller's reticle list is not empty.
        controller.Reticles.Add(new PIPScope.Reticle());

        GameObject angleObject = Make("AngleAttach", scopeObject, Vector3.zero, false);
        PIPScopeAngleAttach angleAttach = angleObject.AddComponent<PIPScopeAngleAttach>();
        angleAttach.AngleChild = Make("AngleChild", angleObject, Vector3.zero).transform;
        angleAttach.DebugAngleCalculation = false;
        angleObject.SetActive(true);

        GameObject helperObject = Make("RangeHelper", scopeObject, Vector3.zero, false);
        PIPScopeRangeHelper helper = helperObject.AddComponent<PIPScopeRangeHelper>();
        helper.ScopeController = controller;
        GameObject panel = Make("Panel", helperObject, Vector3.zero);
        helper.DisplayCanvas = panel.AddComponent<Canvas>();
        helper.RangeText = MakeText("Range", panel);
        helper.TargetRangeText = MakeText("TargetRange", panel);
        helper.TargetAngleText = MakeText("TargetAngle", panel);
        helper.IndicatorAngleMradText = MakeText("IndicatorMrad", panel);
        helper.DropPointer = Make("DropPointer", helperObject, Vector3.zero).transform;
        helperObject.SetActive(true);

        // The clip-on rangefinder, snapped onto a mount on the scope; its knob to one side.
        Transform rangefinderMount = Make("RangefinderMount", scopeObject, new Vector3(0.04f, 0.03f, 0f)).transform;
        // The rangefinder is made at the world origin with no parent. Only MountPoint ties it to
        // the scope.
        GameObject rangefinderObject = Make("Rangefinder", null, Vector3.zero);
        RangefinderAttach rangefinder = rangefinderObject.AddComponent<RangefinderAttach>();
        rangefinder.MountPoint = rangefinderMount;
        // ~0 sets every bit, so the rangefinder's laser mask covers all layers.
        rangefinder.LM_LaserPoint = ~0;
        rangefinder.ZeroDistance = zeroDistance;
        rangefinder.RangeText = MakeText("RangefinderRange", rangefinderObject);
        rangefinder.AngleText = MakeText("RangefinderAngle", rangefinderObject);
        rangefinder.RangeTextMesh = Make("RangeMesh", rangefinderObject, Vector3.zero).AddComponent<TextMesh>();
        rangefinder.AngleChild = Make("RangefinderAngleChild", rangefinderObject, Vector3.zero).transform;
        rangefinder.Knob = Make("Knob", rangefinderObject, new Vector3(0.05f, 0f, 0f)).transform;
        Make("RangefinderBody", rangefinderObject, Vector3.zero).AddComponent<MeshRenderer>().sharedMaterials = new[] { MakeMaterial("Plastic", 2000) };

        // A prefab spawner pointed at the example's small bundle.
        GameObject spawnerObject = Make("PrefabSpawner", null, new Vector3(3f, 0f, 10f));
        spawnerObject.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        PrefabLoader spawner = spawnerObject.AddComponent<PrefabLoader>();
        // The bundle is looked for next to the built program, not in the working directory.
        spawner.PrefabPath = Path.Combine(AppContext.BaseDirectory, "example_bundle");
        spawner.Prefab_to_Load = "TargetStand";

        // Scene renderers for the dither glasses: floor (same material as the wall), a window,
        // a sosig, a health pick-up.
        Make("Floor", null, Vector3.zero).AddComponent<MeshRenderer>().sharedMaterials = new[] { concrete };
        // The glass gets render queue 3000, the engine's transparent queue. All the other
        // materials use 2000, the geometry queue.
        Make("Window", null, new Vector3(-3f, 1f, 4f)).AddComponent<MeshRenderer>().sharedMaterials = new[] { MakeMaterial("Glass", 3000) };
        GameObject sosigObject = Make("Sosig", null, new Vector3(2f, 0f, 20f));
        SkinnedMeshRenderer sosigSkin = sosigObject.AddComponent<SkinnedMeshRenderer>();
        sosigSkin.sharedMaterials = new[] { MakeMaterial("SosigSkin", 2000) };
        // The sosig lists its skin in Renderers, so code can reach that renderer through the Sosig
        // as well as through a scene search.
        sosigObject.AddComponent<Sosig>().Renderers = new Renderer[] { sosigSkin };
        GameObject pickup = Make("HealthPickUp", null, new Vector3(-2f, 0f, 6f));
        pickup.AddComponent<HealthPickUp>();
        pickup.AddComponent<MeshRenderer>().sharedMaterials = new[] { MakeMaterial("Heart", 2000) };
        CustomDitherGlassesEffect glasses = Make("DitherGlasses", null, Vector3.zero).AddComponent<CustomDitherGlassesEffect>();

        // A drill running against the hand crank's detector.
        GameObject crankObject = Make("HandCrankFrank", null, new Vector3(-5f, 1f, 0f));
        HandCrankFrankOverhaul crank = crankObject.AddComponent<HandCrankFrankOverhaul>();
        crank.GunBarrels = Make("GunBarrels", crankObject, Vector3.zero).transform;
        GameObject detectorObject = Make("CrankDetector", crankObject, new Vector3(0f, 0f, 0.2f));
        detectorObject.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.05f, 0.05f);
        detectorObject.AddComponent<HandCrankDrillHitDetector>().Crank = crank;
        GameObject drillObject = Make("Drill", null, new Vector3(-5f, 1f, 0.3f));
        Drill drill = drillObject.AddComponent<Drill>();
        // The bit lies at z = 0.3 - 0.07 = 0.23 with a radius of 1 cm, so it spans 0.22 to 0.24.
        // The detector box spans 0.175 to 0.225. The 5 mm overlap puts the two colliders in
        // contact on every physics step.
        GameObject bit = Make("DrillBit", drillObject, new Vector3(0f, 0f, -0.07f));
        SphereCollider bitCollider = bit.AddComponent<SphereCollider>();
        bitCollider.radius = 0.01f;
        drill.DrillBit = bitCollider;
        drill.SpinnyBit = bit.transform;
        // HandCrankFrankOverhaul.ApplyDrillHit(0.8) turns GunBarrels by 0.8 × 10 = 8° per call.
        drill.RunMotor(0.8f);

        // A universal chamber with an unspent round lying next to it.
        UniversalFireArmChamber universal = Make("UniversalChamber", null, new Vector3(5f, 0f, 0f)).AddComponent<UniversalFireArmChamber>();
        universal.RoundType = FireArmRoundType.Pistol9mm;
        GameObject looseRound = Make("LooseRound", null, new Vector3(5.03f, 0f, 0f));
        MakeRound("LooseRound", looseRound, FireArmRoundType.Magnum338);
        looseRound.AddComponent<SphereCollider>().radius = 0.01f;

        // 60 frames of 1/90 s make about 0.67 s of scene time and 60 physics steps.
        Run(60);
        int physicsSteps = 60;

        // One drag on the knob: 500 px up.
        Collider knobCollider = rangefinder.Knob.GetComponent<Collider>();
        EngineHost.PressMouse(knobCollider, new Vector3(400f, 300f, 0f));
        EngineHost.MoveMouse(new Vector3(400f, 800f, 0f));
        Run(1);
        EngineHost.ReleaseMouse();
        Run(1);
        // This counts the two frames run during the drag, each of which made one physics step.
        physicsSteps += 2;

        Console.WriteLine();
        Console.WriteLine("Scope (PIPScopeAngleAttach), zero " + F(zeroDistance) + " m, wall " + F(wallDistance) + " m:");
        Console.WriteLine("  RangeText:      " + angleAttach.RangeText.text);
        Console.WriteLine("  LaserRangeText: " + angleAttach.LaserRangeText.text);
        Console.WriteLine("  AngleText:      " + angleAttach.AngleText.text.Replace("\n", " | "));
        // Euler angles read back in the range 0 to 360, so Signed turns small downward tilts such
        // as 359.9 into -0.1.
        Console.WriteLine("  AngleChild X:   " + F(Signed(angleAttach.AngleChild.localEulerAngles.x), "F4") + " deg");
        Console.WriteLine("Range helper (PIPScopeRangeHelper):");
        Console.WriteLine("  RangeText: " + helper.RangeText.text + "   TargetRangeText: " + helper.TargetRangeText.text);
        Console.WriteLine("  TargetAngleText: " + helper.TargetAngleText.text + " deg   IndicatorAngleMradText: " + helper.IndicatorAngleMradText.text + " mrad");
        Console.WriteLine("  DropPointer X: " + F(Signed(helper.DropPointer.localEulerAngles.x), "F4") + " deg   text colour: " + helper.RangeText.color);
        Console.WriteLine("Rangefinder (RangefinderAttach):");
        Console.WriteLine("  RangeText: " + rangefinder.RangeText.text + "   AngleText: " + rangefinder.AngleText.text + "   TextMesh: " + rangefinder.RangeTextMesh.text);
        Console.WriteLine("  AngleChild X: " + F(Signed(rangefinder.AngleChild.localEulerAngles.x), "F4") + " deg");
        Console.WriteLine("  knob dragged 500 px: ManualAngle " + F(rangefinder.ManualAngle) + " deg, knob X " + F(Signed(rangefinder.Knob.localEulerAngles.x)) + " deg");
        // The name is searched with the "(Clone)" suffix that instantiating a prefab adds.
        Transform spawned = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "TargetStand(Clone)");
        Console.WriteLine("Prefab spawn (PrefabLoader): " + (spawned == null ? "nothing spawned" : spawned.name + " at " + spawned.position.ToString("F2") + ", rotation " + spawned.rotation.eulerAngles.ToString("F1")));
        Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
        // A renderer counts as dithered when any of its shared materials has a name ending in
        // "_Dither". Null slots are skipped.
        int swapped = renderers.Count(r => r.sharedMaterials.Any(m => m != null && m.name.EndsWith("_Dither")));
        // A renderer counts as tinted when its property block holds a _Color with alpha above
        // zero.
        int tinted = renderers.Count(r => { MaterialPropertyBlock block = new MaterialPropertyBlock(); r.GetPropertyBlock(block); return block.GetColor("_Color").a > 0f; });
        Console.WriteLine("Dither glasses (CustomDitherGlassesEffect): " + (glasses.DitherShader == null ? "shader missing" : "shader " + glasses.DitherShader.name) + ", " + swapped + " renderers dithered, " + tinted + " tinted, of " + renderers.Length);
        Console.WriteLine("Drill crank (HandCrankFrankOverhaul): " + physicsSteps + " physics steps at motor speed 0.8, GunBarrels Z " + F(crank.GunBarrels.localEulerAngles.z) + " deg (mod 360)");
        Console.WriteLine("Universal chamber: round type " + universal.RoundType);
        return 0;
    }

    private static bool TryPositive(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0f && !float.IsInfinity(value);
    }

    private static void Run(int frames)
    {
        // Each Step advances Time.time by FrameTime and runs one physics step.
        for (int i = 0; i < frames; i++) EngineHost.Step(FrameTime);
    }

    private static GameObject Make(string name, GameObject parent, Vector3 localPosition, bool active = true)
    {
        GameObject go = new GameObject(name);
        // Activation is set before parenting. A child made inactive therefore stays inactive under
        // an active parent until SetActive(true) is called.
        go.SetActive(active);
        // Passing false for worldPositionStays lets localPosition on the next line place the
        // object relative to its parent.
        if (parent != null) go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static Text MakeText(string name, GameObject parent)
    {
        return Make(name, parent, Vector3.zero).AddComponent<Text>();
    }

    private static Material MakeMaterial(string name, int renderQueue)
    {
        // Each material gets its own Standard shader instance. Its name and queue are what the
        // report and the dither effect can tell it apart by.
        Material material = new Material(new Shader("Standard")) { name = name, renderQueue = renderQueue };
        material.SetColor("_Color", Color.white);
        return material;
    }

    private static FVRFireArmRound MakeRound(string name, GameObject holder, FireArmRoundType type)
    {
        FVRFireArmRound round = holder.AddComponent<FVRFireArmRound>();
        round.RoundType = type;
        // The projectile is a child made inactive. It serves as a prefab-like template holding the
        // bullet's data, and Broadcast never sends it frame messages.
        GameObject projectile = Make(name + "Projectile", holder, Vector3.zero, false);
        BallisticProjectile ballistics = projectile.AddComponent<BallisticProjectile>();
        // The bullet is 850 m/s, 9.7 g, 7.82 mm across and 30 mm long.
        ballistics.MuzzleVelocityBase = 850f;
        ballistics.Mass = 0.0097f;
        ballistics.Dimensions = new Vector3(0.00782f, 0.00782f, 0.03f);
        round.BallisticProjectilePrefab = projectile;
        return round;
    }

    private static float Signed(float degrees)
    {
        // 350 becomes -10. Exactly 180 stays 180.
        return degrees > 180f ? degrees - 360f : degrees;
    }

    private static string F(float value, string format = "F1")
    {
        // Invariant culture makes the report print '.' as the decimal point on any system locale.
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}
