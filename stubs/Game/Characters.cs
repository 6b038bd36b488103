// Stand-in for the game's characters (RoR2, EntityStates): masters spawn bodies that stand on
// their capsules; health, input banks and the body's main state are kept. Movement, AI, skills,
// items and projectiles are not rebuilt: plain members.
using System;
using System.Collections.Generic;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }
    public enum DamageType { Generic = 0 }
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }
    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }
    public enum BodyHandlingPresetIndex { NoBodyPreset }

    public struct BodyHandlingConfig
    {
        public BodyIndex bodyIndex;
        public BodyHandlingConfig(BodyIndex bodyIndex, BodyHandlingPresetIndex preset) { this.bodyIndex = bodyIndex; }
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public event Action<GenericSkill> onSkillActivatedServer;
        public bool isChampion;
        public HullClassification hullClassification;
        public BodyIndex bodyIndex = BodyIndex.None;
        public Transform aimOriginTransform;
        public float baseMoveSpeed;
        internal CharacterMaster owner;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        public CharacterMaster master => owner;
        public bool isPlayerControlled => owner && owner.playerCharacterMasterController;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public Inventory inventory => owner ? owner.GetComponent<Inventory>() : null;
        /// <summary>
        /// No vehicle or main hurt box exists in this stub: both are always null, unlike the game,
        /// where they follow the seat the body rides and the body's hurt boxes.
        /// </summary>
        public VehicleSeat currentVehicle => null;
        public HurtBox mainHurtBox => null;
        /// <summary>
        /// Speed is the bare base value here and jump power is fixed at 15, while the game derives
        /// both in RecalculateStats from the body's base stats, items and buffs.
        /// </summary>
        public float moveSpeed => baseMoveSpeed;
        public float jumpPower => 15f;
        public float radius => GetComponent<CapsuleCollider>().radius;
        public float invCurrentScale => 1f;
        public float visionDistance => float.PositiveInfinity;

        // The body's root is its capsule's centre; its feet are the capsule's bottom.
        private CapsuleCollider Capsule => GetComponent<CapsuleCollider>();
        public Vector3 corePosition => transform.TransformPoint(Capsule.center);
        public Vector3 footPosition => transform.TransformPoint(Capsule.center + Vector3.down * (Capsule.height * .5f));

        /// <summary>
        /// Both are empty in this stub: stats are never recomputed and no buff is ever applied,
        /// unlike the game's body.
        /// </summary>
        public void RecalculateStats() { }
        public void AddTimedBuff(BuffDef buff, float duration) { }
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public struct SpawnBodyArgs
        {
            public Vector3 spawnPointPosition;
            public Quaternion spawnPointRotation;
            public bool spawnPointIsFootPos;
        }

        public struct RespawnArgs
        {
            public SpawnBodyArgs spawnBodyArgs;
            public bool wasRevivedMidStage, ignoreMetamorphosis;
        }

        private static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public static IReadOnlyList<CharacterMaster> readOnlyInstancesList => instances;
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public MasterCatalog.MasterIndex masterIndex;
        private CharacterBody body;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        public CharacterBody GetBody() => body;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public bool hasBodyHandlingConfig => false;
        public BodyHandlingConfig currentBodyHandlingConfig => default;
        public bool PreventRespawnUntilNextStageServer => false;
        public void SetBaseBodyHandlingConfig(BodyHandlingConfig config, GameObject prefab, bool apply) { }
        public void PushBodyHandlingConfig(BodyHandlingConfig config, GameObject prefab, bool apply) { }
        /// <summary>
        /// Always null in this stub, where the game spawns a new body for the master.
        /// </summary>
        public CharacterBody Respawn(in RespawnArgs args) => null;

        // The new body's feet land on the given point, and the body joins the master's team.
        internal CharacterBody SpawnBody(Vector3 footPosition, Quaternion rotation)
        {
            var placement = new BodyPlacementHelper
            {
                body = bodyPrefab.GetComponent<CharacterBody>(), spawnPointPosition = footPosition, spawnPointRotation = rotation
            };
            var result = new BodyPlacementHelper.Result();
            placement.GetSpawnTransformation(ref result);
            body = Instantiate(bodyPrefab, result.bodyPosition, result.bodyRotation).GetComponent<CharacterBody>();
            body.owner = this;
            body.teamComponent.teamIndex = teamIndex;
            return body;
        }
    }

    public sealed class PlayerCharacterMasterController : MonoBehaviour
    {
        public static List<PlayerCharacterMasterController> instances { get; } = new List<PlayerCharacterMasterController>();
        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
    }

    public sealed class DamageInfo
    {
        public GameObject attacker;
        public float damage, procCoefficient;
        public DamageType damageType;
        public Vector3 position;
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public bool alive => health > 0f;
        public float combinedHealth => health;

        /// <summary>
        /// Health loses the raw damage only, with no armor, shield, barrier or death handling as in
        /// the game's TakeDamage.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo) =>
            On.RoR2.HealthComponent.Run(this, damageInfo, (self, info) => self.health -= info.damage);

        public void Suicide(GameObject killerOverride, GameObject inflictorOverride, DamageType damageType) => health = 0f;
    }

    public sealed class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }

    public sealed class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        /// <summary>
        /// Always true in this stub, whatever the motor does, while the game reports the motor's
        /// actual ground state.
        /// </summary>
        public bool isGrounded => true;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public void LateUpdate() { }
    }

    public sealed class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo { public Renderer renderer; }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public VisibilityLevel visibility;
    }

    public sealed class HurtBox : MonoBehaviour { }
    public sealed class VehicleSeat : MonoBehaviour { public void EjectPassenger() { } }
    public sealed class GenericSkill : MonoBehaviour { public SkillDef skillDef; }
    public sealed class SkillLocator : MonoBehaviour { public GenericSkill primary, secondary; }

    public sealed class Inventory : MonoBehaviour
    {
        /// <summary>
        /// Item counts never change in this stub, unlike the game's inventory.
        /// </summary>
        public void GiveItem(ItemDef itemDef, int count) { }
        public void RemoveItem(ItemIndex itemIndex, int count) { }
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint;
        public Vector3 aimOrigin => transform.position;
    }

    /// <summary>Runs the body's main state, which gathers the body's inputs every fixed step.</summary>
    public sealed class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state { get; private set; }
        /// <summary>
        /// The main state is always GenericCharacterMain and is never replaced, whereas the game
        /// builds the machine's configured initial and main states.
        /// </summary>
        private void Awake() => state = new EntityStates.GenericCharacterMain { outer = this };
        private void FixedUpdate() => state.FixedUpdate();
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) =>
            body.transform.position += targetFootPosition - body.footPosition;
    }
}

