/*
 * Tests how PIPScopeRangeHelper turns a laser range, the scope's zero and the chambered round into
 * text and a drop-pointer angle, and how PIPScopeBallisticsHelper reads a round's muzzle velocity,
 * drag and gravity and steps its flight to find the drop. Scenes come from the SceneTest builders
 * MakeWall, MakeScope and MakeRifle; without drag, n steps of 0.02 s fall 9.81 * 0.0004 * n * (n +
 * 1) / 2 metres, the sum behind every worked drop here.
 */
using System;
using FistVR;
using MelteRen;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RangeHelperTests : SceneTest
{
    // Without drag, 100 m/s, 0.02 s steps: 50 steps reach 100 m, dropping 9.81 * 0.02^2 * 50 * 51 / 2.
    private const float DropAt100 = 5.00310f;

    private static PIPScopeRangeHelper Helper(PIPScopeController controller, Action<PIPScopeRangeHelper> setup = null)
    {
        // The helper's object is made inactive and activated only after every reference and the
        // setup action are in place, so whatever it reads on activation, such as LM_LaserHit in
        // the miss test, already sees them.
        GameObject go = Make("RangeHelper", controller.gameObject, Vector3.zero, false);
        PIPScopeRangeHelper helper = go.AddComponent<PIPScopeRangeHelper>();
        helper.ScopeController = controller;
        GameObject panel = Make("Panel", go);
        helper.DisplayCanvas = panel.AddComponent<Canvas>();
        helper.RangeText = Make("Range", panel).AddComponent<Text>();
        helper.TargetRangeText = Make("TargetRange", panel).AddComponent<Text>();
        helper.TargetAngleText = Make("TargetAngle", panel).AddComponent<Text>();
        helper.IndicatorAngleMradText = Make("IndicatorMrad", panel).AddComponent<Text>();
        helper.DropPointer = Make("DropPointer", go).transform;
        if (setup != null) setup(helper);
        go.SetActive(true);
        return helper;
    }

    [Fact]
    public void ShowsLaserAndTargetRangeInTheReticleColour()
    {
        MakeWall(150f);
        PIPScopeController controller = MakeScope(MakeRifle(), 0f, 300f);
        controller.PScope.reticleIllumination = new Color(1f, 0f, 0f, 1f);
        // The reticle illumination's red replaces each text's colour while the text keeps its own
        // alpha, hence red at 0.5 for TargetRangeText; the target range shown is the scope's 300 m
        // zero, the range the 150 m wall.
        PIPScopeRangeHelper helper = Helper(controller, h => h.TargetRangeText.color = new Color(1f, 1f, 1f, 0.5f));
        Run(1);
        Assert.Equal("150", helper.RangeText.text);
        Assert.Equal("300", helper.TargetRangeText.text);
        Assert.Equal(new Color(1f, 0f, 0f, 1f), helper.RangeText.color);
        Assert.Equal(new Color(1f, 0f, 0f, 0.5f), helper.TargetRangeText.color);
    }

    [Fact]
    public void OverRangeOnAMissAndHiddenWhileTheScopeIsDisabled()
    {
        MakeWall(150f);
        GM.CurrentSceneSettings = new SceneSettings { ScopeMaxDrawRange = 100f };
        PIPScopeController controller = MakeScope(MakeRifle(), 0f, 300f);
        PIPScopeRangeHelper helper = null;
        // LM_LaserHit of 0 leaves no layer to hit, which the helper reports on activation as
        // falling back to AM.PLM, so output is captured around Helper rather than Run.
        string output = Capture(() => helper = Helper(controller, h => h.LM_LaserHit = 0));
        Assert.Contains("defaulting to AM.PLM", output);
        Run(1);
        // With ScopeMaxDrawRange at 100 the 150 m wall lies beyond reach, so the reading is OVER.
        Assert.Equal("OVER", helper.RangeText.text);

        // The miss was kept as a 100 m sample.
        GM.CurrentSceneSettings = null;
        Run(1);
        // (100 + 150) / 2 = 125: the mean covers only the two samples taken so far, not ten slots
        // with empty ones counted.
        Assert.Equal("125", helper.RangeText.text);

        controller.PScope.enabled = false;
        Run(1);
        // Only the laser range hides while the scope is disabled; the target range text stays
        // active.
        Assert.False(helper.RangeText.gameObject.activeSelf);
        Assert.True(helper.TargetRangeText.gameObject.activeSelf);
    }

    [Fact]
    public void RangeIsTheMeanOfTheLastTenSamples()
    {
        GameObject wall = MakeWall(100f);
        PIPScopeRangeHelper helper = Helper(MakeScope(MakeRifle(), 0f, 300f));
        Run(10);
        wall.transform.position = new Vector3(0f, 0f, 200.5f);
        Run(1);
        // Ten samples of 100 fill the window; one of 200 gives (9 * 100 + 200) / 10 = 110, nine
        // more give 200, and one of 100 then gives (9 * 200 + 100) / 10 = 190, so the oldest
        // sample drops out each frame.
        Assert.Equal("110", helper.RangeText.text);
        Run(9);
        Assert.Equal("200", helper.RangeText.text);
        wall.transform.position = new Vector3(0f, 0f, 100.5f);
        Run(1);
        Assert.Equal("190", helper.RangeText.text);
    }

    [Fact]
    public void ZeroDistanceReticleColorAndCurrentReticleFallBackAndClamp()
    {
        PIPScopeController controller = MakeScope(MakeRifle(), 0f, 100f, 200f);
        PIPScopeRangeHelper helper = Helper(controller);
        controller.ZeroDistanceIndex = 5;
        // Of the zero distances MakeScope was given, 200 is the last, so index 5 clamps to it;
        // once the list is emptied FixedBaseZero takes over.
        Assert.Equal(200f, helper.ZeroDistance);
        controller.ZeroDistanceValues.Clear();
        controller.FixedBaseZero = 50f;
        Assert.Equal(50f, helper.ZeroDistance);
        Assert.Null(helper.CurrentReticle);
        PIPScope.Reticle first = new PIPScope.Reticle(), second = new PIPScope.Reticle();
        controller.Reticles.AddRange(new[] { first, second });
        controller.ReticleIndex = -1;
        // With no reticles the result is null; a negative ReticleIndex falls back to the first
        // reticle.
        Assert.Same(first, helper.CurrentReticle);
        helper.ScopeController = null;
        // Without a controller both fall back: zero distance 0 and a white reticle colour.
        Assert.Equal(0f, helper.ZeroDistance);
        Assert.Equal(Color.white, helper.ReticleColor);
    }

    [Fact]
    public void DropPointerFollowsTheChamberedRoundsSimulatedDrop()
    {
        PIPScopeRangeHelper helper = Helper(MakeScope(MakeRifle(100f), 0f, 100f));
        Run(1);
        // At 100 m/s with a 100 m zero the drop is DropAt100, so the pointer's pitch is
        // atan(5.0031 / 100), about 2.864 degrees; the mrad text divides that by 0.05729578
        // degrees per milliradian, about 49.99.
        float expected = Mathf.Atan2(DropAt100, 100f) * Mathf.Rad2Deg;
        Assert.Equal(expected, Pitch(helper.DropPointer), 3);
        Assert.Equal(expected.ToString("F2"), helper.TargetAngleText.text);
        Assert.Equal((expected / 0.05729578f).ToString("F2"), helper.IndicatorAngleMradText.text);
    }

    [Theory]
    [InlineData(true, 900, -2.864f)]
    [InlineData(false, 10, 0f)]
    public void FlipNegatesAndRunningOutOfFramesGivesZero(bool flip, int calcFrames, float expected)
    {
        PIPScopeRangeHelper helper = Helper(MakeScope(MakeRifle(100f), 0f, 100f), h =>
        {
            h.FlipDropAngle = flip;
            h.CalcFrames = calcFrames;
        });
        Run(1);
        // Flip gives the same 2.864 degrees negated; with only 10 steps the round covers 10 * 0.02
        // * 100 = 20 m, short of the 100 m zero, and the pointer stays at 0.
        Assert.Equal(expected, Pitch(helper.DropPointer), 3);
    }

    [Fact]
    public void EmptyChamberUsesTheMagazinesNextRoundAndNoFirearmHidesTheAngles()
    {
        FVRFireArm rifle = MakeRifle();
        rifle.GetChambers()[0].SetRound(null);
        rifle.Magazine = Make("Magazine").AddComponent<FVRFireArmMagazine>();
        rifle.Magazine.m_numRounds = 2;
        // With the chamber empty the helper takes a magazine round; the expected drop uses the 200
        // m/s round, the entry at index m_numRounds - 1, not the first one.
        rifle.Magazine.LoadedRounds = new[] { Loaded(MakeRound(50f)), Loaded(MakeRound(200f)) };
        PIPScopeController controller = MakeScope(rifle, 0f, 100f);
        PIPScopeRangeHelper helper = Helper(controller);
        Run(1);
        // 200 m/s: 25 steps to 100 m.
        Assert.Equal(Mathf.Atan2(9.81f * 0.0004f * 25f * 26f / 2f, 100f) * Mathf.Rad2Deg, Pitch(helper.DropPointer), 3);

        // Re-read after the 0.5 s refresh interval.
        controller.OverrideFireArm = null;
        // Once the helper re-reads with the override cleared it has no firearm, so both angle
        // texts are hidden.
        Run(26);
        Assert.False(helper.TargetAngleText.gameObject.activeSelf);
        Assert.False(helper.IndicatorAngleMradText.gameObject.activeSelf);
    }

    private static FVRLoadedRound Loaded(FVRFireArmRound round)
    {
        // Wraps the round's GameObject the way a magazine entry carries it, through
        // LR_ObjectWrapper.Item.
        return new FVRLoadedRound { LR_ObjectWrapper = new FVRObject { Item = round.gameObject } };
    }
}

