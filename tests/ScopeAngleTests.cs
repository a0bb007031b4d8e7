/*
 * Checks that the angle attachment on a scope tilts its child to the aiming angle for the selected
 * zero, and that it fills its range, laser and angle texts. Each test builds a rifle, a scope
 * whose camera sits 0.05 m above the muzzle, and an attachment, then steps frames and reads the
 * child's pitch. With the drop curve set, a 100 m zero gives atan(0.15 / 100) ≈ 0.0859°, the base
 * value that the other cases shift, scale or smooth.
 */
using System;
using System.Linq;
using FistVR;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ScopeAngleTests : SceneTest
{
    /// <summary>
    /// The attachment is created inactive and switched on only after setup runs, so the setup
    /// values are in place when the component becomes active.
    /// </summary>
    private static PIPScopeAngleAttach Attach(PIPScopeController controller, Action<PIPScopeAngleAttach> setup = null)
    {
        GameObject go = Make("AngleAttach", controller.gameObject, Vector3.zero, false);
        PIPScopeAngleAttach attach = go.AddComponent<PIPScopeAngleAttach>();
        attach.AngleChild = Make("AngleChild", go).transform;
        attach.DebugAngleCalculation = false;
        if (setup != null) setup(attach);
        go.SetActive(true);
        return attach;
    }

    [Fact]
    public void TiltsAngleChildToTheDropAtTheSelectedZero()
    {
        SetDropCurve();
        PIPScopeAngleAttach attach = Attach(MakeScope(MakeRifle(), 0.05f, 100f));
        Run(1);
        // 0.05 m camera height plus 0.1 m drop over 100 m.
        Assert.Equal(Mathf.Atan2(0.15f, 100f) * Mathf.Rad2Deg, Pitch(attach.AngleChild), 4);
        Assert.Equal(0.086f, Pitch(attach.AngleChild), 3);
    }

    /// <summary>
    /// Turning the camera to face backwards leaves the angle unchanged. Reticle mode adds the
    /// -0.05° vertical adjustment: 0.0859 - 0.05 = 0.0359. A multiplier of 2 doubles 0.0859 to
    /// 0.1719.
    /// </summary>
    [Theory]
    [InlineData(false, false, 1f, 0.0859f)]
    [InlineData(true, false, 1f, 0.0859f)]
    [InlineData(false, true, 1f, 0.0359f)]
    [InlineData(false, false, 2f, 0.1719f)]
    public void FrontLensReticleModeAndMultiplier(bool frontLens, bool reticleMode, float multiplier, float expected)
    {
        SetDropCurve();
        PIPScopeController controller = MakeScope(MakeRifle(), 0.05f, 100f);
        if (frontLens) controller.PScope.scopeCamTransform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        if (reticleMode)
        {
            controller.ZeroingMode = ZeroingMode.Reticle;
            controller.PScope.scopeAdjustmentDegrees = new Vector2(0f, -0.05f);
        }
        PIPScopeAngleAttach attach = Attach(controller, a => a.AngleMultiplier = multiplier);
        Run(1);
        Assert.Equal(expected, Pitch(attach.AngleChild), 3);
        Assert.StartsWith(reticleMode ? "Mode: Reticle\n" : "Mode: Scope\n", attach.AngleText.text);
    }

    [Fact]
    public void RecalculatesWhenTheZeroChangesAndSmoothsAtTheSetSpeed()
    {
        SetDropCurve();
        PIPScopeController controller = MakeScope(MakeRifle(), 0.05f, 100f, 500f);
        PIPScopeAngleAttach follows = Attach(controller);
        PIPScopeAngleAttach fixedSmoothed = Attach(controller, a =>
        {
            a.RecalculateWhenZeroDistanceChanges = false;
            a.RotationSmoothSpeed = 1f;
        });
        Run(1);
        Assert.Equal(0.0859f, Pitch(follows.AngleChild), 3);
        // At smoothing speed 1 the pitch moves 1° per second, which is 0.02° per 0.02 s frame,
        // toward 0.0859°.
        Assert.Equal(0.02f, Pitch(fixedSmoothed.AngleChild), 4);

        controller.ZeroDistanceIndex = 1;
        Run(1);
        // 500 m drops 4.5 m on the curve: atan(4.55 / 500).
        Assert.Equal(0.5214f, Pitch(follows.AngleChild), 3);
        Assert.Equal(0.04f, Pitch(fixedSmoothed.AngleChild), 4);
        // This copy ignores the new zero and keeps creeping toward its 100 m angle, reaching it
        // within these 20 frames.
        Run(20);
        Assert.Equal(0.0859f, Pitch(fixedSmoothed.AngleChild), 3);
    }

    [Fact]
    public void ForceRecalculateAngleRecalculatesOrWarnsWithoutZeroValues()
    {
        SetDropCurve();
        PIPScopeController controller = MakeScope(MakeRifle(), 0.05f, 100f, 500f);
        PIPScopeAngleAttach attach = Attach(controller, a => a.RecalculateWhenZeroDistanceChanges = false);
        Run(1);
        controller.ZeroDistanceIndex = 1;
        // With automatic recalculation off, the new index takes effect only after this call, on
        // the next frame.
        attach.ForceRecalculateAngle();
        Run(1);
        Assert.Equal(0.5214f, Pitch(attach.AngleChild), 3);

        // With no zero values, the call prints a warning and the child keeps its last angle.
        controller.ZeroDistanceValues.Clear();
        string output = Capture(attach.ForceRecalculateAngle);
        Assert.Contains("Cannot recalculate: no zero distance values.", output);
        Assert.Equal(0.5214f, Pitch(attach.AngleChild), 3);
    }

    [Fact]
    public void BuildsItsCanvasAndFillsRangeLaserAndAngleTexts()
    {
        SetDropCurve();
        MakeWall(45.3f);
        PIPScopeAngleAttach attach = Attach(MakeScope(MakeRifle(), 0.05f, 100f));
        Run(1);
        Assert.Equal(RenderMode.WorldSpace, attach.WorldCanvas.renderMode);
        Assert.Equal(new[] { "AngleText", "LaserRangeText", "RangeText" },
            attach.WorldCanvas.GetComponentsInChildren<Text>(true).Select(t => t.name).ToArray());
        // The expected strings space the digits apart. 100 m shows no tenths while 45.3 m keeps
        // one, and the angle line shows the negated value to one decimal beside the raw and
        // applied ones.
        Assert.Equal("1 0 0 m", attach.RangeText.text);
        Assert.Equal("4 5.3 m", attach.LaserRangeText.text);
        Assert.Equal("Mode: Scope\n- 0 . 1°  (raw: 0.09°, applied: 0.09°)", attach.AngleText.text);
    }

    [Fact]
    public void WithoutZeroValuesTheRangeIsTheMeanOfTheLastTenLaserReadings()
    {
        GameObject wall = MakeWall(20f);
        PIPScopeAngleAttach attach = Attach(MakeScope(MakeRifle(), 0.05f));
        Run(10);
        // Ten frames at 20 m fill the ten-reading window.
        Assert.Equal("2 0.0 m", attach.RangeText.text);
        // With its centre at 30.5, the wall's face is at 30 m, so after five frames the mean is (5
        // × 20 + 5 × 30) / 10 = 25.
        wall.transform.position = new Vector3(0f, 0f, 30.5f);
        Run(5);
        Assert.Equal("2 5.0 m", attach.RangeText.text);
        // Five more frames push out the last 20 m readings.
        Run(5);
        Assert.Equal("3 0.0 m", attach.RangeText.text);
        wall.transform.position = new Vector3(0f, 0f, 150.5f);
        Run(1);
        Assert.Equal("1 5 0 m", attach.LaserRangeText.text);
    }
}
