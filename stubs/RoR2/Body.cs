// Stand-in for the game's character body parts: stats, health and damage, team, motor, direction, input, death, stun, master.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace RoR2
{
    /// <summary>
    /// Only four teams exist here; the game's enum has more, such as Lunar and Void.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }

    public class TeamComponent : MonoBehaviour
    {
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    public static class FriendlyFireManager
    {
        /// <summary>
        /// No friendly-fire mode is read in this stub, so a hit between two bodies of the same team
        /// never proceeds, whereas the game lets it through when friendly fire is on.
        /// </summary>
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (!victim) return false;
            var b = victim.body;
            var t = b && b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None;
            return attackerTeamIndex == TeamIndex.None || t == TeamIndex.None || t != attackerTeamIndex;
        }
    }

    public class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public BodyIndex bodyIndex = BodyIndex.None;
        public HullClassification hullClassification;
        public bool isChampion;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f, baseMoveSpeed = 7f, baseAcceleration = 80f,
            baseJumpPower = 15f, baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor, sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;
        public float level = 1f;
        public CharacterMaster master;

        public float maxHealth { get; internal set; }
        public float maxShield { get; internal set; }
        public float regen { get; internal set; }
        public float moveSpeed { get; internal set; }
        public float acceleration { get; internal set; }
        public float jumpPower { get; internal set; }
        public int maxJumpCount { get; internal set; }
        public float damage { get; internal set; }
        public float attackSpeed { get; internal set; }
        public float crit { get; internal set; }
        public float armor { get; internal set; }
        internal float aimTimer;
        bool statsDirty = true, sprinting;
        readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        readonly List<(BuffDef buff, float until)> timedBuffs = new List<(BuffDef, float)>();

        T Get<T>(ref T cache) where T : Component { if (!cache) cache = GetComponent<T>(); return cache; }
        HealthComponent _hc; TeamComponent _tc; CharacterMotor _cm; CharacterDirection _cd; InputBankTest _ib; SkillLocator _sl; ModelLocator _ml; Rigidbody _rb; CapsuleCollider _cap;
        public HealthComponent healthComponent => Get(ref _hc);
        public TeamComponent teamComponent => Get(ref _tc);
        public CharacterMotor characterMotor => Get(ref _cm);
        public CharacterDirection characterDirection => Get(ref _cd);
        public InputBankTest inputBank => Get(ref _ib);
        public SkillLocator skillLocator => Get(ref _sl);
        public ModelLocator modelLocator => Get(ref _ml);
        public new Rigidbody rigidbody => Get(ref _rb);
        public HurtBox mainHurtBox
        {
            get { var t = modelLocator ? modelLocator.modelTransform : null; var g = t ? t.GetComponent<HurtBoxGroup>() : null; return g ? g.mainHurtBox : null; }
        }

        public bool isBoss => master && master.isBoss;
        public bool isFlying => !characterMotor;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; statsDirty = true; } } }
        public float radius { get { var c = Get(ref _cap); return c ? c.radius : 1f; } }
        public float bestFitRadius { get { var c = Get(ref _cap); return c ? Mathf.Max(c.radius, c.height * 0.5f) : 1f; } }
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition { get { var c = Get(ref _cap); return c ? transform.position + c.center - Vector3.up * (c.height * 0.5f) : transform.position; } }

        void Awake()
        {
            instances.Add(this);
            RecalculateStats();
            if (healthComponent && healthComponent.health <= 0f) healthComponent.health = maxHealth;
        }
        void OnDestroy() { instances.Remove(this); }

        void FixedUpdate()
        {
            if (aimTimer > 0f) aimTimer -= Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (Time.fixedTime >= timedBuffs[i].until) { RemoveBuff(timedBuffs[i].buff); timedBuffs.RemoveAt(i); }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() { statsDirty = true; }

        /// <summary>
        /// Only base values and level count here: no items are read, shield stays 0, attack speed,
        /// crit and armor ignore level, and Slow50 and Entangle are the only buffs applied; the
        /// game also sums the inventory and many more buffs.
        /// </summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            float lv = level - 1f, oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            maxShield = 0f;
            regen = baseRegen + levelRegen * lv;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            armor = baseArmor;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            float reduction = 1f + (HasBuff(RoR2Content.Buffs.Slow50) ? 0.5f : 0f);
            moveSpeed = baseMoveSpeed * (sprinting ? sprintingSpeedMultiplier : 1f) / reduction;
            if (HasBuff(RoR2Content.Buffs.Entangle)) { moveSpeed = 0f; jumpPower = 0f; }
            R2API.RecalculateStatsAPI.ApplyTo(this);
            var hc = healthComponent;
            if (hc && oldMax > 0f && maxHealth > oldMax && hc.alive) hc.health += maxHealth - oldMax;
            if (hc && hc.health > maxHealth) hc.health = maxHealth;
        }

        public bool RollCrit() => Util.CheckRoll(crit, master);
        public void SetAimTimer(float duration) { aimTimer = duration; }

        public bool HasBuff(BuffDef b) => b && buffs.TryGetValue(b, out int n) && n > 0;
        int GetBuffCount(BuffDef b) => b && buffs.TryGetValue(b, out int n) ? n : 0;
        void AddBuff(BuffDef b)
        {
            if (!b) return;
            int n = GetBuffCount(b);
            if (n > 0 && !b.canStack) return;
            buffs[b] = n + 1; statsDirty = true;
        }
        void RemoveBuff(BuffDef b)
        {
            int n = GetBuffCount(b);
            if (n <= 0) return;
            buffs[b] = n - 1; statsDirty = true;
        }
        public void AddTimedBuff(BuffDef b, float duration)
        {
            if (!b) return;
            float until = Time.fixedTime + duration;
            if (!b.canStack)
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buff == b) { if (until > timedBuffs[i].until) timedBuffs[i] = (b, until); return; }
            AddBuff(b);
            timedBuffs.Add((b, until));
        }
    }

    public class HealthComponent : NetworkBehaviour
    {
        public float health, shield, barrier;
        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float fullBarrier => fullCombinedHealth;
        public float combinedHealth => health + shield + barrier;

        public void TakeDamage(DamageInfo damageInfo)
            => global::On.RoR2.HealthComponent.RunTakeDamage(this, damageInfo, (self, info) => self.TakeDamageProcess(info));

        /// <summary>
        /// Far less than the game does: no block, no on-hit procs or GlobalEventManager calls, no
        /// kill credit, crit is a flat double, only Stun1s stuns and SetPain is never called for a
        /// large hit.
        /// </summary>
        void TakeDamageProcess(DamageInfo info)
        {
            if (info == null || !alive || info.rejected) return;
            float dmg = info.damage * (info.crit ? 2f : 1f);
            if ((info.damageType & DamageType.BypassArmor) == 0)
            {
                float a = body ? body.armor : 0f;
                dmg *= a >= 0f ? 100f / (100f + a) : 2f - 100f / (100f - a);
            }
            dmg = Mathf.Max(0f, dmg);
            float left = dmg;
            float fromBarrier = Mathf.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left); shield -= fromShield; left -= fromShield;
            health -= left;
            var b = body;
            if (b && info.force != Vector3.zero)
            {
                if (b.characterMotor) b.characterMotor.ApplyForce(info.force);
                else if (b.rigidbody && b.rigidbody.mass > 0f) b.rigidbody.velocity += info.force / b.rigidbody.mass;
            }
            if (health <= 0f) { health = 0f; Die(); return; }
            if ((info.damageType & DamageType.Stun1s) != 0)
            {
                var s = GetComponent<SetStateOnHurt>();
                if (s && s.canBeStunned) s.SetStun(1f);
            }
        }

        /// <summary>
        /// Only the death behaviour hears of the death here; the game also raises its global death
        /// events and hands out kill rewards.
        /// </summary>
        void Die()
        {
            var d = GetComponent<CharacterDeathBehavior>();
            if (d) d.OnDeath();
        }

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrier = Mathf.Min(barrier + value, fullBarrier);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = DamageType.Generic)
        {
            if (!alive) return;
            TakeDamage(new DamageInfo
            {
                attacker = killerOverride, inflictor = inflictorOverride, position = transform.position,
                damage = combinedHealth * 2f + 1f, damageType = damageType | DamageType.BypassArmor | DamageType.BypassBlock, procCoefficient = 0f
            });
        }

        void FixedUpdate()
        {
            if (!alive) return;
            float dt = Time.fixedDeltaTime;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * dt);
            if (body && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * dt);
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public float mass = 100f, airControl = 0.25f;
        public Vector3 velocity, moveDirection, rootMotion;
        public int jumpCount;
        public bool isGrounded { get; internal set; }
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
        const float Gravity = -30f;

        public void ApplyForce(Vector3 force)
        {
            if (mass <= 0f) return;
            velocity += force / mass;
            if (velocity.y > 0.01f) isGrounded = false;
        }

        /// <summary>
        /// A raycast mover that sets the transform directly; the game's motor moves the body
        /// through the KinematicCharacterMotor, which this code never calls.
        /// </summary>
        void FixedUpdate()
        {
            var cap = GetComponent<CapsuleCollider>();
            float half = cap ? cap.height * 0.5f : 1f, radius = cap ? cap.radius : 0.5f;
            // A copy another peer drives: its grounded flag is the one the owner relays, where it stands.
            if (!hasEffectiveAuthority)
            {
                isGrounded = Physics.Raycast(transform.position + Vector3.up * 0.05f, Vector3.down, half + 0.15f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                return;
            }
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            var want = new Vector3(moveDirection.x, 0f, moveDirection.z) * (body ? body.moveSpeed : 7f);
            float acc = (body ? body.acceleration : 80f) * (isGrounded ? 1f : airControl);
            var flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), want, acc * dt);
            velocity.x = flat.x; velocity.z = flat.z;
            if (!isGrounded || velocity.y > 0f) velocity.y += Gravity * dt;
            var delta = velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            var pos = transform.position;
            var hz = new Vector3(delta.x, 0f, delta.z);
            float hl = hz.magnitude;
            if (hl > 1e-5f && Physics.Raycast(pos, hz / hl, out RaycastHit wall, hl + radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                hz = hz / hl * Mathf.Max(0f, wall.distance - radius);
                var n = new Vector3(wall.normal.x, 0f, wall.normal.z);
                if (n.sqrMagnitude > 1e-6f) { n.Normalize(); float into = Vector3.Dot(velocity, n); if (into < 0f) velocity -= n * into; }
            }
            pos += hz;
            float down = Mathf.Max(0f, -delta.y);
            if (delta.y <= 0f && velocity.y <= 0f &&
                Physics.Raycast(pos + Vector3.up * 0.05f, Vector3.down, out RaycastHit ground, half + down + (isGrounded ? 0.3f : 0.05f) + 0.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                pos.y = ground.point.y + half;
                velocity.y = 0f;
                if (!isGrounded) jumpCount = 0;
                isGrounded = true;
            }
            else { pos.y += delta.y; isGrounded = false; }
            transform.position = pos;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        Vector3 fwd = Vector3.forward;
        public Vector3 forward
        {
            get => fwd;
            set { value.y = 0f; if (value.sqrMagnitude < 1e-6f) return; fwd = value.normalized; Apply(); }
        }
        void Apply() { var t = targetTransform ? targetTransform : transform; t.rotation = Quaternion.LookRotation(fwd); }
        void FixedUpdate()
        {
            var m = new Vector3(moveVector.x, 0f, moveVector.z);
            if (m.sqrMagnitude < 1e-4f) return;
            fwd = Vector3.RotateTowards(fwd, m.normalized, 720f * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
            Apply();
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump;
        public Vector3 moveVector;
        Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set { if (value.sqrMagnitude > 1e-8f) aim = value.normalized; } }
        /// <summary>
        /// The aim here starts at this object's own position, not at the body's aim origin point as
        /// in the game.
        /// </summary>
        public Vector3 aimOrigin => transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetNextState(EntityStateCatalog.InstantiateState(deathState) ?? new GenericCharacterDeath());
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true, canBeHitStunned;

        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine) return;
            var hc = GetComponent<HealthComponent>();
            if (hc && !hc.alive) return;
            if (targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Pain))
                foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
        }

        public void SetPain()
        {
            if (!canBeHitStunned || !targetStateMachine) return;
            var hc = GetComponent<HealthComponent>();
            if (hc && hc.alive) targetStateMachine.SetInterruptState(new StunState { stunDuration = 0.3f }, InterruptPriority.Pain);
        }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public bool isBoss;
        public float level = 1f;
        public Loadout loadout { get; } = new Loadout();
        CharacterBody body;


        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            bool was = bodyPrefab.activeSelf;
            if (was) bodyPrefab.SetActive(false);
            var go = Object.Instantiate(bodyPrefab, position, rotation);
            if (was) bodyPrefab.SetActive(true);
            go.name = bodyPrefab.name + "(Clone)";
            body = go.GetComponent<CharacterBody>();
            if (body) { body.master = this; body.level = level; }
            // the body wears the skin that this master's loadout holds for it
            var skin = go.GetComponentInChildren<ModelSkinController>(true);
            if (skin && body) skin.ApplySkin((int)loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex));
            var tc = go.GetComponent<TeamComponent>();
            if (tc) tc.teamIndex = teamIndex;
            var dir = go.GetComponent<CharacterDirection>();
            if (dir) dir.forward = rotation * Vector3.forward;
            go.SetActive(true);
            if (NetworkServer.active) NetworkServer.Spawn(go);
            return body;
        }

    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        /// <summary>
        /// Both hit callbacks do nothing in this stub; in the game they run item and on-hit
        /// effects.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }
}