public class BallisticsHelperTests : SceneTest
{
    [Fact]
    public void ReadsTheRoundAndSimulatesItsDrop()
    {
        FVRFireArm rifle = MakeRifle(100f);
        PIPScopeBallisticsHelper.ProjectileBallisticData data;
        Assert.True(PIPScopeBallisticsHelper.TryGetProjectileData(rifle, rifle.GetMuzzle(), out data));
        float drop;
        Assert.True(PIPScopeBallisticsHelper.TrySimulateDropAtDistance(data, Vector3.forward, 100f, 900, out drop));
        // The DropAt100 case again: 50 steps of 0.02 s at 100 m/s.
        Assert.Equal(5.0031f, drop, 3);
        // Aimed up at 0.75 (80 m/s across, 60 m/s up): 63 steps reach 100 m, the drop is below the bore line.
        Assert.True(PIPScopeBallisticsHelper.TrySimulateDropAtDistance(data, new Vector3(0f, 0.6f, 0.8f), 100f, 900, out drop));
        // At 80 m/s across each step covers 1.6 m, so 100 / 1.6 = 62.5 rounds up to 63 steps, and
        // 63 * 64 / 2 = 63 * 32 sums the gravity steps.
        Assert.Equal(9.81f * 0.0004f * 63f * 32f, drop, 3);
        // 1 m of drop over 100 m is atan(0.01), 0.5729 degrees.
        Assert.Equal(0.5729f, PIPScopeBallisticsHelper.DropToElevationAngleDegrees(1f, 100f), 3);
    }

