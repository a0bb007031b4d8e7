using FistVR;

namespace MelteRen
{
    /// <summary>
    /// The mod's hand crank: a running drill pressed against it (see HandCrankDrillHitDetector)
    /// turns the gun's crank.
    /// </summary>
    public class HandCrankFrankOverhaul : HandCrankFrankCrank
    {
        /// <summary>Crank degrees per unit of drill motor speed, each physics step.</summary>
        public float DegreesPerMotorSpeed = 10f;

        public void ApplyDrillHit(float motorSpeed)
        {
            CrankGun(motorSpeed * DegreesPerMotorSpeed);
        }
    }
}
