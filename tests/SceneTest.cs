using System;
using System.IO;
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts each test on an empty scene, with the game's tables reset.</summary>
public abstract class SceneTest : IDisposable
{
    protected const float Frame = 0.02f;

    protected SceneTest()
    {
        EngineHost.Clear();
        Time.fixedDeltaTime = Frame;
        AM.SRoundDisplayDataDic.Clear();
        AM.ChamberVelMultCurves.Clear();
        AM.BDCC = new AnimationCurve();
        GM.CurrentSceneSettings = null;
        GM.Options = new GameOptions();
    }

    public void Dispose()
    {
        EngineHost.Clear();
    }

    protected static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) EngineHost.Step(Frame);
    }

    protected static GameObject Make(string name, GameObject parent = null, Vector3 localPosition = default(Vector3), bool active = true)
    {
        GameObject go = new GameObject(name);
        go.SetActive(active);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    /// <summary>What the action printed.</summary>
    protected static string Capture(Action action)
    {
        TextWriter original = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(original); }
        return output.ToString();
    }

    protected static float Pitch(Transform t)
    {
        float x = t.localEulerAngles.x;
        return x > 180f ? x - 360f : x;
    }

    /// <summary>A wall across the +Z axis whose front face is at z = distance.</summary>
    protected static GameObject MakeWall(float distance)
    {
        GameObject wall = Make("Wall", null, new Vector3(0f, 0f, distance + 0.5f));
        wall.AddComponent<BoxCollider>().size = new Vector3(100f, 100f, 1f);
        return wall;
    }

    protected static FVRFireArmRound MakeRound(float muzzleVelocity, FireArmRoundType type = FireArmRoundType.Rifle762)
    {
        FVRFireArmRound round = Make("Round").AddComponent<FVRFireArmRound>();
        round.RoundType = type;
        GameObject projectile = Make("Projectile", round.gameObject, Vector3.zero, false);
        BallisticProjectile ballistics = projectile.AddComponent<BallisticProjectile>();
        ballistics.MuzzleVelocityBase = muzzleVelocity;
        ballistics.Mass = 0.01f;
        ballistics.Dimensions = new Vector3(0.008f, 0.008f, 0.03f);
        round.BallisticProjectilePrefab = projectile;
        return round;
    }

    /// <summary>A rifle at the origin facing +Z, its muzzle there too, a round of the given speed chambered.</summary>
    protected static FVRFireArm MakeRifle(float muzzleVelocity = 100f)
    {
        GameObject go = Make("Rifle");
        FVRFireArm rifle = go.AddComponent<FVRFireArm>();
        rifle.RoundType = FireArmRoundType.Rifle762;
        rifle.Muzzle = Make("Muzzle", go).transform;
        FVRFireArmChamber chamber = Make("Chamber", go).AddComponent<FVRFireArmChamber>();
        chamber.RoundType = FireArmRoundType.Rifle762;
        chamber.SetRound(MakeRound(muzzleVelocity));
        return rifle;
    }

    /// <summary>The round type drops 0.1 m at 100 m and 10 m at 1 km.</summary>
    protected static void SetDropCurve()
    {
        AM.SRoundDisplayDataDic[FireArmRoundType.Rifle762] = new FVRFireArmRoundDisplayData
        {
            BulletDropCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.1f, -0.1f), new Keyframe(1f, -10f))
        };
    }

    /// <summary>A scope on the rifle, its camera camHeight above the muzzle, both facing +Z.</summary>
    protected static PIPScopeController MakeScope(FVRFireArm rifle, float camHeight, params float[] zeroDistances)
    {
        GameObject go = Make("Scope", rifle.gameObject, new Vector3(0f, camHeight, 0f));
        PIPScope scope = go.AddComponent<PIPScope>();
        scope.scopeCamTransform = Make("ScopeCam", go).transform;
        PIPScopeController controller = go.AddComponent<PIPScopeController>();
        controller.PScope = scope;
        controller.OverrideFireArm = rifle;
        controller.ZeroDistanceValues = zeroDistances.ToList();
        return controller;
    }
}
