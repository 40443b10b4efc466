/*
 * Handles the character's death. RMadaraDeath calls SusanooStrike.HideAll, plays the death voice
 * and passes the visual to Ragdoll.Spawn together with the last remote-motion velocity, logging
 * any exception instead of rethrowing it. Spawn resolves every bone in its table before changing
 * anything, then detaches the visual and gives each bone a rigidbody, a capsule and, for every
 * bone except the pelvis, a joint to its listed parent. Corpses are tracked in one static queue
 * shared by all deaths.
 */
using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace ReanimatedMadaraMod
{
    /// <summary>Death state: hides the Susanoo, plays the death voice and hands the visual over to the ragdoll.</summary>
    public sealed class RMadaraDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Wrapped so a failure while hiding does not stop the voice and ragdoll that follow.
            try
            {
                SusanooStrike.HideAll(GetComponent<CharacterBody>());
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("RMADARA_DEATH " + e.Message);
            }
            Snd.Voice(characterBody, "Death", 3f, false);
            CharVisual v = CharVisual.Find(characterBody);
            if (v)
            {
                try
                {
                    RMadaraRemoteMotion motion = RMadaraRemoteMotion.For(characterBody);
                    // Zero velocity is used when no remote-motion component is found.
                    Ragdoll.Spawn(v, motion ? motion.Velocity : Vector3.zero);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("RMADARA_RAGDOLL " + e);
                }
            }
            else Plugin.Log.LogWarning("RMADARA_RAGDOLL no visual");
        }

        /// <summary>
        /// Left empty so the base death animation does not play; the ragdoll replaces it.
        /// </summary>
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
        }

        public override bool shouldAutoDestroy
            => fixedAge > 10f && (fixedAge > 40f || !TengaiActor.ActiveFor(gameObject));
    }

    /// <summary>On death the visual is detached and turned into a ragdoll: bone rigidbodies on the debris layer with
    /// capsule colliders and character joints with twist and swing limits. The corpse ignores collisions with live
    /// bodies; at most four corpses are kept, each for up to 14 s.</summary>
    public static class Ragdoll
    {
        static readonly Queue<GameObject> corpses = new Queue<GameObject>();
        /// <summary>
        /// Pairs of bone name and parent name. Parents come before children because the joint step
        /// looks up the parent's rigidbody, which must already exist; the pelvis has an empty
        /// parent and gets no joint.
        /// </summary>
        static readonly string[][] parts =
        {
            new[] { "pelvis", "" },          new[] { "spine1", "pelvis" },     new[] { "head", "spine1" },
            new[] { "l upperarm", "spine1" }, new[] { "l forearm", "l upperarm" },
            new[] { "r upperarm", "spine1" }, new[] { "r forearm", "r upperarm" },
            new[] { "l thigh", "pelvis" },   new[] { "l calf", "l thigh" },
            new[] { "r thigh", "pelvis" },   new[] { "r calf", "r thigh" },
        };

        public static void Spawn(CharVisual v, Vector3 velocity)
        {
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            foreach (string[] p in parts)
            {
                Transform b = v.Bone(p[0]);
                // Returns before detaching anything, so a missing bone leaves the visual
                // untouched.
                if (!b) { Plugin.Log.LogWarning("RMADARA_RAGDOLL missing bone " + p[0]); return; }
                bones[p[0]] = b;
            }
            Transform corpse = v.Presentation;
            // Detached while keeping its world pose.
            corpse.SetParent(null, true);
            if (v.Anim) v.Anim.Stop();
            v.Dying = true;
            v.enabled = false;
            Dictionary<string, Rigidbody> bodies = new Dictionary<string, Rigidbody>();
            foreach (string[] p in parts)
            {
                Transform b = bones[p[0]];
                b.gameObject.layer = LayerIndex.debris.intVal;
                Rigidbody rb = b.gameObject.AddComponent<Rigidbody>();
                rb.mass = p[0] == "pelvis" || p[0] == "spine1" ? 8f : 3f;
                rb.drag = 0.2f;
                rb.angularDrag = 0.8f;
                // Inherits 60% of the body's velocity plus a small lift, e.g. (10,0,0) becomes
                // (6,1.5,0).
                rb.velocity = velocity * 0.6f + Vector3.up * 1.5f;
                Transform child = null;
                // The first child that has children of its own, or a hand or foot, marks the end
                // of the segment and sets the capsule's length and axis; without one, the length
                // is 0.18 along local up.
                foreach (Transform c in b) if (c.childCount > 0 || c.name.Contains("hand") || c.name.Contains("foot")) { child = c; break; }
                CapsuleCollider cc = b.gameObject.AddComponent<CapsuleCollider>();
                float len = child ? child.localPosition.magnitude : 0.18f;
                float s = Mathf.Max(0.01f, b.lossyScale.x);
                // The radius is divided by the bone's x scale, so the world radius stays 0.13 for
                // the torso, 0.11 for the head and 0.06 for limbs.
                cc.radius = (p[0] == "pelvis" || p[0] == "spine1" ? 0.13f : p[0] == "head" ? 0.11f : 0.06f) / s;
                cc.height = Mathf.Max(cc.radius * 2f, len);
                Vector3 axis = child ? child.localPosition.normalized : Vector3.up;
                // Picks the dominant local axis as the capsule direction (0 x, 1 y, 2 z); ties go
                // to the later axis.
                cc.direction = Mathf.Abs(axis.x) > Mathf.Abs(axis.y) ? (Mathf.Abs(axis.x) > Mathf.Abs(axis.z) ? 0 : 2) : (Mathf.Abs(axis.y) > Mathf.Abs(axis.z) ? 1 : 2);
                cc.center = axis * len * 0.5f;
                bodies[p[0]] = rb;
                if (p[1] != "")
                {
                    CharacterJoint j = b.gameObject.AddComponent<CharacterJoint>();
                    j.connectedBody = bodies[p[1]];
                    j.enableProjection = true;
                    // Twist is limited to plus or minus 30 degrees and swing1 to 45 degrees;
                    // swing2 keeps its default.
                    SoftJointLimit low = j.lowTwistLimit;
                    low.limit = -30f;
                    j.lowTwistLimit = low;
                    SoftJointLimit hi = j.highTwistLimit;
                    hi.limit = 30f;
                    j.highTwistLimit = hi;
                    SoftJointLimit s1 = j.swing1Limit;
                    s1.limit = 45f;
                    j.swing1Limit = s1;
                }
            }
            // The corpse must not collide with any live character body.
            Collider[] own = corpse.GetComponentsInChildren<Collider>();
            // Pairwise IgnoreCollision against every collider of each body present at this moment.
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!b) continue;
                Collider[] theirs = b.GetComponentsInChildren<Collider>();
                foreach (Collider c in own) foreach (Collider t in theirs) Physics.IgnoreCollision(c, t);
            }
            corpses.Enqueue(corpse.gameObject);
            // Keeps only the four newest corpses and destroys the oldest.
            while (corpses.Count > 4)
            {
                GameObject old = corpses.Dequeue();
                if (old) Object.Destroy(old);
            }
            // Each corpse is also destroyed after 14 s, whether or not it is still in the queue.
            Object.Destroy(corpse.gameObject, 14f);
            Plugin.Log.LogInfo("RMADARA_RAGDOLL spawned");
        }
    }
}
