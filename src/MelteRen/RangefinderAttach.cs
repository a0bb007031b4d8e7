/*
 * Implements a mounted laser rangefinder plus two helper components. RangefinderAttach parents
 * itself to a mount point on Start. Each frame it casts a laser, averages the last ten distances,
 * shows range and its own elevation as digit-spaced text, and turns AngleChild either to a
 * hand-set angle or toward a ballistic aim point at ZeroDistance. KnobHandler turns vertical mouse
 * drags on the knob's collider into RotateKnob calls that shift ManualAngle.
 * UniversalFireArmChamber sets its round type each physics step from the first unspent round its
 * sphere check returns.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelteRen
{
    public class RangefinderAttach : FVRPhysicalObject
    {
        public Transform MountPoint;
        public Transform LaserPoint;
        public LayerMask LM_LaserPoint;
        public Text RangeText;
        public Text AngleText;
        public TextMesh RangeTextMesh;
        public TextMesh AngleTextMesh;
        public Transform AngleChild;
        public Transform Knob;
        public float MaxRange = 9999f;
        public FVRFireArm OverrideFireArm;
        public Transform OverrideMuzzle;
        public float ManualAngle = 0f;
        public bool AutoAngleFromBallistics = true;
        public float ZeroDistance = 100f;
        public float KnobDegreesPerUnit = 1f;
        public float KnobSpeed = 0.6f;

        private RaycastHit m_hit;
        private List<float> m_distances;
        private int m_curDistToReplace;

        /// <summary>
        /// Reparenting resets local position, rotation and scale, so the object takes the mount's
        /// pose exactly. A missing LaserPoint is replaced by a child at this object's origin facing
        /// its forward. A knob without a collider gets a small sphere, since Unity mouse events
        /// need one, plus a KnobHandler linked back here.
        /// </summary>
        private void Start()
        {
            m_distances = new List<float>();
            if (MountPoint != null)
            {
                base.transform.parent = MountPoint;
                base.transform.localPosition = Vector3.zero;
                base.transform.localRotation = Quaternion.identity;
                base.transform.localScale = Vector3.one;
            }
            if (LaserPoint == null)
            {
                GameObject go = new GameObject("Rangefinder_LaserPoint");
                go.transform.parent = base.transform;
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                LaserPoint = go.transform;
            }
            if (Knob != null)
            {
                if (Knob.GetComponent<Collider>() == null)
                {
                    SphereCollider sc = Knob.gameObject.AddComponent<SphereCollider>();
                    sc.radius = 0.02f;
                    sc.isTrigger = false;
                }
                KnobHandler kh = Knob.gameObject.GetComponent<KnobHandler>();
                if (kh == null)
                {
                    kh = Knob.gameObject.AddComponent<KnobHandler>();
                }
                kh.Parent = this;
            }
        }

        private void Update()
        {
            float rangeCalc = MaxRange;
            // The cast is capped at 9999 m even when MaxRange is larger, and misses contribute
            // that capped length to the average.
            if (rangeCalc > 9999f) rangeCalc = 9999f;
            bool hit = Physics.Raycast(LaserPoint.position, LaserPoint.forward, out m_hit, rangeCalc, LM_LaserPoint.value);
            float sample = hit ? m_hit.distance : rangeCalc;

            // Ten-slot ring buffer: samples are appended until it is full, then each new sample
            // overwrites the oldest.
            if (m_distances.Count < 10)
            {
                m_distances.Add(sample);
            }
            else
            {
                m_distances[m_curDistToReplace] = sample;
                m_curDistToReplace++;
                if (m_curDistToReplace >= m_distances.Count) m_curDistToReplace = 0;
            }

            if (m_distances.Count > 0)
            {
                float avg = 0f;
                int i;
                for (i = 0; i < m_distances.Count; i++) avg += m_distances[i];
                avg = avg / m_distances.Count;

                // Below 100 m the range keeps one decimal, and a space goes between digits but not
                // next to the point, so 42.7 becomes "4 2.7". From 100 m up, every character is
                // spaced, so 350 becomes "3 5 0".
                if (avg < 100f)
                {
                    string rangeString = avg.ToString("f1");
                    string spacedRange = string.Empty;
                    for (i = 0; i < rangeString.Length; i++)
                    {
                        spacedRange += rangeString[i];
                        if (i + 1 < rangeString.Length && rangeString[i] != '.' && rangeString[i + 1] != '.')
                            spacedRange += " ";
                    }
                    SetRangeText(spacedRange);
                }
                else
                {
                    string rangeString = avg.ToString("f0");
                    string spacedRange = string.Empty;
                    int j;
                    for (j = 0; j < rangeString.Length; j++)
                    {
                        spacedRange += rangeString[j];
                        if (j + 1 < rangeString.Length)
                            spacedRange += " ";
                    }
                    SetRangeText(spacedRange);
                }

                Vector3 f = base.transform.forward;
                // Vector3.Angle is unsigned, so the sign comes from the forward's Y. Pointing 12°
                // down displays as "- 1 2", because the minus sign is spaced like a digit.
                float angleDeg = Vector3.Angle(Vector3.ProjectOnPlane(f, Vector3.up), f);
                if (f.y < 0f) angleDeg = -angleDeg;

                string angleString = angleDeg.ToString("f0");
                string spacedAngle = string.Empty;
                int k;
                for (k = 0; k < angleString.Length; k++)
                {
                    spacedAngle += angleString[k];
                    if (k + 1 < angleString.Length)
                        spacedAngle += " ";
                }
                SetAngleText(spacedAngle);
                SetDisplaysActive(true);

                ApplyAngleToChild();
            }
            else
            {
                SetDisplaysActive(false);
            }

            // In manual mode the knob is set to ManualAngle every frame, overriding any other X
            // rotation applied to it.
            if (Knob != null && !AutoAngleFromBallistics)
            {
                Vector3 le = Knob.localEulerAngles;
                le.x = ManualAngle;
                Knob.localEulerAngles = le;
            }
        }

        /// <summary>
        /// Adds deltaUnits × KnobDegreesPerUnit to ManualAngle and wraps it once into -180 to 180;
        /// for example, 179 + 3 becomes -178. AngleChild follows only in manual mode, while the
        /// knob follows in both modes.
        /// </summary>
        public void RotateKnob(float deltaUnits)
        {
            ManualAngle += deltaUnits * KnobDegreesPerUnit;
            if (ManualAngle > 180f) ManualAngle -= 360f;
            if (ManualAngle < -180f) ManualAngle += 360f;
            if (AngleChild != null && !AutoAngleFromBallistics)
            {
                Vector3 le = AngleChild.localEulerAngles;
                le.x = ManualAngle;
                AngleChild.localEulerAngles = le;
            }
            if (Knob != null)
            {
                Vector3 le2 = Knob.localEulerAngles;
                le2.x = ManualAngle;
                Knob.localEulerAngles = le2;
            }
        }

        public void StartKnobGrab()
        {
        }

        public void UpdateKnobGrab(float deltaUnits)
        {
            RotateKnob(deltaUnits);
        }

        public void EndKnobGrab()
        {
        }

        /// <summary>
        /// Opens the zeroing UI of the nearest PIPScopeController on this object or its ancestors,
        /// if there is one.
        /// </summary>
        public void OpenZeroingUI()
        {
            PIPScopeController pipc = GetComponentInParent<PIPScopeController>();
            if (pipc != null)
            {
                pipc.OpenUI();
            }
        }

        /// <summary>
        /// In automatic mode the overrides are used first. A missing firearm falls back to the
        /// nearest FVRFireArm above this object, a missing muzzle to that firearm's muzzle, and
        /// finally to this object's own transform.
        /// </summary>
        private void ApplyAngleToChild()
        {
            if (AngleChild == null) return;

            if (!AutoAngleFromBallistics)
            {
                Vector3 le = AngleChild.localEulerAngles;
                le.x = ManualAngle;
                AngleChild.localEulerAngles = le;
                return;
            }

            Transform muzzle = OverrideMuzzle;
            FVRFireArm fa = OverrideFireArm;
            if (muzzle == null || fa == null)
            {
                FVRFireArm current = GetComponentInParent<FVRFireArm>();
                if (fa == null) fa = current;
                if (muzzle == null && fa != null)
                {
                    muzzle = fa.GetMuzzle();
                }
            }
            if (muzzle == null)
            {
                muzzle = base.transform;
            }

            float target = ZeroDistance;
            float dropMeters = 0f;

            if (fa != null)
            {
                FireArmRoundType roundType = fa.RoundType;
                if (AM.SRoundDisplayDataDic.ContainsKey(roundType))
                {
                    FVRFireArmRoundDisplayData def = AM.SRoundDisplayDataDic[roundType];
                    // The round type's drop curve is sampled with the distance in thousands of
                    // metres, so a ZeroDistance of 100 samples it at 0.1. An unknown round type or
                    // no firearm leaves the drop at 0.
                    dropMeters = def.BulletDropCurve.Evaluate(target * 0.001f);
                }
            }

            // The aim point lies ZeroDistance along the muzzle's forward, shifted along the
            // muzzle's up by the curve value.
            Vector3 aimPoint = muzzle.position + muzzle.forward * target + muzzle.up * dropMeters;
            Vector3 toTarget = aimPoint - AngleChild.position;
            // An aim point almost on top of AngleChild gives no usable direction, so the rotation
            // is left unchanged.
            if (toTarget.sqrMagnitude < 0.0001f) return;

            Quaternion worldLook = Quaternion.LookRotation(toTarget);
            Quaternion localLook = worldLook;
            if (AngleChild.parent != null)
            {
                // The look rotation is moved into the parent's space so that only the local pitch
                // is written, leaving the child's other local angles intact.
                localLook = Quaternion.Inverse(AngleChild.parent.rotation) * worldLook;
            }

            float pitch = localLook.eulerAngles.x;
            // Unity's euler X runs 0 to 360; mapping 350 to -10 keeps the sign of up and down
            // tilts.
            if (pitch > 180f) pitch -= 360f;

            Vector3 le2 = AngleChild.localEulerAngles;
            le2.x = pitch;
            AngleChild.localEulerAngles = le2;
        }

        private void SetRangeText(string t)
        {
            if (RangeText != null) RangeText.text = t;
            if (RangeTextMesh != null) RangeTextMesh.text = t;
        }

        private void SetAngleText(string t)
        {
            if (AngleText != null) AngleText.text = t;
            if (AngleTextMesh != null) AngleTextMesh.text = t;
        }

        private void SetDisplaysActive(bool active)
        {
            if (RangeText != null) RangeText.gameObject.SetActive(active);
            if (AngleText != null) AngleText.gameObject.SetActive(active);
            if (RangeTextMesh != null) RangeTextMesh.gameObject.SetActive(active);
            if (AngleTextMesh != null) AngleTextMesh.gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// Rotates the knob from mouse drags; Unity calls these OnMouse handlers for a collider under
    /// the cursor.
    /// </summary>
    public class KnobHandler : MonoBehaviour
    {
        public RangefinderAttach Parent;
        private float m_lastMouseY;
        private bool m_dragging;

        private void OnMouseDown()
        {
            m_dragging = true;
            m_lastMouseY = Input.mousePosition.y;
            if (Parent != null) Parent.StartKnobGrab();
        }

        private void OnMouseDrag()
        {
            if (!m_dragging || Parent == null) return;
            float curY = Input.mousePosition.y;
            float delta = curY - m_lastMouseY;
            m_lastMouseY = curY;
            // Scales pixel movement to knob units: a 50-pixel upward drag with KnobSpeed 0.6 gives
            // 0.3 units, which is 0.3° at the default KnobDegreesPerUnit of 1.
            float scaled = delta * Parent.KnobSpeed * 0.01f;
            Parent.UpdateKnobGrab(scaled);
        }

        private void OnMouseUp()
        {
            m_dragging = false;
            if (Parent != null) Parent.EndKnobGrab();
        }
    }

    /// <summary>
    /// Chamber whose accepted round type follows an unspent round near it.
    /// </summary>
    public class UniversalFireArmChamber : FVRFireArmChamber
    {
        public bool AcceptAnyRoundType = true;
        public float DetectionRadius = 0.05f;

        private void FixedUpdate()
        {
            if (!AcceptAnyRoundType) return;
            // The sphere check covers every layer. Each physics step, the first unspent round in
            // the returned array sets RoundType; with none nearby, the type stays as it was.
            Collider[] cols = Physics.OverlapSphere(base.transform.position, DetectionRadius);
            foreach (Collider c in cols)
            {
                FVRFireArmRound round = c.GetComponentInParent<FVRFireArmRound>();
                if (round != null && round.IsSpent == false)
                {
                    RoundType = round.RoundType;
                    break;
                }
            }
        }
    }
}
