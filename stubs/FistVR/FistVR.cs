// Stand-in for the host game's classes (namespace FistVR) that the mod uses: firearms, chambers,
// rounds, magazines, the ammo and game managers, the PIP scope and its controller, sosigs,
// collectibles, the drill and the hand crank. Plain data holders with the few methods the mod
// calls; no game logic is rebuilt. Not the game itself.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType { Pistol9mm, Rifle556, Rifle762, Magnum338 }

    public enum ZeroingMode { Scope, Reticle }

    public class FVRPhysicalObject : MonoBehaviour
    {
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FVRFireArmMagazine Magazine;
        public Transform Muzzle;

        public Transform GetMuzzle() { return Muzzle; }

        public List<FVRFireArmChamber> GetChambers()
        {
            return new List<FVRFireArmChamber>(GetComponentsInChildren<FVRFireArmChamber>(true));
        }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public float ChamberVelocityMultiplier = 1f;
        private FVRFireArmRound m_round;

        public FVRFireArmRound GetRound() { return m_round; }

        /// <summary>For a host: puts a round into the chamber, or empties it with null.</summary>
        public void SetRound(FVRFireArmRound round) { m_round = round; }
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public bool IsSpent;
        public GameObject BallisticProjectilePrefab;
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public int m_numRounds;
        public FVRLoadedRound[] LoadedRounds = new FVRLoadedRound[0];
    }

    public class FVRLoadedRound
    {
        public FVRObject LR_ObjectWrapper;
    }

    public class FVRObject
    {
        public GameObject Item;

        public GameObject GetGameObject() { return Item; }
    }

    public class BallisticProjectile : MonoBehaviour
    {
        public float MuzzleVelocityBase;
        public float Mass;
        public Vector3 Dimensions;
        public float AirDragMultiplier = 1f;
        public float FlightVelocityMultiplier = 1f;
        public float GravityMultiplier = 1f;
    }

    public class FVRFireArmRoundDisplayData
    {
        public AnimationCurve BulletDropCurve;
    }

    /// <summary>The ammo manager's tables, which a scene fills.</summary>
    public static class AM
    {
        public static Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData> SRoundDisplayDataDic = new Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData>();
        /// <summary>Drag coefficient by Mach number; flat 0 (no drag) until a scene sets keys.</summary>
        public static AnimationCurve BDCC = new AnimationCurve();
        /// <summary>Layers a laser hits.</summary>
        public static LayerMask PLM = ~0;
        /// <summary>Per round type: chamber velocity multiplier by barrel length in metres.</summary>
        public static Dictionary<FireArmRoundType, AnimationCurve> ChamberVelMultCurves = new Dictionary<FireArmRoundType, AnimationCurve>();

        public static float GetChamberVelMult(FireArmRoundType type, float barrelLength)
        {
            AnimationCurve curve;
            return ChamberVelMultCurves.TryGetValue(type, out curve) ? curve.Evaluate(barrelLength) : 1f;
        }
    }

    public class SceneSettings
    {
        public float ScopeMaxDrawRange;
    }

    public class SimulationOptions
    {
        public enum GravityMode { Realistic, Playful, OnTheMoon, None }

        public GravityMode BallisticGravityMode = GravityMode.Realistic;
    }

    public class GameOptions
    {
        public SimulationOptions SimulationOptions = new SimulationOptions();
    }

    /// <summary>The game manager: scene settings (null until a scene sets them) and options.</summary>
    public static class GM
    {
        public static SceneSettings CurrentSceneSettings;
        public static GameOptions Options = new GameOptions();
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
        public FVRPhysicalObject Parent;
    }

    public class PIPScope : MonoBehaviour
    {
        public class Reticle
        {
        }

        public static float renderDistance = 10000f;

        public Transform scopeCamTransform;
        public Color reticleIllumination = Color.white;
        public float zeroRotation;
        public Vector2 scopeAdjustmentDegrees;
        public float cameraOffsetRearLens;
        public float cameraOffsetFrontLens;
        public float frontLensOffset;
    }

    public class PIPScopeController : MonoBehaviour
    {
        public PIPScope PScope;
        public List<float> ZeroDistanceValues = new List<float>();
        public int ZeroDistanceIndex;
        public float FixedBaseZero;
        public List<PIPScope.Reticle> Reticles = new List<PIPScope.Reticle>();
        public int ReticleIndex;
        public FVRFireArm OverrideFireArm;
        public Transform OverrideMuzzle;
        public FVRFireArmAttachment Attachment;
        public ZeroingMode ZeroingMode;

        public void OpenUI()
        {
            Debug.Log("[PIPScopeController] " + name + ": zeroing UI opened");
        }
    }

    public class Sosig : MonoBehaviour
    {
        public Renderer[] Renderers;
    }

    public class TNH_Token : MonoBehaviour
    {
    }

    public class HealthPickUp : MonoBehaviour
    {
    }

    public class wwHorseShoeGamePickup : MonoBehaviour
    {
    }

    public class Drill : FVRPhysicalObject
    {
        public Collider DrillBit;
        public Transform SpinnyBit;
        private float m_motorSpeed;

        /// <summary>For a scene: runs the motor at this speed (0 stops it).</summary>
        public void RunMotor(float speed) { m_motorSpeed = speed; }
    }

    public class HandCrankFrankCrank : MonoBehaviour
    {
        public Transform GunBarrels;

        /// <summary>Turns GunBarrels about its local Z by the given degrees.</summary>
        public void CrankGun(float degrees)
        {
            if (GunBarrels != null) GunBarrels.localRotation = GunBarrels.localRotation * Quaternion.AngleAxis(degrees, Vector3.forward);
        }
    }
}
