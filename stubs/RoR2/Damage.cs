// Stand-in for the game's damage, effects, bullets, projectiles and camera shake: real hits through HealthComponent.TakeDamage.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, BypassArmor = 2, Stun1s = 32, BypassBlock = 64, FallDamage = 1024
    }
    [Flags] public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags] public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }
    public enum DamageColorIndex : byte { Default }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source) { damageType = type; damageTypeExtended = extended; damageSource = source; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageType operator &(DamageTypeCombo a, DamageType b) => a.damageType & b;
        public override string ToString() => damageType + (damageSource != DamageSource.NoneSpecified ? "|" + damageSource : "");
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        Collider _c;
        public new Collider collider => _c ? _c : (_c = GetComponent<Collider>());
        public TeamIndex teamIndex
        {
            get { var b = healthComponent ? healthComponent.body : null; return b && b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None; }
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }

    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public GameObject rootObject;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public enum EffectIndex { Invalid = -1 }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public static class EffectCatalog
    {
        static EffectDef[] defs = new EffectDef[0];
        internal static void Set(List<EffectDef> l) { defs = l.ToArray(); for (int i = 0; i < defs.Length; i++) defs[i].index = (EffectIndex)i; }
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            for (int i = 0; i < defs.Length; i++) if (defs[i].prefab == prefab) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale, parentToReferencedTransform, positionAtReferencedTransform;
        void Start()
        {
            if (effectData == null) return;
            if (applyScale) transform.localScale = Vector3.one * effectData.scale;
            if (effectData.rootObject)
            {
                if (positionAtReferencedTransform) transform.position = effectData.rootObject.transform.position;
                if (parentToReferencedTransform) transform.SetParent(effectData.rootObject.transform, true);
            }
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    public static class EffectManager
    {
        /// <summary>
        /// The transmit flag is ignored in this stub and the effect is only spawned locally. The
        /// game also sends the effect to clients and can reuse pooled instances.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            bool was = effectPrefab.activeSelf;
            if (was) effectPrefab.SetActive(false);
            var go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            if (was) effectPrefab.SetActive(true);
            go.name = effectPrefab.name + "(Clone)";
            var ec = go.GetComponent<EffectComponent>();
            if (ec) ec.effectData = effectData.Clone();
            go.SetActive(true);
        }
    }

    public struct Wave
    {
        public float amplitude, frequency;
        public float Evaluate(float t) => amplitude * Mathf.Sin(2f * Mathf.PI * frequency * t);
    }

    public class ShakeEmitter : MonoBehaviour
    {
        static readonly List<ShakeEmitter> live = new List<ShakeEmitter>();
        public Wave wave;
        public float duration, radius;
        public bool scaleShakeRadiusWithLocalScale;
        float age;
        Vector3 axis;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            s.wave = wave; s.duration = duration; s.radius = radius; s.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            return s;
        }

        public static Vector3 ComputeTotalShakeAtPoint(Vector3 position)
        {
            var sum = Vector3.zero;
            foreach (var s in live)
            {
                if (!s) continue;
                float r = s.radius * (s.scaleShakeRadiusWithLocalScale ? s.transform.lossyScale.x : 1f);
                float d = Vector3.Distance(position, s.transform.position);
                if (r <= 0f || d >= r) continue;
                float fade = s.duration > 0f ? 1f - s.age / s.duration : 0f;
                sum += s.axis * s.wave.Evaluate(s.age) * (1f - d / r) * Mathf.Max(0f, fade);
            }
            return sum;
        }

        void Awake() { axis = UnityEngine.Random.onUnitSphere; live.Add(this); }
        void OnDestroy() { live.Remove(this); }
        void Update() { age += Time.deltaTime; if (age >= duration) Destroy(gameObject); }
    }

    public class BulletAttack
    {
        public struct BulletHit
        {
            public Vector3 direction, point, surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }

        public GameObject owner, weapon, hitEffectPrefab;
        public Vector3 origin, aimVector = Vector3.forward;
        public float maxDistance = 200f, damage, procCoefficient = 1f, force;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public int hitMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask, stopperMask = LayerIndex.world.mask;

        /// <summary>
        /// This stub casts a single ray along the aim vector. It has no spread, bullet count,
        /// radius or falloff, all of which the game's BulletAttack supports. Hits are handled
        /// nearest first until one lands on a collider in stopperMask.
        /// </summary>
        public void Fire()
        {
            var dir = aimVector.normalized;
            var hits = Physics.RaycastAll(origin, dir, maxDistance, hitMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                if (!h.collider) continue;
                var hb = h.collider.GetComponent<HurtBox>();
                if (hb && hb.healthComponent && owner && hb.healthComponent.gameObject == owner) continue;
                var bh = new BulletHit
                {
                    direction = dir, point = h.point, surfaceNormal = h.normal, distance = h.distance, collider = h.collider,
                    hitHurtBox = hb, entityObject = hb && hb.healthComponent ? hb.healthComponent.gameObject : h.collider.gameObject
                };
                if (DefaultHitCallbackImplementation(this, ref bh)) break;
            }
        }

        public static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
            => global::On.RoR2.BulletAttack.RunDefaultHitCallbackImplementation(bulletAttack, ref hitInfo, Hit);

        static bool Hit(BulletAttack ba, ref BulletHit hit)
        {
            if (ba.hitEffectPrefab)
                EffectManager.SpawnEffect(ba.hitEffectPrefab, new EffectData { origin = hit.point, rotation = Util.QuaternionSafeLookRotation(hit.surfaceNormal) }, true);
            var hc = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (hc && NetworkServer.active)
            {
                var ob = ba.owner ? ba.owner.GetComponent<CharacterBody>() : null;
                var team = ob && ob.teamComponent ? ob.teamComponent.teamIndex : TeamIndex.None;
                if (FriendlyFireManager.ShouldDirectHitProceed(hc, team))
                {
                    var info = new DamageInfo
                    {
                        attacker = ba.owner, inflictor = ba.weapon ? ba.weapon : ba.owner, damage = ba.damage, crit = ba.isCrit,
                        position = hit.point, force = hit.direction * ba.force, procCoefficient = ba.procCoefficient,
                        damageType = ba.damageType, damageColorIndex = ba.damageColorIndex
                    };
                    hc.TakeDamage(info);
                    if (!info.rejected) GlobalEventManager.instance?.OnHitEnemy(info, hc.gameObject);
                }
            }
            return hit.collider && ((1 << hit.collider.gameObject.layer) & ba.stopperMask) != 0;
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public TeamIndex teamIndex => owner && owner.GetComponent<TeamComponent>() ? owner.GetComponent<TeamComponent>().teamIndex : TeamIndex.None;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f, lifetime = 5f;
        float age;
        /// <summary>
        /// The transform is moved directly here, while the game sets the projectile's Rigidbody
        /// velocity.
        /// </summary>
        void FixedUpdate()
        {
            transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            age += Time.fixedDeltaTime;
            if (age >= lifetime) Destroy(gameObject);
        }
    }

    public class ProjectileSingleTargetImpact : MonoBehaviour
    {
        public GameObject impactEffect;
        public float radius = 0.5f;
        public bool destroyOnWorld = true;
        bool done;

        /// <summary>
        /// This stub polls an overlap sphere every physics step instead of reacting to collisions.
        /// It stops after the first world collider or valid target it finds in the returned order,
        /// which may not be the nearest.
        /// </summary>
        void FixedUpdate()
        {
            if (done) return;
            var pc = GetComponent<ProjectileController>();
            foreach (var c in Physics.OverlapSphere(transform.position, radius, LayerIndex.entityPrecise.mask | LayerIndex.world.mask, QueryTriggerInteraction.Collide))
            {
                var hb = c.GetComponent<HurtBox>();
                if (!hb)
                {
                    if (destroyOnWorld && c.gameObject.layer == LayerIndex.world.intVal) { Impact(null); return; }
                    continue;
                }
                var hc = hb.healthComponent;
                if (!hc || !hc.alive || (pc && hc.gameObject == pc.owner)) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(hc, pc ? pc.teamIndex : TeamIndex.None)) continue;
                Impact(hb);
                return;
            }
        }

        void Impact(HurtBox hb)
        {
            done = true;
            if (hb && NetworkServer.active)
            {
                var pc = GetComponent<ProjectileController>();
                var pd = GetComponent<ProjectileDamage>();
                var info = new DamageInfo
                {
                    attacker = pc ? pc.owner : null, inflictor = gameObject, position = transform.position,
                    damage = pd ? pd.damage : 0f, crit = pd && pd.crit, force = transform.forward * (pd ? pd.force : 0f),
                    damageType = pd ? pd.damageType : DamageType.Generic, damageColorIndex = pd ? pd.damageColorIndex : DamageColorIndex.Default
                };
                hb.healthComponent.TakeDamage(info);
                if (!info.rejected) GlobalEventManager.instance?.OnHitEnemy(info, hb.healthComponent.gameObject);
            }
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position }, true);
            Destroy(gameObject);
        }
    }

    public class ProjectileExplosion : MonoBehaviour { public GameObject explosionEffect; }
    public class ProjectileImpactExplosion : ProjectileExplosion { public GameObject impactEffect; }
}
