/*
 * Keeps AngleChild tilted about its local X axis so that it matches where a predicted bullet point
 * at the controller's selected zero distance appears in the scope's view, and drives three
 * optional texts for range, laser distance and angle. Awake finds the scope, can build a world
 * canvas, and freezes the scope camera's pose. Start finds the matching controller, clamps its
 * zero index, and can compute a first angle. Update recomputes the cached angle only when the
 * selected distance changes or nothing is cached yet. It then reapplies that cache to AngleChild
 * and refreshes the texts on every frame.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Update does nothing while PScope is null, so the component needs a PIPScope on itself or a
/// parent, or one assigned in the inspector.
/// </summary>
public class PIPScopeAngleAttach : MonoBehaviour
{
    [Header("References")]
    public PIPScope PScope;
    /// <summary>
    /// When this is left empty, Start searches for a controller whose PScope is this component's
    /// PScope.
    /// </summary>
    public FistVR.PIPScopeController PScopeController;

    [Header("Angle Child")]
    public Transform AngleChild;

    /// <summary>
    /// When this transform's forward points more than 90° away from the live scope camera's
    /// forward, the front-lens branch of StableZeroToWorldPoint is used. If it is unset, Start
    /// fills it from the controller, and RecalculateAngle falls back to the muzzle.
    /// </summary>
    [Tooltip("Used to determine whether the scope is being viewed through the front/objective lens.")]
    public Transform ReferenceForwardTransform;

    public Canvas WorldCanvas;

    [Header("Text Outputs")]
    public Text RangeText;
    public Text AngleText;
    public Text LaserRangeText;

    [Header("Laser / Raycast")]
    public Transform LaserPoint;

    /// <summary>
    /// Ring-buffer write position into m_distances once that list holds 10 samples; it cycles from
    /// 0 to 9.
    /// </summary>
    private int m_curDistToReplace;

    private bool m_initialized;
    /// <summary>
    /// Stays false until a calculation succeeds or the no-values fallback runs. While it is false,
    /// Update recalculates even if RecalculateWhenZeroDistanceChanges is off.
    /// </summary>
    private bool m_hasCachedAngle;

    /// <summary>
    /// With a parent, only the local pose is stored, and the world pose is rebuilt from the
    /// parent's current transform. The reference therefore follows the parent but ignores later
    /// local moves of the scope camera. The world fields are used only when the camera has no
    /// parent.
    /// </summary>
    private Transform m_stableReferenceParent;
    private Vector3 m_stableScopeCamLocalPosition;
    private Quaternion m_stableScopeCamLocalRotation;
    private Vector3 m_stableScopeCamWorldPosition;
    private Quaternion m_stableScopeCamWorldRotation;

    [Header("Stable Optical Reference")]
    [Tooltip("Capture the PIP scope optical transform once and never use the live scopeCamTransform for angle calculations.")]
    public bool UseStableOpticalReference = true;

    [Tooltip("If enabled, the optical reference is recaptured when recalculating the zero angle.")]
    public bool RecaptureReferenceOnRecalculate = false;

    [Header("Debug Angle Multiplier")]
    [Tooltip("Multiplies the final calculated AngleChild X rotation. 1 = normal, 0 = disabled, 2 = double.")]
    public float AngleMultiplier = 1f;

    [Tooltip("Print detailed angle calculation information to the Unity console.")]
    public bool DebugAngleCalculation = true;
    [Tooltip("Print the frozen optical transform used by the calculation.")]
    public bool DebugStableReference = false;

    [Header("Recalculation")]
    [Tooltip("Recalculate when the controller's selected zero distance changes.")]
    public bool RecalculateWhenZeroDistanceChanges = true;

    [Tooltip("Also force a recalculation when the component starts.")]
    public bool RecalculateOnStart = true;

    /// <summary>
    /// Degrees per second, because ApplyAngle multiplies it by Time.deltaTime.
    /// </summary>
    [Tooltip("Optional smoothing for AngleChild. 0 = instant.")]
    public float RotationSmoothSpeed = 0f;

    [Header("Canvas Auto Create")]
    public bool AutoCreateCanvas = true;

    /// <summary>
    /// ~0 sets every bit, so by default the laser ray can hit all layers.
    /// </summary>
    public LayerMask LM_LaserPoint = ~0;

    // Distance averaging for fallback when controller has no zero distance values
    private List<float> m_distances = new List<float>();

    // Cached calculation state
    private float m_lastZeroDistance = float.NaN;
    /// <summary>
    /// m_cachedRotatedZero and m_cachedUseFrontLens are also read by the angle text, so they must
    /// be written together with m_cachedAngleX.
    /// </summary>
    private Vector2 m_cachedZeroToWorld = Vector2.zero;
    private Vector2 m_cachedRotatedZero = Vector2.zero;
    private float m_cachedAngleX = 0f;
    private bool m_cachedUseFrontLens = false;
    private float m_cachedDrop = 0f;

    private Quaternion m_lastAppliedRotation = Quaternion.identity;


    private void Awake()
    {
        // GetComponentInParent also checks this GameObject itself before walking up.
        if (PScope == null) PScope = GetComponentInParent<PIPScope>();
        if (AutoCreateCanvas && WorldCanvas == null) CreateWorldCanvas();
        // Freezes the scope camera pose as it is at Awake. Later angle maths ignores live local
        // changes to that camera unless RecaptureReferenceOnRecalculate is set.
        CaptureStableOpticalReference();
    }

    private void Start()
    {
        // attempt to find controller if not assigned
        FindController();

        // ensure referencing transform exists
        if (ReferenceForwardTransform == null && PScopeController != null)
        {
            // The override muzzle is preferred; otherwise the controller's own transform stands in
            // as the forward reference.
            ReferenceForwardTransform = PScopeController.OverrideMuzzle != null ? PScopeController.OverrideMuzzle : PScopeController.transform;
        }

        // If controller still has values, clamp index to valid
        if (PScopeController != null && PScopeController.ZeroDistanceValues != null)
        {
            if (PScopeController.ZeroDistanceValues.Count > 0)
            {
                // Writes back into the shared controller. For example, index 5 with 3 values
                // becomes 2, and an empty list forces 0 so later indexing cannot run out of range.
                PScopeController.ZeroDistanceIndex = Mathf.Clamp(PScopeController.ZeroDistanceIndex, 0, PScopeController.ZeroDistanceValues.Count - 1);
            }
            else
            {
                PScopeController.ZeroDistanceIndex = 0;
            }
        }

        // Update returns early until this is set, so change detection never runs before the
        // controller lookup.
        m_initialized = true;
        // ForceRecalculateAngle only logs a warning when the controller has no values, so an empty
        // list here leaves the no-values path in Update to cache 0.
        if (RecalculateOnStart) ForceRecalculateAngle();
    }

    private void Update()
    {
        if (PScope == null)
        {
            return;
        }


        if (!m_initialized) return;

        // detect zero distance change or missing initial calculation
        if (PScopeController != null && PScopeController.ZeroDistanceValues != null && PScopeController.ZeroDistanceValues.Count > 0)
        {
            // The index is re-clamped every frame because the controller can change it at any
            // time.
            int idx = Mathf.Clamp(PScopeController.ZeroDistanceIndex, 0, PScopeController.ZeroDistanceValues.Count - 1);
            float selected = PScopeController.ZeroDistanceValues[idx];

            // For example, a last value of 100 and a selected value of 100 skip the work, while a
            // change to 200 recalculates. If RecalculateAngle bails out early, the flag and last
            // distance stay unchanged, so this check fires again next frame.
            if (!m_hasCachedAngle || !Mathf.Approximately(selected, m_lastZeroDistance))
            {
                if (RecalculateWhenZeroDistanceChanges || !m_hasCachedAngle) RecalculateAngle(selected);
            }
        }
        else
        {
            // no controller values;  if we never calculated, use 0
            if (!m_hasCachedAngle)
            {
                // m_lastZeroDistance stays NaN here. If values appear later, the distance check
                // passes, but a recalculation only happens when RecalculateWhenZeroDistanceChanges
                // is on.
                m_cachedAngleX = 0f;
                m_hasCachedAngle = true;
            }
        }

        // Always enforce cached angle every frame so the query cannot drift away.
        ApplyAngle();

        // update range + laser UI
        UpdateRangeAndLaserUI();
    }

    private void FindController()
    {
        if (PScope == null) return;

        // Scans every loaded controller, and the first one whose PScope matches wins. It is called
        // only from Start.
        FistVR.PIPScopeController[] controllers = FindObjectsOfType<FistVR.PIPScopeController>();
        foreach (var ctrl in controllers)
        {
            if (ctrl != null && ctrl.PScope == this.PScope)
            {
                PScopeController = ctrl;
                break;
            }
        }
    }

    private void CaptureStableOpticalReference()
    {
        if (PScope == null || PScope.scopeCamTransform == null) return;

        Transform t = PScope.scopeCamTransform;
        // Only the parent reference is kept, so later moves of the parent still move the stable
        // pose.
        m_stableReferenceParent = t.parent;

        if (m_stableReferenceParent != null)
        {
            m_stableScopeCamLocalPosition = t.localPosition;
            m_stableScopeCamLocalRotation = t.localRotation;
        }
        else
        {
            m_stableScopeCamWorldPosition = t.position;
            m_stableScopeCamWorldRotation = t.rotation;
        }

        if (DebugStableReference)
        {
            Debug.Log(
                "[PIPScopeAngleAttach] Stable optical reference captured.\n" +
                "Local Position=" + m_stableScopeCamLocalPosition.ToString("F5") + "\n" +
                "Local Rotation=" + m_stableScopeCamLocalRotation.eulerAngles.ToString("F5") + "\n" +
                "World Position=" + m_stableScopeCamWorldPosition.ToString("F5") + "\n" +
                "World Rotation=" + m_stableScopeCamWorldRotation.eulerAngles.ToString("F5")
            );
        }
    }

    private void GetStableOpticalTransform(out Vector3 position, out Quaternion rotation)
    {
        // With the stable reference switched off, the live scope camera pose is used directly.
        if (!UseStableOpticalReference || PScope == null || PScope.scopeCamTransform == null)
        {
            position = PScope.scopeCamTransform.position;
            rotation = PScope.scopeCamTransform.rotation;
            return;
        }

        if (m_stableReferenceParent != null)
        {
            // TransformPoint applies the parent's position, rotation and scale to the stored local
            // position. The rotation is the parent rotation composed with the stored local
            // rotation.
            position = m_stableReferenceParent.TransformPoint(m_stableScopeCamLocalPosition);
            rotation = m_stableReferenceParent.rotation * m_stableScopeCamLocalRotation;
        }
        else
        {
            position = m_stableScopeCamWorldPosition;
            rotation = m_stableScopeCamWorldRotation;
        }
    }


    // Recalculate the cached angle for the selected zero distance
    private void RecalculateAngle(float selectedDistance)
    {
        if (PScope == null) return;
        // Optionally refreshes the frozen pose so the new angle uses the camera's current local
        // placement.
        if (RecaptureReferenceOnRecalculate) CaptureStableOpticalReference();

        // find firearm and muzzle from controller if present
        FistVR.FVRFireArm firearm = null;
        Transform muzzle = null;

        if (PScopeController != null)
        {
            // Precedence is the override firearm first, then the mount parent of the current
            // attachment, but only when that parent is an FVRFireArm.
            if (PScopeController.OverrideFireArm != null)
            {
                firearm = PScopeController.OverrideFireArm;
            }
            else if (PScopeController.Attachment != null && PScopeController.Attachment.curMount != null && PScopeController.Attachment.curMount.Parent is FistVR.FVRFireArm)
            {
                firearm = PScopeController.Attachment.curMount.Parent as FistVR.FVRFireArm;
            }

            // An override muzzle wins even with no firearm. Without a controller, muzzle stays
            // null and the angle is forced to 0 below.
            if (PScopeController.OverrideMuzzle != null)
            {
                muzzle = PScopeController.OverrideMuzzle;
            }
            else if (firearm != null)
            {
                muzzle = firearm.GetMuzzle();
            }
        }

        // compute drop using firearm round display (requires AM dictionaries available in runtime)
        float bulletDrop = 0f;
        if (firearm != null)
        {
            // Any exception during the lookup returns before caching. This leaves m_hasCachedAngle
            // and m_lastZeroDistance unchanged, so Update tries again on following frames.
            try
            {
                FistVR.FireArmRoundType type = firearm.RoundType;
                if (FistVR.AM.SRoundDisplayDataDic.ContainsKey(type))
                {
                    FistVR.FVRFireArmRoundDisplayData roundDisplayData = FistVR.AM.SRoundDisplayDataDic[type];
                    if (roundDisplayData != null && roundDisplayData.BulletDropCurve != null)
                    {
                        // The distance is scaled by 0.001 before the curve is sampled, so 500
                        // becomes 0.5. The curve's output is then used directly as an offset along
                        // muzzle.up.
                        bulletDrop = roundDisplayData.BulletDropCurve.Evaluate(selectedDistance * 0.001f);
                    }
                }
            }
            catch
            {
                // runtime data not ready: cache nothing, so the next frame tries again
                return;
            }
        }

        // If no muzzle available, assume angle = 0 and cache
        if (muzzle == null)
        {
            // A missing muzzle still marks the cache valid, so there is no retry until the
            // selected distance changes.
            m_cachedZeroToWorld = Vector2.zero;
            m_cachedRotatedZero = Vector2.zero;
            m_cachedDrop = bulletDrop;
            m_cachedAngleX = 0f;
            m_cachedUseFrontLens = false;
            m_lastZeroDistance = selectedDistance;
            m_hasCachedAngle = true;
            if (DebugAngleCalculation)
            {
                Debug.Log("[PIPScopeAngleAttach] No muzzle found. Angle forced to 0.");
            }
            return;
        }

        // bullet path point (world)
        Vector3 bulletWorldPos = muzzle.position + (muzzle.forward * selectedDistance) + (muzzle.up * bulletDrop);

        // select reference transform for determine whether we're looking through front lens
        Transform reference = ReferenceForwardTransform != null ? ReferenceForwardTransform : muzzle;

        bool useFrontLens = false;
        if (reference != null && PScope.scopeCamTransform != null)
        {
            // A negative dot product means the two forwards are more than 90° apart. This uses the
            // live camera forward, not the frozen one, and exactly perpendicular counts as the
            // rear lens.
            useFrontLens = Vector3.Dot(reference.forward, PScope.scopeCamTransform.forward) < 0f;
        }

        // compute world->scope-local vector using the frozen optical reference
        Vector2 zeroToWorld = StableZeroToWorldPoint(bulletWorldPos, useFrontLens);

        // If in Reticle mode, include the scope adjustment into zeroToWorld before rotation
        bool isReticleMode = PScopeController != null && PScopeController.ZeroingMode == ZeroingMode.Reticle;
        if (isReticleMode)
        {
            // In reticle mode the scope's adjustment in degrees is removed before rotating, so the
            // result is relative to the adjusted reticle.
            zeroToWorld -= PScope.scopeAdjustmentDegrees;
        }

        // rotate by inverse zero rotation (same transform as controller)
        float zeroRot = PScope.zeroRotation;
        // Rotating by -zeroRot: with zeroRot 90 and zeroToWorld (0, 1), cos is 0 and sin is -1,
        // giving (1, 0).
        float rad = -zeroRot * Mathf.Deg2Rad;
        float cos = Mathf.Cos(rad);
        float sin = Mathf.Sin(rad);

        Vector2 rotatedZero = new Vector2(
            zeroToWorld.x * cos - zeroToWorld.y * sin,
            zeroToWorld.x * sin + zeroToWorld.y * cos
        );

        // For child rotation: sign flip based on whether used front lens (keeps mirrored model consistent)
        float angleX = -rotatedZero.y * (!useFrontLens ? 1f : -1f);

        // Apply debug multiplier after the raw angle calculation and before caching/output.
        float multipliedAngleX = angleX * AngleMultiplier;

        // cache
        m_cachedZeroToWorld = zeroToWorld;
        m_cachedRotatedZero = rotatedZero;
        m_cachedDrop = bulletDrop;
        m_cachedUseFrontLens = useFrontLens;
        m_cachedAngleX = multipliedAngleX;
        m_lastZeroDistance = selectedDistance;
        m_hasCachedAngle = true;

        if (DebugAngleCalculation)
        {
            Debug.Log(
                "[PIPScopeAngleAttach] ZeroDistance=" + selectedDistance.ToString("F3") + "m" +
                " | Drop=" + bulletDrop.ToString("F6") +
                " | ZeroToWorld=" + zeroToWorld.ToString("F5") +
                " | Rotated=" + rotatedZero.ToString("F5") +
                " | RawAngleX=" + angleX.ToString("F5") +
                " | Multiplier=" + AngleMultiplier.ToString("F4") +
                " | AngleX=" + multipliedAngleX.ToString("F5") +
                " | FrontLens=" + useFrontLens +
                " | Mode=" + (isReticleMode ? "Reticle" : "Scope")
            );
        }
    }

    /// <summary>
    /// Returns the target's yaw and pitch in degrees as seen from a virtual camera aligned to the
    /// scope. The rear branch derives that camera from the frozen optical pose; the front branch
    /// derives it from the scope transform turned 180°.
    /// </summary>
    private Vector2 StableZeroToWorldPoint(Vector3 targetWorldPos, bool useFrontLens)
    {
        if (PScope == null || PScope.scopeCamTransform == null)
        {
            return Vector2.zero;
        }


		// Inside this branch useFrontLens is false, so the sign factor on the return line is
		// always 1.
		if (!useFrontLens)
        {
            // replicate PIPScope's WorldPointToScopeLocal but using frozen optical transform

            Vector3 stableCamPos;
            Quaternion stableCamRot;
            GetStableOpticalTransform(out stableCamPos, out stableCamRot);

            Vector3 scopePos = PScope.transform.position;
            Quaternion scopeRot = PScope.transform.rotation;
            Vector3 scopeForward = scopeRot * Vector3.forward;

            Vector3 cameraLookDirection = stableCamRot * Vector3.forward;
            // Below 1° of misalignment the frozen camera position is used as is. Otherwise it is
            // pushed along its look direction by a distance taken from the height of its offset in
            // scope space.
            float lensAngle = Vector3.Angle(scopeForward, cameraLookDirection);

            Vector3 projectedCameraPos;
            if (lensAngle < 1f)
            {
                projectedCameraPos = stableCamPos;
            }
            else
            {
                Vector3 localCameraOffset = Quaternion.Inverse(scopeRot) * (stableCamPos - scopePos);
                float distanceToOpticalPlane = localCameraOffset.y;
                // Example: a height of 0.02 at 45° gives a horizontal offset of 0.02·tan45 = 0.02
                // and a back offset of √(0.0004+0.0004) ≈ 0.028. Because of the square root, the
                // back offset is never negative.
                float horizontalOffset = distanceToOpticalPlane * Mathf.Tan((90f - lensAngle) * Mathf.Deg2Rad);
                float backOffset = Mathf.Sqrt(distanceToOpticalPlane * distanceToOpticalPlane + horizontalOffset * horizontalOffset);
                projectedCameraPos = stableCamPos + cameraLookDirection * backOffset;
            }

            float offsetDistance;
            if (lensAngle < 1f)
            {
                // The smaller of the two lens offsets, floored at 0. For example, 0.05 and 0.03
                // give 0.03, and negative inputs give 0.
                offsetDistance = Mathf.Max(0f, Mathf.Min(PScope.cameraOffsetRearLens, PScope.frontLensOffset));
            }
            else
            {
                offsetDistance = Mathf.Max(0f, Mathf.Min(PScope.cameraOffsetRearLens, PScope.frontLensOffset));
            }

            Vector3 camPosAligned = projectedCameraPos + cameraLookDirection * offsetDistance;

            Matrix4x4 camMatrix = Matrix4x4.TRS(camPosAligned, stableCamRot, Vector3.one);
            // The inverse TRS maps the world point into camera space, where +Z is the look
            // direction.
            Vector3 localTargetPosition = camMatrix.inverse.MultiplyPoint3x4(targetWorldPos);

            // Below about 0.3 mm the direction is undefined, so zero is returned rather than
            // calling LookRotation on a zero vector.
            if (localTargetPosition.sqrMagnitude < 1e-7f) return Vector2.zero;

            // eulerAngles come back in the range [0, 360), and the loops fold them to ±180, so 350
            // becomes -10.
            Vector3 euler = Quaternion.LookRotation(localTargetPosition).eulerAngles;
            while (euler.x > 180f) euler.x -= 360f;
            while (euler.y > 180f) euler.y -= 360f;

            // A positive Unity pitch means the target is below, so it is negated here. A local
            // target of (0, -0.3, 100) gives about 0.17° of pitch and a vertical value of -0.17.
            return new Vector2(euler.y, -euler.x * (!useFrontLens ? 1f : -1f));
        }
        else
        {
            // Front/objective lens: the camera is mirrored to look back through the scope.
            Transform scopeTransform = PScope.transform;

            Vector3 scopePosition = scopeTransform.position;
            Quaternion scopeRotation = scopeTransform.rotation;
            Vector3 scopeForward = scopeTransform.forward;

            // Here the frozen forward is used only to measure misalignment. The virtual camera
            // itself is built from the scope transform.
            float lensAngle = Vector3.Angle(scopeTransform.forward, GetStableOpticalForward());

            Vector3 projectedCameraPosition;
            if (lensAngle < 1f)
            {
                projectedCameraPosition = scopePosition;
            }
            else
            {
                Vector3 cameraToPlaneVector = GetStableOpticalInverseRotation() * (scopePosition - GetStableOpticalPosition());
                float distanceToPlane = cameraToPlaneVector.y;
                float horizontalDistanceToPlane = distanceToPlane * Mathf.Tan((90f - lensAngle) * Mathf.Deg2Rad);
                float backwardDistanceToPlane = Mathf.Sqrt((distanceToPlane * distanceToPlane) + (horizontalDistanceToPlane * horizontalDistanceToPlane));
                // The projection runs along the scope's forward from the scope position, not from
                // the camera.
                projectedCameraPosition = scopePosition + scopeForward * backwardDistanceToPlane;
            }

            Vector3 alignedCameraPosition;
            if (lensAngle < 1f)
            {
                // When nearly aligned, the offset moves forward. Otherwise it moves backward,
                // capped by the projected point's local z and floored at 0, so a negative z gives
                // no shift.
                alignedCameraPosition = projectedCameraPosition + scopeForward * Mathf.Max(0f, Mathf.Min(PScope.cameraOffsetFrontLens, PScope.frontLensOffset));
            }
            else
            {
                Vector3 localCameraPosition = scopeTransform.InverseTransformPoint(projectedCameraPosition);
                alignedCameraPosition = projectedCameraPosition + scopeForward * (-Mathf.Max(0f, Mathf.Min(PScope.cameraOffsetFrontLens, localCameraPosition.z)));
            }

            // Turning 180° about the scope's up axis makes the virtual camera look back along
            // -forward, through the objective.
            Quaternion alignedCameraRotation = Quaternion.AngleAxis(180f, scopeTransform.up) * scopeRotation;
            Matrix4x4 cameraLocalMatrix = Matrix4x4.TRS(alignedCameraPosition, alignedCameraRotation, Vector3.one);

            Vector3 relativeWorldPointMeters = cameraLocalMatrix.inverse.MultiplyPoint3x4(targetWorldPos);
            if (relativeWorldPointMeters.sqrMagnitude < 1e-7f)
            {
                return Vector2.zero;
            }

            Vector3 worldPointAngles = Quaternion.LookRotation(relativeWorldPointMeters).eulerAngles;
            while (worldPointAngles.x > 180f) worldPointAngles.x -= 360f;
            while (worldPointAngles.y > 180f) worldPointAngles.y -= 360f;

            // the front lens mirrors the vertical angle
            return new Vector2(worldPointAngles.y, worldPointAngles.x);
        }
    }

    /// <summary>
    /// Each of these helpers calls GetStableOpticalTransform again and rebuilds the pose from the
    /// parent's current transform.
    /// </summary>
    private Vector3 GetStableOpticalPosition()
    {
        Vector3 stablePosition;
        Quaternion stableRotation;
        GetStableOpticalTransform(out stablePosition, out stableRotation);
        return stablePosition;
    }

    private Quaternion GetStableOpticalRotation()
    {
        Vector3 stablePosition;
        Quaternion stableRotation;
        GetStableOpticalTransform(out stablePosition, out stableRotation);
        return stableRotation;
    }

    private Vector3 GetStableOpticalForward()
    {
        return GetStableOpticalRotation() * Vector3.forward;
    }

    private Quaternion GetStableOpticalInverseRotation()
    {
        return Quaternion.Inverse(GetStableOpticalRotation());
    }

    private void ApplyAngle()
    {
        // Only X is driven; Y and Z are read back and kept.
        if (AngleChild == null) return;

        Vector3 localEuler = AngleChild.localEulerAngles;

        // compute final angle
        float targetAngle = m_cachedAngleX;

        // optional smoothing
        if (RotationSmoothSpeed > 0f)
        {
            // MoveTowardsAngle handles wrap-around, so going from 359 to 1 passes through 0. At a
            // speed of 30 and a deltaTime of 0.02, it moves at most 0.6° per frame.
            float smoothed = Mathf.MoveTowardsAngle(localEuler.x, targetAngle, RotationSmoothSpeed * Time.deltaTime);
            AngleChild.localEulerAngles = new Vector3(smoothed, localEuler.y, localEuler.z);
        }
        else
        {
            AngleChild.localEulerAngles = new Vector3(targetAngle, localEuler.y, localEuler.z);
        }
    }


    /// <summary>
    /// The context menu lets the calculation run from the inspector, and this path ignores
    /// RecalculateWhenZeroDistanceChanges.
    /// </summary>
    [ContextMenu("Force Recalculate Angle")]
    public void ForceRecalculateAngle()
    {
        if (PScopeController == null || PScopeController.ZeroDistanceValues == null || PScopeController.ZeroDistanceValues.Count == 0)
        {
            Debug.LogWarning("[PIPScopeAngleAttach] Cannot recalculate: no zero distance values.");
            return;
        }

        int idx = Mathf.Clamp(PScopeController.ZeroDistanceIndex, 0, PScopeController.ZeroDistanceValues.Count - 1);
        float selected = PScopeController.ZeroDistanceValues[idx];
        RecalculateAngle(selected);
    }

    // --- WorldCanvas + Text helpers ---
    private void CreateWorldCanvas()
    {
        GameObject go = new GameObject("PIPScope_WorldCanvas");
        // Passing false keeps local values, so the canvas sits at this object's origin with no
        // rotation.
        go.transform.SetParent(this.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;

        Canvas c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.WorldSpace;

        RectTransform rt = c.GetComponent<RectTransform>();
        // A world-space canvas measures this size in world units.
        rt.sizeDelta = new Vector2(0.2f, 0.08f);

        CanvasScaler cs = go.AddComponent<CanvasScaler>();
        cs.dynamicPixelsPerUnit = 100f;

        go.AddComponent<GraphicRaycaster>();

        WorldCanvas = c;

        // create texts
        GameObject angleGO = new GameObject("AngleText");
        angleGO.transform.SetParent(go.transform, false);
        Text at = angleGO.AddComponent<Text>();
        at.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        at.alignment = TextAnchor.MiddleLeft;
        at.fontSize = 14;
        at.color = Color.white;
        RectTransform atr = at.GetComponent<RectTransform>();
        atr.anchorMin = new Vector2(0f, 0.66f);
        atr.anchorMax = new Vector2(1f, 1f);
        atr.offsetMin = new Vector2(4f, -4f);
        atr.offsetMax = new Vector2(-4f, 4f);
        AngleText = at;

        GameObject laserGO = new GameObject("LaserRangeText");
        laserGO.transform.SetParent(go.transform, false);
        Text lt = laserGO.AddComponent<Text>();
        lt.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        lt.alignment = TextAnchor.MiddleLeft;
        lt.fontSize = 14;
        lt.color = Color.cyan;
        RectTransform ltr = lt.GetComponent<RectTransform>();
        ltr.anchorMin = new Vector2(0f, 0.33f);
        ltr.anchorMax = new Vector2(1f, 0.66f);
        ltr.offsetMin = new Vector2(4f, -2f);
        ltr.offsetMax = new Vector2(-4f, 2f);
        LaserRangeText = lt;

        GameObject rangeGO = new GameObject("RangeText");
        rangeGO.transform.SetParent(go.transform, false);
        Text rt2 = rangeGO.AddComponent<Text>();
        rt2.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        rt2.alignment = TextAnchor.LowerLeft;
        rt2.fontSize = 14;
        rt2.color = Color.white;
        RectTransform r2tr = rt2.GetComponent<RectTransform>();
        r2tr.anchorMin = new Vector2(0f, 0f);
        r2tr.anchorMax = new Vector2(1f, 0.33f);
        r2tr.offsetMin = new Vector2(4f, 4f);
        r2tr.offsetMax = new Vector2(-4f, 24f);
        RangeText = rt2;
    }

    private void UpdateRangeAndLaserUI()
    {
        // compute laser / runtime distance
        float maxD = PIPScope.renderDistance;
        // The ray length is the shared render distance of PIPScope, capped at 9999.
        maxD = Mathf.Min(maxD, 9999f);

        Transform laserOrigin = (LaserPoint != null) ? LaserPoint : this.transform;
        RaycastHit hit;
        // A miss reports the full ray length instead of leaving the value unset.
        float laserDist = Physics.Raycast(laserOrigin.position, laserOrigin.forward, out hit, maxD, LM_LaserPoint) ? hit.distance : maxD;

        // prefer controller zero distance if present
        float baseDistance = 0f;
        if (PScopeController != null && PScopeController.ZeroDistanceValues != null && PScopeController.ZeroDistanceValues.Count > 0)
        {
            int idx = Mathf.Clamp(PScopeController.ZeroDistanceIndex, 0, PScopeController.ZeroDistanceValues.Count - 1);
            baseDistance = PScopeController.ZeroDistanceValues[idx];
        }
        else
        {
            // fallback: use rolling average of laser distances (limited window)
            float measured = Physics.Raycast(laserOrigin.position, laserOrigin.forward, out hit, maxD, LM_LaserPoint) ? hit.distance : maxD;
            // This is a rolling average over the last 10 readings. The 11th reading overwrites
            // index 0, and the average is always taken over the samples present.
            if (m_distances.Count < 10)
            {
                m_distances.Add(measured);
            }
            else
            {
                m_distances[m_curDistToReplace] = measured;
                m_curDistToReplace++;
                if (m_curDistToReplace >= m_distances.Count)
                {
                    m_curDistToReplace = 0;
                }
            }

            if (m_distances.Count > 0)
            {
                float sum = 0f;
                for (int i = 0; i < m_distances.Count; i++)
                {
                    sum += m_distances[i];
                }
                baseDistance = sum / m_distances.Count;
            }
        }

        if (RangeText != null)
        {
            // Below 100 the value has one decimal and is spaced between digits but not around the
            // '.', so 12.3 shows as "1 2.3 m". From 100 up it is a whole number with every
            // character spaced, so 250 shows as "2 5 0 m".
            if (baseDistance < 100f)
            {
                string rangeString = baseDistance.ToString("f1");
                string spacedRange = string.Empty;
                for (int i = 0; i < rangeString.Length; i++)
                {
                    spacedRange += rangeString[i];
                    if (i + 1 < rangeString.Length && rangeString[i] != '.' && rangeString[i + 1] != '.')
                    {
                        spacedRange += " ";
                    }
                }
                RangeText.text = spacedRange + " m";
            }
            else
            {
                string rangeString = baseDistance.ToString("f0");
                string spacedRange = string.Empty;
                for (int i = 0; i < rangeString.Length; i++)
                {
                    spacedRange += rangeString[i];
                    if (i + 1 < rangeString.Length)
                    {
                        spacedRange += " ";
                    }
                }
                RangeText.text = spacedRange + " m";
            }

            RangeText.gameObject.SetActive(true);
        }

        if (LaserRangeText != null)
        {
            if (laserDist < 100f)
            {
                string laserString = laserDist.ToString("f1");
                string spacedLaser = string.Empty;
                for (int i = 0; i < laserString.Length; i++)
                {
                    spacedLaser += laserString[i];
                    if (i + 1 < laserString.Length && laserString[i] != '.' && laserString[i + 1] != '.')
                    {
                        spacedLaser += " ";
                    }
                }
                LaserRangeText.text = spacedLaser + " m";
            }
            else
            {
                string laserString = laserDist.ToString("f0");
                string spacedLaser = string.Empty;
                for (int i = 0; i < laserString.Length; i++)
                {
                    spacedLaser += laserString[i];
                    if (i + 1 < laserString.Length)
                    {
                        spacedLaser += " ";
                    }
                }
                LaserRangeText.text = spacedLaser + " m";
            }

            LaserRangeText.gameObject.SetActive(true);
        }

        if (AngleText != null)
        {
            // show both reticle-space and scope-space values (including debug multiplier)
            float reticleDeg = m_cachedRotatedZero.y;
            float scopeDeg = -m_cachedRotatedZero.y * (!m_cachedUseFrontLens ? 1f : -1f);

            string angleString = reticleDeg.ToString("f1");
            string spacedAngle = string.Empty;
            for (int i = 0; i < angleString.Length; i++)
            {
                spacedAngle += angleString[i];
                // Unlike the range texts, every character is spaced here, including '-' and '.',
                // so -1.5 shows as "- 1 . 5".
                if (i + 1 < angleString.Length)
                {
                    spacedAngle += " ";
                }
            }

            bool isReticleMode = PScopeController != null && PScopeController.ZeroingMode == ZeroingMode.Reticle;
            AngleText.text = (isReticleMode ? "Mode: Reticle\n" : "Mode: Scope\n") + spacedAngle + "°  (raw: " + scopeDeg.ToString("f2") + "°, applied: " + m_cachedAngleX.ToString("f2") + "°)";
            AngleText.gameObject.SetActive(true);
        }
    }
}