namespace RoR2.Skills
{
    public sealed class SkillDef : ScriptableObject { public string skillName; }
}

namespace RoR2.CharacterAI
{
    public sealed class AISkillDriver : MonoBehaviour
    {
        public SkillSlot skillSlot;
        public string customName;
    }

    public sealed class BaseAI : MonoBehaviour
    {
        public sealed class Target
        {
            public CharacterBody characterBody;
            public bool hasLoS;
        }

        public struct SkillDriverEvaluation { public AISkillDriver dominantSkillDriver; }
        public Target currentEnemy;
        public SkillDriverEvaluation skillDriverEvaluation;
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject owner, projectilePrefab;
        public float damage;
    }

    public sealed class ProjectileManager : MonoBehaviour { }
}

namespace KinematicCharacterController
{
    public sealed class KinematicCharacterMotor : MonoBehaviour { }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public virtual void FixedUpdate() { }
    }

    public class BaseState : EntityState { }
    public class BaseCharacterMain : BaseState { }

    public class GenericCharacterMain : BaseCharacterMain
    {
        protected Vector3 moveVector;
        protected bool jumpInputReceived;

        public override void FixedUpdate() => On.EntityStates.GenericCharacterMain.Run(this, self => self.GatherInputs());

        // Reads the body's input bank, as the body's movement would use it.
        protected virtual void GatherInputs()
        {
            RoR2.InputBankTest bank = outer.GetComponent<RoR2.InputBankTest>();
            if (!bank) return;
            moveVector = bank.moveVector;
            jumpInputReceived = bank.jump.down;
        }
    }
}
