/*
 * Turns contact with a running drill bit into a hit on the linked crank. Unity delivers contacts
 * through both the collision and the trigger stay callbacks, and both paths go through
 * TryHandleHit. TryHandleHit finds the Drill above the touching collider and accepts only its
 * DrillBit or colliders under SpinnyBit. It reads the drill's private m_motorSpeed through a field
 * handle shared by all instances and forwards the speed while it exceeds MinMotorSpeed.
 */
using System.Reflection;
using UnityEngine;
using FistVR;

namespace MelteRen
{
    // This component watches for collisions between a running Drill's bit and this object.
    public class HandCrankDrillHitDetector : MonoBehaviour
    {
        public HandCrankFrankOverhaul Crank;
        public float MinMotorSpeed = 0.1f;

        /// <summary>
        /// Looked up once for all detectors; if the field is not found it stays null and
        /// TryHandleHit always returns false.
        /// </summary>
        private static FieldInfo s_motorSpeedField;

        private void Awake()
        {
            if (s_motorSpeedField == null)
            {
                s_motorSpeedField = typeof(Drill).GetField("m_motorSpeed",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }
        }

        private void OnCollisionStay(Collision col)
        {
            for (int i = 0; i < col.contacts.Length; i++)
            {
                // Stops after the first contact that registers, so ApplyDrillHit runs at most once
                // per collision callback.
                if (TryHandleHit(col.contacts[i].otherCollider))
                {
                    break;
                }
            }
        }

        private void OnTriggerStay(Collider other)
        {
            TryHandleHit(other);
        }

        private bool TryHandleHit(Collider other)
        {
            if (Crank == null || s_motorSpeedField == null)
            {
                return false;
            }

            Drill drill = other.GetComponentInParent<Drill>();
            if (drill == null)
            {
                return false;
            }

            if (other != drill.DrillBit && !(drill.SpinnyBit != null && other.transform.IsChildOf(drill.SpinnyBit)))
            {
                return false;
            }

            // Unboxes the field value directly, which requires the field to hold a float.
            float motorSpeed = (float)s_motorSpeedField.GetValue(drill);
            // The comparison is strict, so with the default 0.1 a speed of exactly 0.1 is ignored.
            if (motorSpeed <= MinMotorSpeed)
            {
                return false;
            }

            Crank.ApplyDrillHit(motorSpeed);
            return true;
        }
    }
}