    [Fact]
    public void ProjectileDataAppliesTheVelocityMultipliersAndDragDensity()
    {
        FVRFireArm rifle = MakeRifle(100f);
        FVRFireArmChamber chamber = rifle.GetChambers()[0];
        chamber.ChamberVelocityMultiplier = 1.1f;
        rifle.Muzzle.localPosition = new Vector3(0f, 0f, 0.5f);
        AM.ChamberVelMultCurves[FireArmRoundType.Rifle762] = new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 1f));
        chamber.GetRound().BallisticProjectilePrefab.GetComponent<BallisticProjectile>().AirDragMultiplier = 2f;
        PIPScopeBallisticsHelper.ProjectileBallisticData data;
        Assert.True(PIPScopeBallisticsHelper.TryGetProjectileData(rifle, rifle.GetMuzzle(), out data));
        // The 0.5 m barrel gives 0.75 on the curve.
        Assert.Equal(100f * 1.1f * 0.75f, data.MuzzleVelocity, 3);
        Assert.Equal(2.45f, data.Density, 4);
    }

    [Theory]
    [InlineData(SimulationOptions.GravityMode.Realistic, 9.81f)]
    [InlineData(SimulationOptions.GravityMode.Playful, 5f)]
    [InlineData(SimulationOptions.GravityMode.OnTheMoon, 1.622f)]
    [InlineData(SimulationOptions.GravityMode.None, 0f)]
    public void GravityFollowsTheGameOption(SimulationOptions.GravityMode mode, float gravity)
    {
        GM.Options.SimulationOptions.BallisticGravityMode = mode;
        FVRFireArm rifle = MakeRifle();
        PIPScopeBallisticsHelper.ProjectileBallisticData data;
        PIPScopeBallisticsHelper.TryGetProjectileData(rifle, rifle.GetMuzzle(), out data);
        // Each gravity mode gives a fixed value in data.Gravity, with None giving 0.
        Assert.Equal(gravity, data.Gravity);
    }

    [Fact]
    public void MissingRoundsFail()
    {
        FVRFireArm rifle = MakeRifle();
        PIPScopeBallisticsHelper.ProjectileBallisticData data;
        // Three failures in turn: no firearm, a projectile prefab without BallisticProjectile, and
        // an empty chamber.
        Assert.False(PIPScopeBallisticsHelper.TryGetProjectileData(null, rifle.GetMuzzle(), out data));
        rifle.GetChambers()[0].GetRound().BallisticProjectilePrefab = Make("NoBallistics");
        Assert.False(PIPScopeBallisticsHelper.TryGetProjectileData(rifle, rifle.GetMuzzle(), out data));
        rifle.GetChambers()[0].SetRound(null);
        Assert.False(PIPScopeBallisticsHelper.TryGetProjectileData(rifle, rifle.GetMuzzle(), out data));
    }

    [Fact]
    public void DragOutOfFramesAndZeroDistance()
    {
        PIPScopeBallisticsHelper.ProjectileBallisticData data = new PIPScopeBallisticsHelper.ProjectileBallisticData
        {
            MuzzleVelocity = 100f, Mass = 0.01f, Dimensions = new Vector3(0.008f, 0.008f, 0.03f),
            Density = 1.225f, VelocityMultiplier = 1f, GravityMultiplier = 1f, Gravity = 9.81f
        };
        float drop;
        Assert.False(PIPScopeBallisticsHelper.TrySimulateDropAtDistance(data, Vector3.forward, 100f, 10, out drop));
        // When the 10-step budget runs out the call returns false yet still reports the drop so
        // far, 1 + 2 + ... + 10 = 55 gravity steps.
        Assert.Equal(9.81f * 0.0004f * 55f, drop, 4);
        Assert.True(PIPScopeBallisticsHelper.TrySimulateDropAtDistance(data, Vector3.forward, 0f, 900, out drop));
        // Zero distance succeeds with no drop, and a zero range gives angle 0 rather than a
        // division by zero.
        Assert.Equal(0f, drop);
        Assert.Equal(0f, PIPScopeBallisticsHelper.DropToElevationAngleDegrees(1f, 0f));

        // Drag slows the round, so it falls further by 100 m.
        AM.BDCC = new AnimationCurve(new Keyframe(0f, 0.3f));
        Assert.True(PIPScopeBallisticsHelper.TrySimulateDropAtDistance(data, Vector3.forward, 100f, 900, out drop));
        // Against the 5.0031 m drop without drag, the constant 0.3 drag curve must push it past
        // 5.1 m.
        Assert.True(drop > 5.1f, "drop with drag " + drop);
    }
}
