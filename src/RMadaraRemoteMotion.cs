/*
 * Tracks movement for a character body so callers read velocity, grounding and jump count the same
 * way whether or not this peer controls it. For attaches one instance per body; FixedUpdate
 * differentiates the transform position each physics step into a raw and a smoothed velocity and
 * counts jumps from sudden rises in vertical speed. The properties return these measured values
 * when Remote is true and the motor's values otherwise. The second component, in the lobby, polls
 * local players' character and voice choice and plays a selection voice when either changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// Movement state for actors this peer does not drive: velocity, grounding and jumps are measured from
    /// the transform's motion each physics step. The owner reads its own motor instead.
    /// </summary>
    public sealed class RMadaraRemoteMotion : MonoBehaviour
    {
        /// <summary>
        /// When set, every instance reports measured values, even for the owner.
        /// </summary>
        public static bool ForceRemote;
        private RoR2.CharacterBody body;
        private RoR2.CharacterMotor motor;
        private Vector3 lastPosition;
        private bool primed;
        private Vector3 raw, smooth;
        private readonly float[] recentVy = new float[8];
        private int recentAt;
        private float lastJumpAt = -10f;
        private bool wasGrounded = true;
        public int JumpCount { get; private set; }
        public int JumpSerial { get; private set; }
        public float LastJumpAt { get { return lastJumpAt; } }

        /// <summary>
        /// Returns the body's existing instance or adds one, so repeated calls share one set of
        /// measurements; a missing body gives null.
        /// </summary>
        public static RMadaraRemoteMotion For(RoR2.CharacterBody b)
        {
            if (!b) return null;
            var found = b.GetComponent<RMadaraRemoteMotion>();
            return found ? found : b.gameObject.AddComponent<RMadaraRemoteMotion>();
        }
        private void Awake() { body = GetComponent<RoR2.CharacterBody>(); motor = GetComponent<RoR2.CharacterMotor>(); }
        /// <summary>
        /// Authority comes from the motor when there is one, else from the body; with neither, the
        /// actor counts as not owned.
        /// </summary>
        public bool Owner { get { return motor ? motor.hasEffectiveAuthority : (body && body.hasEffectiveAuthority); } }
        public bool Remote
        {
            get
            {
                // The owner keeps its own authoritative motor state; everyone else uses the measured state.
                return ForceRemote || !Owner;
            }
        }
        public Vector3 Velocity { get { return Remote ? smooth : (motor ? motor.velocity : Vector3.zero); } }
        public Vector3 RawVelocity { get { return Remote ? raw : (motor ? motor.velocity : Vector3.zero); } }
        /// <summary>
        /// Grounding prefers the motor even for remote actors; the raycast is only a fallback.
        /// </summary>
        public bool Grounded { get { return motor ? motor.isGrounded : Probe(); } }
        public int Jumps { get { return Remote ? JumpCount : (motor ? motor.jumpCount : 0); } }
        public bool Sprinting { get { return body && body.isSprinting; } }

        private bool Probe()
        {
            // The ray starts 0.3 above the feet and runs 0.55 down, so it finds world geometry up
            // to 0.25 below the feet, ignoring triggers.
            return body && Physics.Raycast(body.footPosition + Vector3.up * 0.3f, Vector3.down,
                0.55f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Re-priming keeps the first step after a re-enable from turning the whole gap since
        /// disabling into velocity.
        /// </summary>
        private void OnEnable() { primed = false; }
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            var now = transform.position;
            // The first step only records a position, since there is nothing to difference against
            // yet.
            if (!primed) { primed = true; lastPosition = now; raw = smooth = Vector3.zero; return; }
            var measured = (now - lastPosition) / dt;
            lastPosition = now;
            // Movement above 150 units per second (22500 squared) counts as a teleport: velocities
            // are zeroed and jump tracking skips this step, while lastPosition has already moved
            // to the new spot.
            if (measured.sqrMagnitude > 22500f) { raw = smooth = Vector3.zero; return; }
            raw = measured;
            // Exponential smoothing independent of step length: at dt = 0.02 the blend factor is 1
            // - e^-0.44, about 0.36.
            smooth = Vector3.Lerp(smooth, measured, 1f - Mathf.Exp(-dt * 22f));
            bool grounded = Grounded;
            // On landing the vertical part snaps to the measured value so the smoothed speed does
            // not keep falling after touchdown.
            if (grounded && !wasGrounded) smooth.y = measured.y;
            wasGrounded = grounded;
            // Lowest vertical speed over the last eight steps, taken before this step's value is
            // stored.
            float min = float.MaxValue;
            for (int i = 0; i < recentVy.Length; i++) min = Mathf.Min(min, recentVy[i]);
            // The 0.2 s wait keeps the count from clearing on take-off steps while the body still
            // reads as grounded.
            if (grounded) { if (Time.time - lastJumpAt > 0.20f) JumpCount = 0; }
            else if (measured.y > 2f && measured.y - min > 7f && Time.time - lastJumpAt > 0.25f)
            {
                // A jump needs upward speed over 2, more than 7 above the recent minimum, and 0.25
                // s since the last; a minimum of -1 and a reading of 7 counts. Filling the history
                // with the current speed makes a further jump need a fresh rise of 7. JumpSerial
                // never resets, so readers can spot each new jump even when the count repeats.
                JumpCount++; JumpSerial++; lastJumpAt = Time.time;
                for (int i = 0; i < recentVy.Length; i++) recentVy[i] = measured.y;
            }
            recentVy[recentAt] = measured.y;
            recentAt = (recentAt + 1) % recentVy.Length;
        }
    }

    /// <summary>Lobby voice preview only: when a local player highlights this character or changes its voice
    /// language, plays the matching selection voice near the camera.</summary>
    public sealed class RMadaraSelectionVoice : MonoBehaviour
    {
        /// <summary>
        /// Last seen key per local user; a player is acted on only when the key changes.
        /// </summary>
        private readonly Dictionary<RoR2.NetworkUser, int> choices = new Dictionary<RoR2.NetworkUser, int>();
        private GameObject emitter;
        private uint playing;
        private float nextPoll;
        public static int Plays;

        private void Update()
        {
            var pregame = RoR2.PreGameController.instance;
            // Leaving the lobby clears the history, so coming back plays the voice again for the
            // current choice.
            if (!pregame) { if (choices.Count > 0) choices.Clear(); Stop(); return; }
            // Unscaled time keeps the 0.1 s poll independent of the time scale.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.10f;
            var madara = RoR2.BodyCatalog.FindBodyIndex(Plugin.Body);
            foreach (var c in RoR2.NetworkUser.readOnlyInstancesList)
            {
                if (!c || !c.isLocalPlayer) continue;
                var bodyIndex = c.bodyIndexPreference;
                var lang = VoiceLoadout.Lang.Japanese;
                // The voice language is read only when this character is chosen; a missing profile
                // or an exception leaves Japanese.
                try { var profile = c.localUser != null ? c.localUser.userProfile : null; if (profile != null && bodyIndex == madara) lang = VoiceLoadout.Get(profile.loadout, bodyIndex); }
                catch (Exception) {}
                // Body and language are combined into one key so a change of either plays the
                // voice again.
                int key = (int)bodyIndex * 2 + (int)lang;
                if (choices.TryGetValue(c, out var old) && old == key) continue;
                choices[c] = key;
                // Any change stops the current voice, even when the new choice is another
                // character.
                Stop();
                if (bodyIndex != madara) continue;
                var evt = "Play_RMadara_" + (lang == VoiceLoadout.Lang.English ? "VE_Select" : "V_Select");
                var camera = Camera.main;
                emitter = new GameObject("RMadara selection voice");
                // The emitter sits one unit in front of the camera; without a main camera it stays
                // at the world origin.
                if (camera) emitter.transform.position = camera.transform.position + camera.transform.forward;
                emitter.AddComponent<AkGameObj>();
                playing = AkSoundEngine.PostEvent(evt, emitter);
                Plays++;
                // The emitter removes itself after 3.2 s even if Stop is never called.
                UnityEngine.Object.Destroy(emitter, 3.2f);
                Plugin.Log.LogInfo("RMADARA_SELECT_VOICE lang=" + lang + " event=" + evt + " id=" + playing + " plays=" + Plays);
            }
        }
        private void Stop()
        {
            // The voice stops with an 80 ms fade, and the emitter is destroyed 0.1 s later, after
            // the fade ends.
            if (playing != 0u) AkSoundEngine.StopPlayingID(playing, 80);
            playing = 0u;
            if (emitter) UnityEngine.Object.Destroy(emitter, 0.1f);
            emitter = null;
        }
        private void OnDestroy() { Stop(); }
    }
}
