// Stand-in for the game's entity states and state machine: lifecycle, interrupts, main movement/jump/skill input, death and stun.
using System;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        public EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject go, string customName)
        {
            if (!go) return null;
            foreach (var m in go.GetComponents<EntityStateMachine>()) if (m.customName == customName) return m;
            return null;
        }

        void Start()
        {
            if (state != null) return;
            var s = nextState ?? EntityStateCatalog.InstantiateState(initialStateType) ?? EntityStateCatalog.InstantiateState(mainStateType) ?? new EntityStates.Idle();
            SetState(s);
        }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            newState.outer = this;
            var old = state;
            if (nextState == null) nextState = newState;
            old?.OnExit();
            state = newState;
            if (nextState == newState) nextState = null;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newNextState) { if (newNextState != null) { newNextState.outer = this; nextState = newNextState; } }
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType) ?? new EntityStates.Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var s = nextState ?? state;
            return s == null || s.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        void FixedUpdate()
        {
            if (state == null) Start();
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() { state?.Update(); }

        void OnDestroy() { state?.OnExit(); state = null; }
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Frozen, Death }

    public struct SerializableEntityStateType
    {
        [SerializeField] string _typeName;
        static readonly System.Collections.Generic.Dictionary<string, Type> resolved = new System.Collections.Generic.Dictionary<string, Type>();
        public SerializableEntityStateType(Type stateType) { _typeName = null; this.stateType = stateType; }
        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(_typeName)) return null;
                if (!resolved.TryGetValue(_typeName, out var t)) resolved[_typeName] = t = Type.GetType(_typeName);
                return t;
            }
            set
            {
                _typeName = value != null && typeof(EntityState).IsAssignableFrom(value) ? value.AssemblyQualifiedName : null;
                if (_typeName != null) resolved[_typeName] = value;
            }
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age, fixedAge;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        public bool isAuthority => outer && Util.HasEffectiveAuthority(outer.gameObject);
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
    }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        /// <summary>
        /// Only attack speed is read from the body here; the game's BaseState also copies damage,
        /// crit and move speed into fields of its own.
        /// </summary>
        protected float attackSpeedStat = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (b) { attackSpeedStat = b.attackSpeed; }
        }

        public Ray GetAimRay()
        {
            var ib = inputBank;
            if (ib) return ib.GetAimRay();
            return transform ? new Ray(transform.position, transform.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            var b = characterBody;
            if (b) b.SetAimTimer(duration);
            var d = characterDirection; var ib = inputBank;
            if (!d || !ib) return;
            var f = ib.aimDirection; f.y = 0f;
            if (f.sqrMagnitude < 1e-6f) return;
            if (snap) d.forward = f;
            d.moveVector = f;
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
    }

    public class GenericCharacterMain : BaseState
    {
        protected bool jumpInputReceived;
        protected Vector3 moveVector, aimDirection;

        // Runs on the authority each fixed step: read input, move, jump, then the skills.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        protected virtual void GatherInputs()
        {
            var ib = inputBank;
            if (!ib) return;
            moveVector = ib.moveVector;
            aimDirection = ib.aimDirection;
            jumpInputReceived |= ib.jump.justPressed;
        }

        protected virtual void HandleMovements()
        {
            var m = characterMotor;
            if (m) m.moveDirection = moveVector;
            var d = characterDirection; var b = characterBody;
            if (d) d.moveVector = b && b.aimTimer > 0f ? new Vector3(aimDirection.x, 0f, aimDirection.z) : moveVector;
            ProcessJump();
            jumpInputReceived = false;
        }

        public virtual void ProcessJump()
        {
            var m = characterMotor; var b = characterBody;
            if (!jumpInputReceived || !m || !b || m.jumpCount >= b.maxJumpCount) return;
            var v = m.velocity;
            v.y = b.jumpPower;
            if (!m.isGrounded)
            {
                var flat = new Vector3(moveVector.x, 0f, moveVector.z) * b.moveSpeed;
                v.x = flat.x; v.z = flat.z;
            }
            m.velocity = v;
            m.isGrounded = false;
            m.jumpCount++;
        }

        protected virtual void PerformInputs()
        {
            var sl = skillLocator; var ib = inputBank;
            if (!sl || !ib) return;
            Handle(sl.primary, ib.skill1); Handle(sl.secondary, ib.skill2);
            Handle(sl.utility, ib.skill3); Handle(sl.special, ib.skill4);
            // The direct call into ExtraSkillSlots.ExtraInputs is the stub's own; the game's main
            // state contains no such call.
            ExtraSkillSlots.ExtraInputs.Perform(this);
        }

        // Runs a slot while its button is held; a slot that needs a key press only fires on a fresh press.
        public static void Handle(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (!slot || !button.down || (slot.mustKeyPress && !button.justPressed)) return;
            slot.ExecuteIfReady();
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        bool destroyed;
        public virtual bool shouldAutoDestroy => true;

        public override void OnEnter()
        {
            base.OnEnter();
            var m = characterMotor;
            if (m) m.moveDirection = Vector3.zero;
            var ml = modelLocator;
            if (ml && ml.modelTransform)
            {
                var g = ml.modelTransform.GetComponent<HurtBoxGroup>();
                if (g) foreach (var h in g.hurtBoxes) if (h && h.collider) h.collider.enabled = false;
            }
            PlayDeathAnimation();
        }

        /// <summary>
        /// Empty in this stub; the game's base death state plays a death animation on the
        /// character's model.
        /// </summary>
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!destroyed && (NetworkServer.active || !NetworkClient.active) && fixedAge >= 2f && shouldAutoDestroy)
            {
                destroyed = true;
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class StunState : BaseState
    {
        public float stunDuration = 1f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var m = characterMotor;
            if (m) m.moveDirection = Vector3.zero;
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}

namespace EntityStates.Mage
{
    public class MageCharacterMain : GenericCharacterMain { }
}
