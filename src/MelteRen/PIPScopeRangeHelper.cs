/*
 * Drives a scope's readouts each frame: a laser range smoothed over recent casts, the zero
 * distance selected on a PIPScopeController, a drop pointer angled for that zero, and canvas text
 * tinted to the reticle color. Update runs the range readout first, then refreshes cached
 * ballistic data, then rotates the pointer, so the pointer uses data fetched that frame or
 * earlier. Ballistic data comes from PIPScopeBallisticsHelper, using the firearm and muzzle
 * resolved from the controller's overrides or its mount. It is re-read on a timer rather than
 * every frame.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelteRen
{
    public class PIPScopeRangeHelper : MonoBehaviour
    {
        [Header("Scope Reference (parent PIPScope)")]
        [Tooltip("The PIPScopeController this helper reads Zero Distance / Reticle / Color settings from.")]
        public PIPScopeController ScopeController;

        [Header("Laser Rangefinder")]
        [Tooltip("Layers the laser can hit. Defaults to Everything - narrow this down in the Inspector if needed.")]
        public LayerMask LM_LaserHit = ~0;
        [Tooltip("Origin/direction the ranging laser is cast from, usually the scope's forward-facing transform.")]
        public Transform LaserOrigin;
        [Tooltip("Hard cap on ranging distance; also clamped by the scene's ScopeMaxDrawRange.")]
        public float MaxRange = 3500f;
        [Tooltip("Text shown in RangeText when the laser doesn't hit anything within MaxRange.")]
        public string OverRangeText = "OVER";

        [Header("Canvas Display")]
        public Text RangeText;
        [Tooltip("Shows the PIPScope's current target (zero) range in meters.")]
        public Text TargetRangeText;
        [Tooltip("Canvas whose Text children will all be tinted with the scope's reticle color.")]
        public Canvas DisplayCanvas;
        [Tooltip("Tint every Text under DisplayCanvas using the scope's current reticle illumination color.")]
        public bool MatchReticleColor = true;

        [Header("Drop Pointer")]
        [Tooltip("Child transform whose local X angle is set to aim at the estimated drop for the scope's Zero Distance.")]
        public Transform DropPointer;
        [Tooltip("Max simulated physics steps for the drop estimate. 90 ~= 1s of flight.")]
        public int CalcFrames = 900;
        [Tooltip("Seconds between re-reading the chambered round's ballistic data.")]
        public float BallisticsRefreshInterval = 0.5f;
        public bool FlipDropAngle;

        [Header("Angle Displays")]
        [Tooltip("Shows the elevation angle (degrees) the scope is currently compensating for at its Zero Distance.")]
        public Text TargetAngleText;
        [Tooltip("Shows the DropPointer's current local X angle in MRAD.")]
        public Text IndicatorAngleMradText;

        /// <summary>
        /// m_rangeSamples is a ring buffer of at most ten readings, and m_rangeSampleToReplace
        /// points at the oldest slot once the buffer is full.
        /// </summary>
        private RaycastHit m_hit;
        private List<float> m_rangeSamples = new List<float>();
        private int m_rangeSampleToReplace;

        private FVRFireArm m_firearm;
        private Transform m_muzzle;
        private PIPScopeBallisticsHelper.ProjectileBallisticData m_ballisticData;
        /// <summary>
        /// True when the last refresh produced data; while it is false, UpdateBallisticsData
        /// retries every frame.
        /// </summary>
        private bool m_ballisticsAvailable;
        private float m_ballisticsTimer;
        private Text[] m_canvasTexts;

        /// <summary>Zero distance in meters as currently snapped by the PIPScopeController.</summary>
        public float ZeroDistance
        {
            get
            {
                if (ScopeController == null)
                {
                    return 0f;
                }

                // An index outside the list is clamped rather than raising an error; for example,
                // values [100, 200, 300] with index 5 give 300. With no list, the controller's
                // FixedBaseZero is used.
                if (ScopeController.ZeroDistanceValues != null && ScopeController.ZeroDistanceValues.Count > 0)
                {
                    int index = Mathf.Clamp(ScopeController.ZeroDistanceIndex, 0, ScopeController.ZeroDistanceValues.Count - 1);
                    return ScopeController.ZeroDistanceValues[index];
                }

                return ScopeController.FixedBaseZero;
            }
        }

        /// <summary>Reticle illumination color configured on the referenced PIPScope.</summary>
        public Color ReticleColor
        {
            get
            {
                return (ScopeController != null && ScopeController.PScope != null)
                    ? ScopeController.PScope.reticleIllumination
                    : Color.white;
            }
        }

        /// <summary>The currently selected reticle entry on the referenced PIPScopeController.</summary>
        public PIPScope.Reticle CurrentReticle
        {
            get
            {
                if (ScopeController == null || ScopeController.Reticles == null || ScopeController.Reticles.Count == 0)
                {
                    return null;
                }

                int index = Mathf.Clamp(ScopeController.ReticleIndex, 0, ScopeController.Reticles.Count - 1);
                return ScopeController.Reticles[index];
            }
        }

        private void Awake()
        {
            // A mask of Nothing would let the laser hit nothing, so it is replaced by the game's
            // AM.PLM mask.
            if (LM_LaserHit.value == 0)
            {
                Debug.LogWarning("PIPScopeRangeHelper: LM_LaserHit was set to Nothing, defaulting to AM.PLM. Assign it in the Inspector to override.");
                LM_LaserHit = AM.PLM;
            }

            if (DisplayCanvas != null)
            {
                // Texts are collected once, including inactive ones, so Text components added
                // under the canvas later are not tinted.
                m_canvasTexts = DisplayCanvas.GetComponentsInChildren<Text>(true);
            }
        }

        private void Update()
        {
            UpdateRangeDisplay();
            UpdateBallisticsData();
            UpdateDropPointer();
            UpdateCanvasColor();
        }

        private void UpdateCanvasColor()
        {
            if (!MatchReticleColor || m_canvasTexts == null)
            {
                return;
            }

            Color reticleColor = ReticleColor;
            for (int i = 0; i < m_canvasTexts.Length; i++)
            {
                if (m_canvasTexts[i] != null)
                {
                    Color original = m_canvasTexts[i].color;
                    // Only RGB follows the reticle; each text keeps its own alpha, so faded labels
                    // stay faded.
                    m_canvasTexts[i].color = new Color(reticleColor.r, reticleColor.g, reticleColor.b, original.a);
                }
            }
        }

        private void UpdateRangeDisplay()
        {
            if (TargetRangeText != null)
            {
                // The zero-distance readout is shown whenever its Text exists, even while the
                // scope is disabled.
                TargetRangeText.gameObject.SetActive(true);
                TargetRangeText.text = string.Format("{0:F0}", ZeroDistance);
            }

            // With no scope, or a disabled one, the live range text is hidden and no raycast is
            // made.
            if (RangeText == null || ScopeController == null || ScopeController.PScope == null || !ScopeController.PScope.enabled)
            {
                if (RangeText != null)
                {
                    RangeText.gameObject.SetActive(false);
                }

                return;
            }

            float range = MaxRange;
            if (GM.CurrentSceneSettings != null)
            {
                // The cast length is the smaller of MaxRange and the scene's scope draw range; for
                // example, 3500 and 2000 give 2000.
                range = Mathf.Min(range, GM.CurrentSceneSettings.ScopeMaxDrawRange);
            }

            Transform origin = (LaserOrigin != null) ? LaserOrigin : transform;
            // Triggers are ignored, so trigger volumes do not cut the reading short.
            bool hitSomething = Physics.Raycast(origin.position, origin.forward, out m_hit, range, LM_LaserHit, QueryTriggerInteraction.Ignore);

            // A miss feeds the full cast length into the average. Nine hits at 200 m plus one miss
            // at 3500 m average to 530 m, and that value shows on the next hit frames until the
            // miss is overwritten.
            float smoothed = AddRangeSample(hitSomething ? m_hit.distance : range);

            RangeText.gameObject.SetActive(true);
            RangeText.text = hitSomething ? string.Format("{0:F0}", smoothed) : OverRangeText;
        }

        /// <summary>
        /// Keeps the last ten samples: the first ten are appended, later ones overwrite the oldest
        /// slot in turn, and the return value is the plain mean of what is stored.
        /// </summary>
        private float AddRangeSample(float sample)
        {
            if (m_rangeSamples.Count < 10)
            {
                m_rangeSamples.Add(sample);
            }
            else
            {
                m_rangeSamples[m_rangeSampleToReplace] = sample;
                m_rangeSampleToReplace = (m_rangeSampleToReplace + 1) % m_rangeSamples.Count;
            }

            float avg = 0f;
            for (int i = 0; i < m_rangeSamples.Count; i++)
            {
                avg += m_rangeSamples[i];
            }

            return avg / m_rangeSamples.Count;
        }

        private void UpdateBallisticsData()
        {
            m_ballisticsTimer -= Time.deltaTime;
            // Data is re-read when the interval has run out, or on every frame while the last read
            // failed.
            if (m_ballisticsAvailable && m_ballisticsTimer > 0f)
            {
                return;
            }

            m_ballisticsTimer = BallisticsRefreshInterval;

            m_firearm = ResolveFirearm();
            m_muzzle = ResolveMuzzle(m_firearm);
            // A missing muzzle skips the read; the previous m_ballisticData stays in place but is
            // flagged unavailable.
            m_ballisticsAvailable = (m_muzzle != null) && PIPScopeBallisticsHelper.TryGetProjectileData(m_firearm, m_muzzle, out m_ballisticData);
        }

        private FVRFireArm ResolveFirearm()
        {
            if (ScopeController == null)
            {
                return null;
            }

            // An explicit override firearm takes precedence over whatever the scope is mounted on.
            if (ScopeController.OverrideFireArm != null)
            {
                return ScopeController.OverrideFireArm;
            }

            // Otherwise the scope's mount parent is used, but only when it is a firearm.
            if (ScopeController.Attachment != null && ScopeController.Attachment.curMount != null && ScopeController.Attachment.curMount.Parent is FVRFireArm)
            {
                return ScopeController.Attachment.curMount.Parent as FVRFireArm;
            }

            return null;
        }

        private Transform ResolveMuzzle(FVRFireArm firearm)
        {
            if (ScopeController != null && ScopeController.OverrideMuzzle != null)
            {
                return ScopeController.OverrideMuzzle;
            }

            if (firearm != null)
            {
                return firearm.GetMuzzle();
            }

            return null;
        }

        private void UpdateDropPointer()
        {
            // Without a pointer, ballistic data or firearm, both angle texts are hidden.
            if (DropPointer == null || !m_ballisticsAvailable || m_firearm == null)
            {
                if (TargetAngleText != null) TargetAngleText.gameObject.SetActive(false);
                if (IndicatorAngleMradText != null) IndicatorAngleMradText.gameObject.SetActive(false);
                return;
            }

            float zero = ZeroDistance;
            // A zero of 0 or less returns early, leaving the pointer and texts as they were.
            if (zero <= 0f)
            {
                return;
            }

            float angleDegrees = 0f;
            float dropMeters = 0f;
            // The simulation fires level along Vector3.forward, so drop is measured from a
            // horizontal line and the bore-slope term is zero. If the zero distance is not reached
            // within CalcFrames steps, the angle stays 0.
            if (PIPScopeBallisticsHelper.TrySimulateDropAtDistance(m_ballisticData, Vector3.forward, zero, CalcFrames, out dropMeters))
            {
                angleDegrees = PIPScopeBallisticsHelper.DropToElevationAngleDegrees(dropMeters, zero);
            }
            // FlipDropAngle negates the angle before it is written, reversing which way the
            // pointer turns.
            if (FlipDropAngle) angleDegrees = -angleDegrees;
            Vector3 euler = DropPointer.localEulerAngles;
            euler.x = angleDegrees;
            DropPointer.localEulerAngles = euler;

            if (TargetAngleText != null)
            {
                TargetAngleText.gameObject.SetActive(true);
                TargetAngleText.text = string.Format("{0:F2}", angleDegrees);
            }
            if (IndicatorAngleMradText != null)
            {
                IndicatorAngleMradText.gameObject.SetActive(true);

                // The angle is read back from the transform, where Unity reports it as 0 to 360,
                // so NormalizeAngle maps, for example, 359.5 to -0.5 before conversion.
                float deg = NormalizeAngle(DropPointer.localEulerAngles.x);

                // 0.05729578° is one milliradian (180/π/1000), so 0.29° reads as about 5.06 mrad.
                float mrad = deg / 0.05729578f;

                IndicatorAngleMradText.text = string.Format("{0:F2}", mrad);
            }
        }

        /// <summary>
        /// Folds any angle into -180 to 180 with one wrap after the remainder; for example, 270
        /// becomes -90.
        /// </summary>
        private static float NormalizeAngle(float angleDegrees)
        {
            angleDegrees = angleDegrees % 360f;
            if (angleDegrees > 180f) angleDegrees -= 360f;
            else if (angleDegrees < -180f) angleDegrees += 360f;
            return angleDegrees;
        }
    }
}
