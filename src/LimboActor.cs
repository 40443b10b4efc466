/*
 * Runs a timed chain of strikes against one enemy, with all decisions made on the server and the
 * state copied to clients through a networked object. Build registers the networked prefab once,
 * and Spawn then picks a victim and spawns an instance on the server. On the server, FixedUpdate
 * measures age from startTime, follows or replaces the victim, fires six strikes and then a final
 * one, and destroys the object. Whenever a dirty bit is set, OnSerialize and OnDeserialize copy
 * the same seven fields in the same order. Start attaches LimboLook on every side, and ServerSwap
 * publishes a swap anchor together with a counter.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// Server-owned LIMBO strike resolver.
    ///
    /// A plain networked GameObject: clients get the owner, target, last known point, start time,
    /// strike number and swap anchor. The server finds the target, applies damage and throws the target.
    /// </summary>
    public sealed class LimboActor : NetworkBehaviour
    {
        /// <summary>
        /// Hit adds lines only while the list holds fewer than 100 entries. Swap, retarget and
        /// no-target lines are added without that check.
        /// </summary>
        public readonly List<string> Log = new List<string>();

        public static GameObject Prefab;
        public static int Casts;                     //server only
        public static LimboActor Last;               //both sides: most recent resolver seen

        /// <summary>
        /// Seconds after startTime at which each regular strike fires, indexed by done. FinalAt
        /// follows the last of them, and Life is the hard end of the object.
        /// </summary>
        public static float[] StrikeAt = { 0.55f, 1.05f, 1.5f, 1.95f, 2.4f, 2.85f };
        public static float FinalAt = 3.45f;
        public static float Life = 4.3f;
        public static float StrikeCoef = 2.2f;
        public static float FinalCoef = 5.0f;
        public static float Retarget = 30f;
        public static float Range = 70f;

        public GameObject owner;
        public GameObject target;
        public Vector3 point;                        //last known victim position
        public Vector3 swapPos;                      //where the clone will stand
        public float startTime;
        public int strikeNo;
        public int swapCount;

        /// <summary>
        /// done counts the regular strikes fired and also indexes the next StrikeAt entry. final
        /// makes the final strike fire once, and ended stops all further strikes.
        /// </summary>
        int done;
        bool final;
        bool ended;

        /// <summary>Server: publish the swap anchor where the clone will stand.</summary>
        public void ServerSwap(Vector3 oldFoot)
        {
            swapPos = oldFoot;
            swapCount++;
            // The dirty bit makes OnSerialize send every field. swapCount changes even when
            // oldFoot repeats an earlier anchor.
            SetDirtyBit(1u);
            Log.Add("LIMBO swap -> clone at " + oldFoot.ToString("F1") + " t=" + Age.ToString("0.00"));
        }

        // ---------------------------------------------------------------- spawn

        public float Age => (Run.instance ? Run.instance.fixedTime : Time.fixedTime) - startTime;

        /// <summary>
        /// Must run before Spawn, which instantiates Prefab. The temporary template is destroyed
        /// once the networked clone exists.
        /// </summary>
        public static void Build()
        {
            // Networked identity only, so OnSerialize/OnDeserialize exist and fire.
            var template = new GameObject("RMadaraLimbo");
            template.AddComponent<NetworkIdentity>();
            template.AddComponent<LimboActor>();
            Prefab = PrefabAPI.InstantiateClone(template, "RMadaraLimbo", true);
            Object.DestroyImmediate(template);
            Plugin.NetworkPrefabs.Add(Prefab);
        }

        /// <summary>Server, instant. Picks the target from the aim, falling back to the nearest
        /// enemy around the aim point and then around the caster.</summary>
        public static void Spawn(CharacterBody b, Ray aim)
        {
            // The fallbacks run in order: the aim pick, then the nearest enemy within Retarget of
            // the aim point, then the nearest within Retarget of the caster.
            CharacterBody target = WoodDragonActor.PickTarget(b, aim, out Vector3 point, out string how);
            if (!target)
            {
                target = Nearest(b, point, Retarget);
                if (target) how = "nearestToPoint";
            }
            if (!target)
            {
                target = Nearest(b, b.corePosition, Retarget);
                if (target) how = "nearestToMe";
            }
            // With no target, the object sits at the aim point and target stays null, so
            // FixedUpdate looks for one around point before FinalAt.
            GameObject go = Object.Instantiate(Prefab, target ? target.corePosition : point, Quaternion.identity);
            LimboActor actor = go.GetComponent<LimboActor>();
            actor.owner = b.gameObject;
            actor.target = target ? target.gameObject : null;
            actor.point = target ? target.corePosition : point;
            actor.startTime = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
            // The fields are set before NetworkServer.Spawn so the first serialization already
            // carries them.
            NetworkServer.Spawn(go);
            Casts++;
            Last = actor;
            Plugin.Log.LogInfo("RMADARA_LIMBO cast how=" + how + " target="
                + (target ? target.name.Replace("(Clone)", "") : "none") + " point=" + actor.point);
        }

        public static CharacterBody Nearest(CharacterBody owner, Vector3 from, float within, GameObject except = null)
        {
            CharacterBody best = null;
            // Compares squared distances, and r2 shrinks to the best so far. With within 30, r2
            // starts at 900; a body at 20 m sets it to 400, and after that only closer bodies
            // replace it. Because the test is strict, a body exactly at the limit is skipped.
            float r2 = within * within;
            foreach (CharacterBody o in CharacterBody.readOnlyInstancesList)
            {
                if (!Combat.TargetBody(o, owner)) continue;
                if (except && o.gameObject == except) continue;
                if (!o.mainHurtBox) continue;
                float d2 = (o.corePosition - from).sqrMagnitude;
                if (d2 < r2)
                {
                    r2 = d2;
                    best = o;
                }
            }
            return best;
        }

        // ---------------------------------------------------------------- look

        void Start()
        {
            // Runs on the server and on clients alike, so Last and LimboLook exist on both sides.
            Last = this;
            gameObject.AddComponent<LimboLook>().actor = this;
        }

        CharacterBody Owner => owner ? owner.GetComponent<CharacterBody>() : null;
        public CharacterBody TargetBody => target ? target.GetComponent<CharacterBody>() : null;

        // ---------------------------------------------------------------- sim

        void FixedUpdate()
        {
            // Clients only mirror the state that the server sends.
            if (!NetworkServer.active) return;
            float t = Age;
            CharacterBody owner = Owner;
            CharacterBody tb = TargetBody;
            if (tb && tb.healthComponent && tb.healthComponent.alive)
            {
                //the chain follows the living target
                point = tb.corePosition;
            }
            else if (!ended && owner && t < FinalAt)
            {
                // Reached only when the current target is dead or gone. It picks another valid
                // body within Retarget of the last known point, excluding the old target.
                CharacterBody second = Nearest(owner, point, Retarget, target);
                if (second)
                {
                    target = second.gameObject;
                    point = second.corePosition;
                    SetDirtyBit(1u);
                    Log.Add("LIMBO retarget -> " + second.name.Replace("(Clone)", "") + " t=" + t.ToString("0.00"));
                }
                else if (tb == null || !tb.healthComponent || !tb.healthComponent.alive)
                {
                    // With no replacement, the dead target is cleared so the end-of-chain check
                    // below can fire.
                    if (target)
                    {
                        target = null;
                        SetDirtyBit(1u);
                    }
                }
            }
            // At most one regular strike fires per tick. At t=1.1 with done=1, StrikeAt[1]=1.05
            // has passed, so strike 2 fires and done becomes 2.
            if (owner && !ended && done < StrikeAt.Length && t >= StrikeAt[done])
            {
                done++;
                strikeNo = done;
                SetDirtyBit(1u);
                Hit(owner, StrikeCoef, 0.7f, false);
            }
            if (owner && !ended && !final && t >= FinalAt)
            {
                final = true;
                // strikeNo 7 marks the final strike for clients, one past the six regular strikes.
                strikeNo = 7;
                SetDirtyBit(1u);
                Hit(owner, FinalCoef, 1.0f, true);
            }
            // Stops the chain only after at least one strike has fired and before the final
            // strike.
            if (!ended && !target && t > StrikeAt[0] && t < FinalAt && done > 0)
            {
                //no target left: stop the chain instead of hitting air
                ended = true;
                Log.Add("LIMBO no targets left t=" + t.ToString("0.00"));
            }
            // Once ended, the object lingers 0.6 s past the next unfired strike time. For example,
            // with done=3 that is StrikeAt[3]=1.95 plus 0.6, so it is destroyed at 2.55.
            if (t >= Life || (ended && t >= StrikeAt[Mathf.Min(done, StrikeAt.Length - 1)] + 0.6f))
            {
                NetworkServer.Destroy(gameObject);
            }
        }

        void Hit(CharacterBody ob, float coef, float proc, bool fin)
        {
            CharacterBody tb = TargetBody;
            // Does nothing unless the current target is alive and has a main hurtbox.
            if (!tb || !tb.healthComponent || !tb.healthComponent.alive || !tb.mainHurtBox) return;
            // Heavy bodies, and bodies with neither a motor nor a rigidbody, get no force, pain or
            // stun.
            bool heavy = Combat.IsHeavy(tb) || (!tb.characterMotor && !tb.rigidbody);
            Vector3 away = Aim.Flat(tb.corePosition - (ob ? ob.corePosition : point));
            // The final strike launches the victim up and away with at least 1500 force, or mass
            // times 25 if that is larger; mass 100 gives 2500. A regular strike pushes the victim
            // along the flat away direction with mass times 6.
            Vector3 kick = heavy ? Vector3.zero
                : fin ? ((away * 0.5f + Vector3.up).normalized * Mathf.Max(1500f, Combat.Mass(tb) * 25f))
                : away * Combat.Mass(tb) * 6f;
            // The label is set before Deal so that this call is tagged with it.
            Combat.Source = fin ? "LimboFinal" : "LimboStrike";
            bool ok = Combat.Deal(ob, tb.mainHurtBox, tb.corePosition, coef, proc, ob.RollCrit(), kick,
                DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
            // Pain and stun are applied only when Deal reports success.
            if (ok && !heavy)
            {
                SetStateOnHurt sh = tb.GetComponent<SetStateOnHurt>();
                if (sh && sh.canBeHitStunned) sh.SetPain();
                if (fin && sh && sh.canBeStunned) sh.SetStun(0.8f);
            }
            string line = "LIMBO " + (fin ? "final" : "strike" + strikeNo) + " victim=" + tb.name.Replace("(Clone)", "")
                + " team=" + (tb.teamComponent ? tb.teamComponent.teamIndex.ToString() : "?")
                + " heavy=" + heavy + " ok=" + ok + " t=" + Age.ToString("0.00");
            if (Log.Count < 100) Log.Add(line);
            Combat.Trace?.Invoke(line);
        }

        // ---------------------------------------------------------------- net

        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            // The write order must match OnDeserialize exactly. Returning true on every call sends
            // the full state each time, and the initial flag does not change the payload.
            w.Write(owner);
            w.Write(target);
            w.Write(point);
            w.Write(startTime);
            w.Write(strikeNo);
            w.Write(swapPos);
            w.Write(swapCount);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            // Reads the fields in the same order as OnSerialize writes them.
            owner = r.ReadGameObject();
            target = r.ReadGameObject();
            point = r.ReadVector3();
            startTime = r.ReadSingle();
            strikeNo = r.ReadInt32();
            swapPos = r.ReadVector3();
            swapCount = r.ReadInt32();
        }
    }
}
