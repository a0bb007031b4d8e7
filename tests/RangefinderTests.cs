/*
 * Tests RangefinderAttach, which follows its mount, shows laser range and signed pitch, sets its
 * angle child from the ballistic hold or from a knob dragged with the mouse, and forwards zeroing
 * to a parent scope controller; the last test covers UniversalFireArmChamber taking a nearby
 * round. Each rangefinder starts at (5, 5, 5), away from any mount, so snapping shows in its
 * position.
 */
using System;
using FistVR;
using MelteRen;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RangefinderTests : SceneTest
{
    private static RangefinderAttach Rangefinder(Transform mount, Action<RangefinderAttach> setup = null)
    {
        GameObject go = Make("Rangefinder", null, new Vector3(5f, 5f, 5f));
        RangefinderAttach rangefinder = go.AddComponent<RangefinderAttach>();
        rangefinder.MountPoint = mount;
        // ~0 sets every layer bit, so the laser can hit the wall whatever its layer.
        rangefinder.LM_LaserPoint = ~0;
        rangefinder.RangeText = Make("Range", go).AddComponent<Text>();
        rangefinder.AngleText = Make("Angle", go).AddComponent<Text>();
        rangefinder.RangeTextMesh = Make("RangeMesh", go).AddComponent<TextMesh>();
        rangefinder.AngleChild = Make("AngleChild", go).transform;
        rangefinder.Knob = Make("Knob", go, new Vector3(0.05f, 0f, 0f)).transform;
        if (setup != null) setup(rangefinder);
        return rangefinder;
    }

    [Fact]
    public void SnapsOntoItsMountAndShowsRangePitchAndBallisticHold()
    {
        SetDropCurve();
        MakeWall(42.7f);
        FVRFireArm rifle = MakeRifle();
        RangefinderAttach rangefinder = Rangefinder(Make("Mount", rifle.gameObject, new Vector3(0f, 0.1f, 0f)).transform);
        Run(1);
        // Started at (5, 5, 5), the rangefinder now sits on the mount 0.1 m above the rifle.
        Assert.Equal(0.1f, rangefinder.transform.position.y, 5);
        Assert.Equal(0f, rangefinder.transform.position.z, 5);
        Assert.Equal("4 2.7", rangefinder.RangeText.text);
        Assert.Equal("4 2.7", rangefinder.RangeTextMesh.text);
        Assert.Equal("0", rangefinder.AngleText.text);
        // Held 0.1 m above the muzzle, aiming at the 0.1 m drop at 100 m.
        Assert.Equal(Mathf.Atan2(0.2f, 100f) * Mathf.Rad2Deg, Pitch(rangefinder.AngleChild), 3);
    }

    [Theory]
    [InlineData(-10f, "1 0")]
    [InlineData(10f, "- 1 0")]
    public void AngleTextIsTheSignedPitch(float mountPitch, string expected)
    {
        GameObject mount = Make("Mount");
        mount.transform.rotation = Quaternion.Euler(mountPitch, 30f, 0f);
        RangefinderAttach rangefinder = Rangefinder(mount.transform);
        Run(1);
        // An Euler x of -10 tilts the mount's forward up in Unity and shows as positive, +10 shows
        // with a minus sign, and the 30 degree yaw does not change either.
        Assert.Equal(expected, rangefinder.AngleText.text);
    }

    [Fact]
    public void DraggingTheKnobTurnsKnobAndAngleChildInManualMode()
    {
        RangefinderAttach rangefinder = Rangefinder(null, r => r.AutoAngleFromBallistics = false);
        Run(1);
        EngineHost.PressMouse(rangefinder.Knob.GetComponent<Collider>(), new Vector3(0f, 100f, 0f));
        EngineHost.MoveMouse(new Vector3(0f, 600f, 0f));
        Run(1);
        EngineHost.ReleaseMouse();
        Run(1);
        // 500 px at KnobSpeed 0.6 is 3 units of 1 degree.
        Assert.Equal(3f, rangefinder.ManualAngle, 4);
        Assert.Equal(3f, Pitch(rangefinder.Knob), 3);
        Assert.Equal(3f, Pitch(rangefinder.AngleChild), 3);
    }

    [Fact]
    public void KnobAngleWrapsPast180()
    {
        RangefinderAttach rangefinder = Rangefinder(null);
        rangefinder.RotateKnob(200f);
        // 200 wraps to -160; then -160 - 40 = -200 wraps to 160, keeping the angle within -180 to
        // 180.
        Assert.Equal(-160f, rangefinder.ManualAngle);
        rangefinder.RotateKnob(-40f);
        Assert.Equal(160f, rangefinder.ManualAngle);
    }

    [Fact]
    public void OpenZeroingUIOpensTheParentControllersUI()
    {
        PIPScopeController controller = MakeScope(MakeRifle(), 0f);
        RangefinderAttach mounted = Rangefinder(Make("Mount", controller.gameObject).transform);
        RangefinderAttach loose = Rangefinder(null);
        Run(1);
        Assert.Contains("Scope: zeroing UI opened", Capture(mounted.OpenZeroingUI));
        // Only the rangefinder mounted under the controller's object reaches its UI; the loose one
        // logs nothing.
        Assert.Equal("", Capture(loose.OpenZeroingUI));
    }

    [Fact]
    public void UniversalChamberTakesTheFirstUnspentRoundNearby()
    {
        UniversalFireArmChamber chamber = Make("Chamber").AddComponent<UniversalFireArmChamber>();
        chamber.RoundType = FireArmRoundType.Pistol9mm;
        FVRFireArmRound spent = Round(FireArmRoundType.Magnum338, 0.02f);
        spent.IsSpent = true;
        Round(FireArmRoundType.Rifle762, 0.5f);
        Run(1);
        // The spent Magnum round at 0.02 m is skipped and the 7.62 round at 0.5 m is out of reach,
        // so the chamber keeps 9mm.
        Assert.Equal(FireArmRoundType.Pistol9mm, chamber.RoundType);

        Round(FireArmRoundType.Rifle556, 0.03f);
        chamber.AcceptAnyRoundType = false;
        Run(1);
        // With AcceptAnyRoundType off the nearby 5.56 round, of another type, is refused; turning
        // it on takes it.
        Assert.Equal(FireArmRoundType.Pistol9mm, chamber.RoundType);
        chamber.AcceptAnyRoundType = true;
        Run(1);
        Assert.Equal(FireArmRoundType.Rifle556, chamber.RoundType);
    }

    private static FVRFireArmRound Round(FireArmRoundType type, float x)
    {
        FVRFireArmRound round = MakeRound(100f, type);
        round.transform.position = new Vector3(x, 0f, 0f);
        round.gameObject.AddComponent<SphereCollider>().radius = 0.01f;
        return round;
    }
}
