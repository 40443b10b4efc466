/*
 * Entry point that builds and registers the Reanimated Madara survivor. Awake binds config, loads
 * media, installs hooks, and then Build clones the stock Commando body, Commando display and Merc
 * monster master into this character's prefabs. The static fields hold what Build creates; the
 * nested Provider later copies them into a content pack when the content manager asks for one. The
 * file also holds the Preta Path skill states. PretaCast raises and then loops a stance while the
 * extra skill key is held, then hands off to PretaRelease, which plays the release and returns to
 * the main state.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Skills;
using EntityStates;
using ExtraSkillSlots;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// The NetworkCompatibility attribute requires every player to run this mod at the same
    /// version.
    /// </summary>
    [BepInPlugin(Id, "Reanimated Madara", Version)]
    [BepInDependency(PrefabAPI.PluginGUID)]
    [BepInDependency(LanguageAPI.PluginGUID)]
    [BepInDependency(RecalculateStatsAPI.PluginGUID)]
    [BepInDependency(SoundAPI.PluginGUID)]
    [BepInDependency("com.KingEnderBrine.ExtraSkillSlots")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "garvedex.ReanimatedMadara";
        public const string Version = "0.7.10";
        public static Plugin Instance;
        public static ManualLogSource Log;
        public static GameObject Body, Display, Master;
        public static SurvivorDef Survivor;
        /// <summary>
        /// These lists are copied into the content pack as arrays during LoadStaticContentAsync, so
        /// entries added after that point are not registered.
        /// </summary>
        public static readonly List<SkillDef> Skills = new List<SkillDef>();
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        /// <summary>
        /// Registered as the pack's entity state types, so the game's state catalog knows these
        /// states.
        /// </summary>
        public static readonly Type[] StateTypes =
        {
            typeof(RMadaraMain), typeof(RMadaraDeath), typeof(UchihaCombo),
            typeof(NotBuiltYet), typeof(TengaiCast), typeof(WoodDragonCast),
            typeof(ForestCast), typeof(LimboCast), typeof(PretaCast), typeof(PretaRelease),
            typeof(LimboSwapState),
            typeof(VoiceIdle),
        };

        private void Awake()
        {
            // Must come first: Media.Assets reads Plugin.Instance, and Media.Load writes through
            // Log.
            Instance = this;
            Log = Logger;
            // Config must be bound before Build, which reads Tuning values.
            Tuning.Bind(Config);
            if (Tuning.Verbose.Value) Combat.Trace = line => Logger.LogInfo(line);
            Media.Load();
            Snd.Init();
            Inputs.Install();
            WallRun.Install();
            gameObject.AddComponent<RMadaraSelectionVoice>();
            // Build runs after Media.Load because it asks Media for icons.
            Build();
            // The provider is only constructed when the content manager collects providers. By
            // then Build has filled the static fields it reads.
            ContentManager.collectContentPackProviders += add => add(new Provider());
            RecalculateStatsAPI.GetStatCoefficients += ComboSlow.Hook;
            Logger.LogInfo("RMADARA_BUILD " + Version + " path=" + Info.Location);
            RoR2Application.onLoad += () =>
            {
                var sw = Stopwatch.StartNew();
                // A failure while warming is logged as a warning, so the handlers that follow on
                // onLoad still run. The time is logged either way.
                try { SusanooStrike.Warm(); WoodDragonLook.Warm(); TengaiLook.Warm(); }
                catch (Exception e) { Logger.LogWarning("RMADARA_WARM " + e); }
                Logger.LogInfo("RMADARA_WARM ms=" + sw.ElapsedMilliseconds);
            };
            RoR2Application.onLoad += CharVisual.InstallRules;
            // Looks up the survivor by the cachedName set in Build, as a check that registration
            // worked.
            RoR2Application.onLoad += () => Logger.LogInfo("RMADARA_READY body=" + BodyCatalog.FindBodyIndex(Body) + " skills=" + Skills.Count + " survivor=" + SurvivorCatalog.FindSurvivorIndex("ReanimatedMadara"));
        }

        sealed class Provider : IContentPackProvider
        {
            readonly ContentPack pack = new ContentPack();
            public string identifier { get { return Id; } }

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // ContentPack's identifier setter is not public, so it is invoked through
                // reflection.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true)
                    .Invoke(pack, new object[] { Id });
                pack.bodyPrefabs.Add(new[] { Body });
                pack.survivorDefs.Add(new[] { Survivor });
                pack.masterPrefabs.Add(new[] { Master });
                pack.skillDefs.Add(Skills.ToArray());
                pack.skillFamilies.Add(Families.ToArray());
                pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray());
                pack.effectDefs.Add(Fx.Effects.ToArray());
                pack.entityStateTypes.Add(StateTypes);
                args.ReportProgress(1f);
                yield break;
            }
            /// <summary>
            /// Copies the pack filled in the static step into the output the content manager
            /// supplies.
            /// </summary>
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            { args.ReportProgress(1f); yield break; }
        }

        // --- Content -----------------------------------------------------------

        static void Tokens()
        {
            LanguageAPI.Add("RMADARA_NAME", "Reanimated Madara");
            LanguageAPI.Add("RMADARA_SUBTITLE", "Worldbreaker of the Fourth War");
            LanguageAPI.Add("RMADARA_DESCRIPTION",
                "Called back by the Impure World Reincarnation with the Rinnegan open, Madara no longer fights armies. He erases the battlefield they stand on.<color=#CCD3E0>"
                + "\n\n< ! > Uchiha Combat Arts flows from taijutsu into Susanoo strikes that reach far and track flyers."
                + "\n\n< ! > Wood Dragon coils around large foes and plows through the rest. Deep Forest Emergence raises a lashing forest across the battlefield."
                + "\n\n< ! > Limbo's unseen shadow strikes from every side. Preta Path drains projectiles into a barrier."
                + "\n\n< ! > Tengai Shinsei brings two meteors down on the battlefield. Keep fighting while they fall.</color>");
            LanguageAPI.Add("RMADARA_OUTRO", "..and so he left, the seal still unbroken, his body still not his own.");
            LanguageAPI.Add("RMADARA_FAIL", "..and so he crumbled to ash and paper, waiting to be summoned again.");
            LanguageAPI.Add("RMADARA_SKIN_DEFAULT", "Impure World Reincarnation");
            LanguageAPI.Add("RMADARA_SKIN_REVIVED", "Revived");
            LanguageAPI.Add("RMADARA_SKIN_WOOD", "Wood Clone");
        }

        static void Build()
        {
            Tokens();
            Fx.Prepare();
            TengaiActor.Build(); WoodDragonActor.Build(); ForestActor.Build(); LimboActor.Build();
            Preta.Install();

            Body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "ReanimatedMadaraBody");
            var cb = Body.GetComponent<CharacterBody>();
            cb.baseNameToken = "RMADARA_NAME";
            cb.subtitleNameToken = "RMADARA_SUBTITLE";
            // Per-level growth is a fraction of the configured base. A base health of 110 adds 33
            // per level, and a base damage of 12 adds 2.4 per level.
            cb.baseMaxHealth = Tuning.BaseHealth.Value; cb.levelMaxHealth = Tuning.BaseHealth.Value * 0.3f;
            cb.baseDamage = Tuning.BaseDamage.Value; cb.levelDamage = Tuning.BaseDamage.Value * 0.2f;
            cb.baseArmor = Tuning.BaseArmor.Value;
            cb.baseRegen = 1f; cb.levelRegen = 0.2f;
            cb.baseMoveSpeed = Tuning.MoveSpeed.Value; cb.sprintingSpeedMultiplier = Tuning.SprintMultiplier.Value;
            cb.baseAcceleration = Tuning.Acceleration.Value; cb.baseJumpPower = Tuning.JumpPower.Value;
            // A configured jump count of zero or less still gives one jump.
            cb.baseJumpCount = Mathf.Max(1, Tuning.JumpCount.Value);
            cb.bodyColor = new Color(0.56f, 0.44f, 0.86f);
            cb.portraitIcon = Media.Icon("portrait").texture;
            Body.GetComponent<CharacterMotor>().airControl = Tuning.AirControl.Value;

            // Only the state machine named "Body" has its idle state replaced. Other machines keep
            // the Commando defaults.
            foreach (var esm in Body.GetComponents<EntityStateMachine>())
                if (esm.customName == "Body") esm.mainStateType = new SerializableEntityStateType(typeof(RMadaraMain));
            Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(RMadaraDeath));
            Body.AddComponent<WallRun>();
            Body.AddComponent<RMadaraRemoteMotion>();

            CharVisual.Build(Body.GetComponent<ModelLocator>().modelTransform.gameObject, false);
            SkillSetup.Build(Body);

            // Display prefab: the same model, for the lobby.
            Display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "ReanimatedMadaraDisplay", false);
            var dm = Display.GetComponentInChildren<CharacterModel>(true);
            // Falls back to the display root when the clone has no CharacterModel.
            CharVisual.Build(dm ? dm.gameObject : Display, true);
            // The display's animators are switched off and its sound emitters removed.
            foreach (var anim in Display.GetComponentsInChildren<Animator>(true)) { anim.enabled = false; anim.runtimeAnimatorController = null; }
            // Components are matched by type name, so no compile-time reference to those sound
            // types is needed.
            foreach (var c in Display.GetComponentsInChildren<Component>(true))
                if (c && (c.GetType().Name == "AkEvent" || c.GetType().Name == "AkAmbient" || c.GetType().Name == "PlaySoundOnEvent"))
                    UnityEngine.Object.DestroyImmediate(c);

            // Survivor.
            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "ReanimatedMadaraSurvivor";
            // This cachedName is the key the onLoad ready log uses in FindSurvivorIndex.
            Survivor.cachedName = "ReanimatedMadara";
            Survivor.bodyPrefab = Body;
            Survivor.displayPrefab = Display;
            Survivor.displayNameToken = "RMADARA_NAME";
            Survivor.descriptionToken = "RMADARA_DESCRIPTION";
            Survivor.outroFlavorToken = "RMADARA_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "RMADARA_FAIL";
            Survivor.primaryColor = cb.bodyColor;
            Survivor.desiredSortPosition = 111.5f;

            // The AI master for this body is a clone of the stock Merc monster master pointed at
            // this body.
            Master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"), "ReanimatedMadaraMonsterMaster");
            Master.GetComponent<CharacterMaster>().bodyPrefab = Body;

        }
    }

    // Hold behind Preta Path: raise, hold the stance while the key stays down
    // (up to MaxHold), then release.
    public sealed class PretaCast : BaseSkillState
    {
        /// <summary>
        /// A released key only ends the stance after MinHold, so the stance always lasts at least
        /// 0.4 s.
        /// </summary>
        public static float MinHold = 0.4f;
        public static float MaxHold = 5f;
        public static float LoopPeriod = 2.6f;
        public static float RaiseT = 0.22f;
        public static float ReleaseT = 0.3f;
        public static float StanceYaw = 38f;
        public static float LoopA = 16f, LoopB = 22f;

        ActionPlay act;
        /// <summary>
        /// Only 0 and 1 are ever set here. The release pose (any other value for Play) is played by
        /// PretaRelease.
        /// </summary>
        int phase = -1; // 0 raise, 1 loop
        Vector3 dir;
        GameObject look;
        CharVisual vis;
        ExtraInputBankTest extraInput;
        bool released;

        /// <summary>
        /// Shared by PretaCast and PretaRelease. It ends the previous action before starting a new
        /// one. Phase 0 plays frames 8–16 over RaiseT and holds the last frame. Phase 1 holds frame
        /// 16 and passes the loop settings. Any other phase plays the release, frames 30–42, over
        /// ReleaseT + 0.1 s. With no CharVisual it does nothing, and act is left unchanged.
        /// </summary>
        internal static void Play(CharVisual v, ref ActionPlay act, int p)
        {
            if (!v) return;
            if (act != null) v.EndAction(act);
            switch (p)
            {
                case 0: act = new ActionPlay { clip = "cmb01", startF = 8, endF = 16, duration = RaiseT, holdEnd = true, yaw = StanceYaw }; break;
                case 1: act = new ActionPlay { clip = "cmb01", startF = 16, endF = 16, duration = 0.01f, holdEnd = true, yaw = StanceYaw, loopA = PretaCast.LoopA, loopB = PretaCast.LoopB, loopPeriod = PretaCast.LoopPeriod }; break;
                default: act = new ActionPlay { clip = "cmb01", startF = 30, endF = 42, duration = ReleaseT + 0.1f, holdEnd = false }; break;
            }
            v.PlayAction(act);
        }

        /// <summary>
        /// False when the body has no ExtraInputBankTest. Such a body releases as soon as MinHold
        /// passes.
        /// </summary>
        bool Held { get { return extraInput && extraInput.extraSkill2.down; } }

        public override void OnEnter()
        {
            base.OnEnter();
            dir = Aim.Flat(GetAimRay().direction);
            if (characterDirection) characterDirection.forward = dir;
            // Aiming is held for one second past the longest possible stance.
            characterBody.SetAimTimer(PretaCast.MaxHold + 1f);
            StartAimMode(PretaCast.MaxHold + 1f, false);
            vis = CharVisual.Find(characterBody);
            phase = 0;
            Play(vis, ref act, 0);
            extraInput = GetComponent<ExtraInputBankTest>();
            // With default values, Preta stays active for 5 + 0.3 + 0.5 = 5.8 s, long enough to
            // cover the longest stance plus the release.
            Preta.Begin(characterBody, PretaCast.MaxHold + PretaCast.ReleaseT + 0.5f);
            Snd.Sfx("Chakra_Burst", gameObject);
            Snd.Voice(characterBody, "Preta", 2f, false);
            look = new GameObject("RMadaraPretaStance");
            var lk = look.AddComponent<PretaStanceLook>();
            lk.body = characterBody;
            // Registers the stance look per body, replacing any earlier entry for the same body.
            PretaStanceLook.Live[characterBody] = lk;
            if (isAuthority) Plugin.Log.LogInfo("RMADARA_PRETA_HOLD start t=" + Time.fixedTime.ToString("0.000") + " held=" + Held + " bank=" + (extraInput != null));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.forward = Aim.Flat(GetAimRay().direction);
            // This switch sits before the authority check, so every client moves from the raise
            // pose into the loop.
            if (phase == 0 && fixedAge >= PretaCast.RaiseT) { phase = 1; Play(vis, ref act, 1); }

            // Only the authority decides the release, and only once, because released blocks any
            // further checks.
            if (!isAuthority || released) return;
            bool cap = fixedAge >= PretaCast.MaxHold;
            // For example, a key let go at 0.1 s releases at 0.4 s, a key held for 3 s releases at
            // 3 s, and a key still held at 5 s is released by the cap.
            bool tap = fixedAge >= PretaCast.MinHold && !Held;
            if (cap || tap)
            {
                released = true;
                var gained = Preta.Gained(characterBody);
                var h = characterBody.healthComponent;
                Plugin.Log.LogInfo("RMADARA_PRETA_HOLD release reason=" + (cap ? "cap" : "key")
                    + " stance=" + fixedAge.ToString("0.000") + "s absorbed=" + gained.Item1
                    + " barrierGained=" + gained.Item2.ToString("0") + " barrierNow=" + (h ? h.barrier.ToString("0") : "-"));
                // Leaving through SetNextState runs OnExit with released already true, so no
                // interruption is logged.
                outer.SetNextState(new PretaRelease());
            }
        }

        public override void OnExit()
        {
            if (vis && act != null) vis.EndAction(act);
            // Runs on every exit, including interruptions. It gives 0.08 s of grace and closes the
            // stance look over the same time.
            Preta.Grace(characterBody, 0.08f);
            PretaStanceLook.CloseFor(characterBody, 0.08f);
            if (isAuthority && !released) Plugin.Log.LogInfo("RMADARA_PRETA_HOLD interrupted stance=" + fixedAge.ToString("0.000") + "s");
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    public sealed class PretaRelease : BaseState
    {
        ActionPlay act;
        CharVisual vis;

        public override void OnEnter()
        {
            base.OnEnter();
            vis = CharVisual.Find(characterBody);
            PretaCast.Play(vis, ref act, 2);
            // Grace covers the release plus 0.05 s: 0.35 s with default values.
            Preta.Grace(characterBody, PretaCast.ReleaseT + 0.05f);
            PretaStanceLook.KeepFor(characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            // Only the authority ends the release, after ReleaseT, by returning to the main state.
            if (isAuthority && fixedAge >= PretaCast.ReleaseT) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Ends Preta on every exit from the release, including interruptions, and closes the
            // stance look at once.
            Preta.End(characterBody);
            PretaStanceLook.CloseFor(characterBody, 0f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
