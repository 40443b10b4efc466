// The host's part: loads the plug-in as BepInEx does, starts the game, then builds the stage and
// drives the player from steps. Tests call the same members.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExtraSkillSlots;
using ReanimatedMadaraMod;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Host
    {
        public static Camera Camera;
        public static CameraRigController Rig;
        public static LocalUser User;
        public static NetworkUser NetUser;
        public static CharacterBody Player;
        public static readonly List<CharacterBody> Enemies = new List<CharacterBody>();
        /// <summary>
        /// Buttons held this tick: m1, m2, shift, r, x, c, jump.
        /// </summary>
        public static readonly HashSet<string> Held = new HashSet<string>();
        public static Vector3 Move;
        public static Vector3? AimAt;
        static bool loaded;

        // Enemy kinds and the game's body templates they spawn from.
        static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>
        {
            { "small", "LemurianBody" }, { "large", "GolemBody" }, { "boss", "TitanBody" }, { "flyer", "WispBody" },
        };

        /// <summary>
        /// His survivor, as the game's catalog holds it.
        /// </summary>
        public static SurvivorDef Survivor { get { return SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("ReanimatedMadara")); } }

        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        static string F(float f) { return f.ToString("0.0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// BepInEx loads the plug-in, the host starts, the game starts; then the camera, the floor, its sun
        /// and the local user are made. Runs once per process.
        /// </summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            NetworkServer.StartHost();
            RoR2Application.StartGame();

            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 4f, -10f);
            Camera = cam.AddComponent<Camera>();
            Rig = cam.AddComponent<CameraRigController>();
            Rig.sceneCam = Camera;

            UnityEngine.SceneManagement.SceneManager.LoadScene("stage1");
            var floor = new GameObject("Floor");
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
            floor.AddComponent<MeshRenderer>();
            var sun = new GameObject("Sun");
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            sun.AddComponent<Light>().type = LightType.Directional;

            User = LocalUserManager.AddUser(new UserProfile { fileName = "host", name = "Host" });
            NetUser = User.currentNetworkUser;
        }

        static CharacterBody Spawn(GameObject bodyPrefab, TeamIndex team, Vector3 at, Quaternion rot, Loadout loadout = null)
        {
            var go = new GameObject(bodyPrefab.name + "Master");
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>();
            master.teamIndex = team;
            master.bodyPrefab = bodyPrefab;
            if (loadout != null) loadout.Copy(master.loadout);
            NetworkServer.Spawn(go);
            return master.SpawnBody(at, rot);
        }

        /// <summary>
        /// His body, spawned once, at the origin through a player master with the local user's
        /// loadout, at the first stage step.
        /// </summary>
        public static CharacterBody EnsurePlayer()
        {
            if (!ReferenceEquals(Player, null)) return Player;
            Player = Spawn(Survivor.bodyPrefab, TeamIndex.Player, Vector3.zero, Quaternion.identity, User.userProfile.loadout);
            Rig.target = Player.gameObject;
            return Player;
        }

        public static CharacterBody SpawnEnemy(string kind, float x, float z)
        {
            EnsurePlayer();
            var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + Kinds[kind]);
            var at = new Vector3(x, kind == "flyer" ? 4f : 0f, z);
            var body = Spawn(prefab, TeamIndex.Monster, at, Face(x, z));
            Enemies.Add(body);
            return body;
        }

        /// <summary>
        /// A wall 20 m wide, 10 m high and 1 m thick, its face turned to the origin.
        /// </summary>
        public static void Wall(float x, float z)
        {
            var go = new GameObject("Wall");
            go.layer = LayerIndex.world.intVal;
            go.transform.position = new Vector3(x, 5f, z);
            go.transform.rotation = Face(x, z);
            go.AddComponent<BoxCollider>().size = new Vector3(20f, 10f, 1f);
            go.AddComponent<MeshRenderer>();
        }

        static Quaternion Face(float x, float z)
        {
            return x * x + z * z > 0.0001f ? Quaternion.LookRotation(new Vector3(-x, 0f, -z)) : Quaternion.identity;
        }

        /// <summary>
        /// One tick: the held buttons, aim and move reach his input banks, then the world runs one
        /// fixed step and one frame.
        /// </summary>
        public static void Tick()
        {
            if (Player && Player.inputBank)
            {
                var bank = Player.inputBank;
                bank.skill1.PushState(Held.Contains("m1"));
                bank.skill2.PushState(Held.Contains("m2"));
                bank.skill3.PushState(Held.Contains("shift"));
                bank.skill4.PushState(Held.Contains("r"));
                bank.jump.PushState(Held.Contains("jump"));
                bank.moveVector = Move;
                if (AimAt.HasValue) bank.aimDirection = (AimAt.Value - bank.aimOrigin).normalized;
                var extra = Player.GetComponent<ExtraInputBankTest>();
                if (extra)
                {
                    extra.extraSkill1.PushState(Held.Contains("x"));
                    extra.extraSkill2.PushState(Held.Contains("c"));
                }
            }
            EngineLoop.Tick();
        }

        public static void Run(float seconds)
        {
            int n = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < n; i++) Tick();
        }

        /// <summary>
        /// Holds a button for that long (at least one tick), then releases it for one tick.
        /// </summary>
        public static void Press(string slot, float seconds = 0f)
        {
            EnsurePlayer();
            Held.Add(slot);
            Run(seconds);
            Held.Remove(slot);
            Tick();
        }

        /// <summary>
        /// Each live enemy hits him once: from where it stands with a projectile, or from close by.
        /// </summary>
        public static void Hit(bool projectile)
        {
            foreach (var e in Enemies.Where(e => e && e.healthComponent.alive).ToList())
            {
                if (!Player || !Player.healthComponent.alive) return;
                if (!projectile)
                {
                    var away = e.transform.position - Player.transform.position; away.y = 0f;
                    e.transform.position = Player.transform.position + (away.sqrMagnitude > 0f ? away.normalized : Vector3.forward) * (Player.radius + e.radius + 0.5f);
                }
                GameObject shot = null;
                if (projectile)
                {
                    shot = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/LemurianFireball"), e.corePosition, Quaternion.identity);
                    shot.GetComponent<ProjectileController>().owner = e.gameObject;
                }
                Player.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = e.gameObject, inflictor = shot ? shot : e.gameObject, damage = e.damage,
                    position = projectile ? e.corePosition : Player.corePosition, procCoefficient = 1f,
                });
                if (shot) Object.Destroy(shot);
            }
            Tick();
        }

        public static void Kill()
        {
            if (!Player || !Player.healthComponent.alive) return;
            Player.healthComponent.TakeDamage(new DamageInfo
            {
                damage = Player.healthComponent.fullCombinedHealth * 10f, position = Player.corePosition,
            });
            Tick();
        }

        /// <summary>
        /// The character-select screen for 2 s: his display shown with that skin, and his body and
        /// voice chosen in the local user's loadout.
        /// </summary>
        public static void Lobby(int skin, string voice)
        {
            var pregame = new GameObject("PreGameController");
            pregame.AddComponent<NetworkIdentity>();
            pregame.AddComponent<PreGameController>();
            NetworkServer.Spawn(pregame);
            var bodyIndex = BodyCatalog.FindBodyIndex(Survivor.bodyPrefab);
            var loadout = User.userProfile.loadout.bodyLoadoutManager;
            loadout.SetSkinIndex(bodyIndex, (uint)skin);
            // The voice row is the body's GenericSkill named for it; its variant 1 is English.
            var rows = BodyCatalog.GetBodyPrefab(bodyIndex).GetComponents<GenericSkill>();
            int row = Array.FindIndex(rows, r => r.skillName == VoiceLoadout.SlotName);
            if (voice != null && row >= 0) loadout.SetSkillVariant(bodyIndex, row, voice == "en" ? 1u : 0u);
            NetUser.bodyIndexPreference = bodyIndex;
            var display = Object.Instantiate(Survivor.displayPrefab);
            display.SetActive(true);
            var skins = display.GetComponentInChildren<ModelSkinController>();
            if (skins) skins.ApplySkin(skin);
            Run(2f);
            Object.Destroy(display);
            Object.Destroy(pregame);
            Tick();
            Tick(); // a frame with the lobby gone, so leaving it is seen
        }

        static Vector3 Point(string s)
        {
            var p = s.Split(',').Select(F).ToArray();
            return p.Length == 2 ? new Vector3(p[0], 0f, p[1]) : new Vector3(p[0], p[1], p[2]);
        }

        /// <summary>
        /// Runs one command-line step (README.md, "The start").
        /// </summary>
        public static void Step(string step)
        {
            var parts = step.Split(':');
            var head = parts[0];
            if (head == "keys") { User.ApplyUserProfileBindingsToRewiredPlayer(); Tick(); return; }
            if (head == "lobby")
            {
                int skin = 0; string voice = null;
                foreach (var p in parts.Skip(1))
                {
                    var kv = p.Split('=');
                    if (kv[0] == "skin") skin = int.Parse(kv[1]);
                    else if (kv[0] == "voice") voice = kv[1];
                }
                Lobby(skin, voice);
                return;
            }
            EnsurePlayer();
            if (head.StartsWith("enemy"))
            {
                var at = step.Substring(step.IndexOf('@') + 1).Split(',');
                SpawnEnemy(parts[1].Split('@')[0], F(at[0]), F(at[1]));
                Tick();
            }
            else if (head.StartsWith("wall@")) { var p = Point(head.Substring(5)); Wall(p.x, p.z); Tick(); }
            else if (head == "aim") { AimAt = Point(parts[1]); Tick(); }
            else if (head == "move") { Move = Point(parts[1]); Tick(); }
            else if (new[] { "m1", "m2", "shift", "r", "x", "c", "jump" }.Contains(head)) Press(head, parts.Length > 1 ? F(parts[1]) : 0f);
            else if (head == "shoot") Hit(true);
            else if (head == "melee") Hit(false);
            else if (head == "kill") Kill();
            else if (head == "wait") Run(F(parts[1]));
            else throw new ArgumentException("unknown step " + step);
        }

        static string Skill(string name, GenericSkill s)
        {
            return s ? name + "=" + s.stock + "/" + F(s.cooldownRemaining) : name + "=-";
        }

        /// <summary>
        /// His health, barrier, position, skill stocks and cooldowns, and each enemy's health.
        /// </summary>
        public static string Status()
        {
            if (!Player) return ReferenceEquals(Player, null) ? "player=none" : "player=gone";
            var h = Player.healthComponent;
            var p = Player.transform.position;
            var sl = Player.skillLocator;
            var ext = Player.GetComponent<ExtraSkillLocator>();
            return "hp=" + F(h.health) + "/" + F(h.fullHealth) + (h.alive ? "" : " DEAD") + " barrier=" + F(h.barrier)
                + " pos=(" + F(p.x) + "," + F(p.y) + "," + F(p.z) + ") "
                + string.Join(" ", Skill("m1", sl.primary), Skill("m2", sl.secondary), Skill("shift", sl.utility), Skill("r", sl.special),
                    Skill("x", ext ? ext.extraFirst : null), Skill("c", ext ? ext.extraSecond : null))
                + " enemies=[" + string.Join(" ", Enemies.Select(e => e ? e.name.Replace("(Clone)", "") + ":" + F(e.healthComponent.health) : "gone")) + "]";
        }
    }
}
