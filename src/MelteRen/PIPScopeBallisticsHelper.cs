/*
 * Turns the round a firearm would fire next into flight parameters, then steps a point-mass
 * trajectory to estimate bullet drop at a given range. TryGetProjectileData picks the chambered
 * round, or the magazine's last loaded round when the chamber is empty. It reads that round's
 * projectile prefab and folds the chamber and barrel-length multipliers into muzzle velocity.
 * TrySimulateDropAtDistance applies gravity and ApplyDrag once per fixed timestep until the target
 * distance is crossed, and DropToElevationAngleDegrees turns the drop into a hold-over angle. The
 * class holds no state between calls.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;

namespace MelteRen
{
    /// <summary>
    /// Read-only ballistics helper for PIP screen scripting. This class only reads values from
    /// vanilla FireArm / ammo / bullet-curve sources and performs an internal trajectory simulation.
    /// It does not write to any FVR, Anvil, UnityEngine, or unmanaged memory values.
    /// </summary>
    public static class PIPScopeBallisticsHelper
    {
        /// <summary>
        /// Snapshot of one projectile's flight parameters, filled by TryGetProjectileData and used
        /// unchanged by TrySimulateDropAtDistance; Gravity is in m/s².
        /// </summary>
        public struct ProjectileBallisticData
        {
            public float MuzzleVelocity;
            public float Mass;
            public Vector3 Dimensions;
            /// <summary>
            /// Air density scaled by the projectile's drag multiplier, so drag tuning travels
            /// inside the density term rather than the drag coefficient.
            /// </summary>
            public float Density;
            /// <summary>
            /// Scales only the per-step displacement in the simulation, not the stored velocity, so
            /// drag and gravity still act on the unscaled speed.
            /// </summary>
            public float VelocityMultiplier;
            public float GravityMultiplier;
            public float Gravity;
        }

        /// <summary>
        /// Returns false, with data left at defaults, when the firearm or muzzle is missing, there
        /// are no chambers, no round can be found, or the prefab lacks a BallisticProjectile. Only
        /// the first chamber is consulted.
        /// </summary>
        public static bool TryGetProjectileData(FVRFireArm firearm, Transform muzzle, out ProjectileBallisticData data)
        {
            data = new ProjectileBallisticData();

            if (firearm == null || muzzle == null)
            {
                return false;
            }

            List<FVRFireArmChamber> chambers = firearm.GetChambers();
            if (chambers == null || chambers.Count == 0)
            {
                return false;
            }

            FVRFireArmChamber chamber = chambers[0];
            FVRFireArmMagazine magazine = firearm.Magazine;

            FVRFireArmRound round = null;
            // An empty chamber falls back to the last filled slot of the magazine; a null chamber
            // leaves round null, so the method fails below.
            if (chamber != null && chamber.GetRound() == null)
            {
                if (magazine == null || magazine.m_numRounds <= 0 || magazine.LoadedRounds[magazine.m_numRounds - 1] == null)
                {
                    return false;
                }

                round = magazine.LoadedRounds[magazine.m_numRounds - 1].LR_ObjectWrapper.GetGameObject().GetComponent<FVRFireArmRound>();
            }
            else if (chamber != null)
            {
                round = chamber.GetRound();
            }

            if (round == null || round.BallisticProjectilePrefab == null)
            {
                return false;
            }

            BallisticProjectile projectile = round.BallisticProjectilePrefab.GetComponent<BallisticProjectile>();
            if (projectile == null)
            {
                return false;
            }

            float chamberVelocityMultiplier = (chamber != null) ? chamber.ChamberVelocityMultiplier : 1f;
            // Barrel length is the straight-line distance from chamber to muzzle, fed to the round
            // type's velocity curve. For example, a base of 800 m/s with multipliers 1.0 and 0.95
            // gives a muzzle velocity of 760 m/s.
            float barrelLength = (chamber != null) ? Vector3.Distance(chamber.transform.position, muzzle.position) : 0f;
            float chamberVelocityMultiplierFromBarrel = (chamber != null) ? AM.GetChamberVelMult(chamber.RoundType, barrelLength) : 1f;

            data.MuzzleVelocity = projectile.MuzzleVelocityBase * chamberVelocityMultiplier * chamberVelocityMultiplierFromBarrel;
            data.Mass = projectile.Mass;
            data.Dimensions = projectile.Dimensions;
            // 1.225 kg/m³ is standard sea-level air density.
            data.Density = 1.225f * projectile.AirDragMultiplier;
            data.VelocityMultiplier = projectile.FlightVelocityMultiplier;
            data.GravityMultiplier = projectile.GravityMultiplier;
            data.Gravity = GetGravityFromOptions();

            return true;
        }

        /// <summary>
        /// Maps the ballistic gravity option to an acceleration in m/s²: 9.81 for Realistic, 5 for
        /// Playful and lunar 1.622 for OnTheMoon. Any other mode gives 0, so projectiles fly
        /// without drop.
        /// </summary>
        private static float GetGravityFromOptions()
        {
            switch (GM.Options.SimulationOptions.BallisticGravityMode)
            {
                case SimulationOptions.GravityMode.Realistic:
                    return 9.81f;
                case SimulationOptions.GravityMode.Playful:
                    return 5f;
                case SimulationOptions.GravityMode.OnTheMoon:
                    return 1.622f;
                default:
                    return 0f;
            }
        }

        private static float GetDragCoefficient(float velocityMS)
        {
            // Converts m/s to Mach (1 / 343 m/s), the units the curve AM.BDCC is keyed on.
            float machNumber = velocityMS * 0.00291545f;
            return AM.BDCC.Evaluate(machNumber);
        }

        /// <summary>
        /// Applies one step of quadratic drag: deceleration is ½·ρ·Cd·A·v²/m times deltaTime, where
        /// A is the circle whose diameter is dimensions.x. For ρ 1.225, Cd 0.3, a 7.8 mm diameter,
        /// 9.7 g and 800 m/s, that is about 580 m/s², so a 0.02 s step loses roughly 11.6 m/s.
        /// </summary>
        private static Vector3 ApplyDrag(Vector3 velocity, float materialDensity, float mass, Vector3 dimensions, float deltaTime)
        {
            float area = Mathf.PI * Mathf.Pow(dimensions.x * 0.5f, 2f);
            float velocityMagnitude = velocity.magnitude;
            Vector3 direction = velocity.normalized;
            float dragCoefficient = GetDragCoefficient(velocityMagnitude);
            float deceleration = (-velocity * (materialDensity * 0.5f * dragCoefficient * area / mass * velocityMagnitude)).magnitude * deltaTime;

            // The clamp keeps the new speed between zero and the old speed, so a large step can
            // stop the projectile but never reverse it or speed it up; a zero velocity stays zero.
            return direction * Mathf.Clamp(velocityMagnitude - deceleration, 0f, velocityMagnitude);
        }

        /// <summary>
        /// Simulates bullet drop at a specific downrange distance using the bullet's ballistics profile.
        /// Outputs the gravity drop in meters and returns false if the distance is not reached within maxFrames.
        /// </summary>
        public static bool TrySimulateDropAtDistance(ProjectileBallisticData data, Vector3 muzzleForward, float targetDistanceMeters, int maxFrames, out float dropMeters)
        {
            dropMeters = 0f;

            // A non-positive distance counts as reached at the muzzle, with zero drop.
            if (targetDistanceMeters <= 0f)
            {
                return true;
            }

            // Distance is measured along the shot's horizontal heading. When the horizontal part
            // is shorter than 0.01 (squared length 0.0001), the shot counts as vertical and
            // straight-line distance from the muzzle is used instead.
            Vector3 flatForward = Vector3.ProjectOnPlane(muzzleForward, Vector3.up);
            bool useDownrange = flatForward.sqrMagnitude > 0.0001f;
            // Rise of the bore line per metre downrange (0 when straight up).
            float boreSlope = 0f;
            if (useDownrange)
            {
                // Example: a forward of (0, 0.1, 0.995) has a horizontal length of 0.995, giving
                // about 0.1 m of rise per metre downrange.
                boreSlope = muzzleForward.y / flatForward.magnitude;
                flatForward.Normalize();
            }

            // Positions are relative to the muzzle at the origin; the length of muzzleForward
            // scales the launch speed, so it is expected to be unit length.
            Vector3 velocity = muzzleForward * data.MuzzleVelocity;
            Vector3 position = Vector3.zero;
            // Each iteration is one fixed physics step, so the longest simulated flight is
            // maxFrames times Time.fixedDeltaTime.
            float stepTime = Time.fixedDeltaTime;

            for (int i = 0; i < maxFrames; i++)
            {
                velocity += Vector3.down * (data.Gravity * stepTime * data.GravityMultiplier);
                velocity = ApplyDrag(velocity, data.Density, data.Mass, data.Dimensions, stepTime);
                position += velocity * (stepTime * data.VelocityMultiplier);

                float travelled = useDownrange ? Vector3.Dot(position, flatForward) : position.magnitude;
                // The first step past the target reports its drop, so the measured point can
                // overshoot the exact distance by up to one step of travel.
                if (travelled >= targetDistanceMeters)
                {
                    // Drop is positive when the projectile is below the bore line.
                    dropMeters = travelled * boreSlope - position.y;
                    return true;
                }
            }

            // When the target is never reached, the drop at the last simulated position is still
            // reported alongside the false result.
            dropMeters = Vector3.Dot(position, flatForward) * boreSlope - position.y;
            return false;
        }

        /// <summary>
        /// Converts drop over a distance into an angle; for example, 0.5 m at 100 m gives
        /// atan2(0.5, 100) ≈ 0.29°. A non-positive distance yields 0.
        /// </summary>
        public static float DropToElevationAngleDegrees(float dropMeters, float distanceMeters)
        {
            if (distanceMeters <= 0f)
            {
                return 0f;
            }

            return Mathf.Atan2(dropMeters, distanceMeters) * Mathf.Rad2Deg;
        }
    }
}
