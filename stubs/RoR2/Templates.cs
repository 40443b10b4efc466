// Stand-in for the game's legacy resource prefabs: bodies, displays, masters and a projectile built in code as templates that never run.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.ContentManagement;
using RoR2.Projectile;
using EntityStates;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Only the few paths that Templates.Get builds give an object, and only GameObjects; any
        /// other path or asset type gives null, unlike the game, which loads its real prefabs and
        /// assets.
        /// </summary>
        public static T Load<T>(string path) where T : Object => Templates.Get(path) as T;
    }

    internal static class Templates
    {
        static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();
        internal const string Bodies = "Prefabs/CharacterBodies/", Masters = "Prefabs/CharacterMasters/";
        internal static readonly string[] BodyNames = { "CommandoBody", "LemurianBody", "GolemBody", "TitanBody", "WispBody" };

        internal static GameObject Get(string path)
        {
            if (path == null) return null;
            if (cache.TryGetValue(path, out var go) && go) return go;
            string n = path.Substring(path.LastIndexOf('/') + 1);
            switch (path.Substring(0, path.LastIndexOf('/') + 1))
            {
                case Bodies: go = BodyTemplate(n); break;
                case "Prefabs/CharacterDisplays/": go = n == "CommandoDisplay" ? Display(n) : null; break;
                case Masters: go = n == "MercMonsterMaster" ? Master(n) : null; break;
                case "Prefabs/Projectiles/": go = n == "LemurianFireball" ? Fireball(n) : null; break;
            }
            if (go) cache[path] = go;
            return go;
        }

        internal static ContentPack BasePack()
        {
            // The base pack holds just five bodies, one master and four entity state types, far
            // less than the game's own base content.
            var p = new ContentPack { identifier = "RoR2.BaseContent" };
            var bodies = new List<GameObject>();
            foreach (var n in BodyNames) bodies.Add(Get(Bodies + n));
            p.bodyPrefabs.Add(bodies.ToArray());
            p.masterPrefabs.Add(new[] { Get(Masters + "MercMonsterMaster") });
            p.entityStateTypes.Add(new[] { typeof(GenericCharacterMain), typeof(GenericCharacterDeath), typeof(Idle), typeof(StunState) });
            return p;
        }

        static GameObject holder;

        // Like an asset: active itself, kept under an inactive holder so it never runs; its copies come out active.
        static GameObject Root(string n)
        {
            if (!holder) { holder = new GameObject("LegacyResources"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
            var go = new GameObject(n);
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        static GameObject Child(string n, Transform parent, Vector3 local)
        {
            var c = new GameObject(n);
            c.transform.SetParent(parent, false);
            c.transform.localPosition = local;
            return c;
        }

        // name, hull, health, damage, speed, armor, mass, radius, height, champion, flying
        static GameObject BodyTemplate(string n)
        {
            switch (n)
            {
                case "CommandoBody": return Body(n, HullClassification.Human, 110f, 12f, 7f, 0f, 100f, 0.5f, 1.8f, false, false);
                case "LemurianBody": return Body(n, HullClassification.Human, 80f, 11f, 6f, 0f, 100f, 0.7f, 2f, false, false);
                case "GolemBody": return Body(n, HullClassification.Golem, 480f, 20f, 5f, 20f, 800f, 1.2f, 4f, false, false);
                case "TitanBody": return Body(n, HullClassification.BeetleQueen, 2100f, 40f, 5f, 20f, 2000f, 2.5f, 9f, true, false);
                case "WispBody": return Body(n, HullClassification.Human, 35f, 3.5f, 7f, 0f, 100f, 0.5f, 1f, false, true);
            }
            return null;
        }

        static GameObject Body(string n, HullClassification hull, float hp, float dmg, float speed, float armor, float mass,
            float radius, float height, bool champion, bool flying)
        {
            var go = Root(n);
            go.layer = LayerIndex.body.intVal;
            go.AddComponent<NetworkIdentity>();
            var cap = go.AddComponent<CapsuleCollider>();
            cap.radius = radius; cap.height = height;
            var cb = go.AddComponent<CharacterBody>();
            cb.baseNameToken = n.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            cb.hullClassification = hull; cb.isChampion = champion;
            cb.baseMaxHealth = hp; cb.levelMaxHealth = hp * 0.3f; cb.baseDamage = dmg; cb.levelDamage = dmg * 0.2f;
            cb.baseMoveSpeed = speed; cb.baseArmor = armor; cb.baseRegen = flying ? 0f : 1f; cb.levelRegen = cb.baseRegen * 0.2f;
            var hc = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            if (flying) { var rb = go.AddComponent<Rigidbody>(); rb.mass = mass; }
            else { var m = go.AddComponent<CharacterMotor>(); m.mass = mass; go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>(); }
            go.AddComponent<CameraTargetParams>().cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            go.AddComponent<InputBankTest>();
            var dir = go.AddComponent<CharacterDirection>();
            var bodyEsm = go.AddComponent<EntityStateMachine>();
            bodyEsm.customName = "Body";
            bodyEsm.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponEsm = go.AddComponent<EntityStateMachine>();
            weaponEsm.customName = "Weapon";
            weaponEsm.initialStateType = weaponEsm.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var sl = go.AddComponent<SkillLocator>();
            sl.primary = go.AddComponent<GenericSkill>(); sl.secondary = go.AddComponent<GenericSkill>();
            sl.utility = go.AddComponent<GenericSkill>(); sl.special = go.AddComponent<GenericSkill>();
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyEsm; death.idleStateMachine = new[] { weaponEsm };
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            var hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyEsm; hurt.idleStateMachine = new[] { weaponEsm }; hurt.canBeStunned = !champion; hurt.canBeHitStunned = hull == HullClassification.Human;

            var baseT = Child("ModelBase", go.transform, Vector3.zero).transform;
            var model = Model("mdl" + n.Replace("Body", ""), baseT, radius, height, n == "CommandoBody");
            var ml = go.AddComponent<ModelLocator>();
            ml.modelTransform = model.transform; ml.modelBaseTransform = baseT; ml.modelParentTransform = baseT;
            dir.targetTransform = baseT;
            var grp = model.AddComponent<HurtBoxGroup>();
            var hbGo = Child("HurtBox", model.transform, Vector3.zero);
            hbGo.layer = LayerIndex.entityPrecise.intVal;
            var hcap = hbGo.AddComponent<CapsuleCollider>();
            hcap.radius = radius; hcap.height = height;
            var hb = hbGo.AddComponent<HurtBox>();
            hb.healthComponent = hc; hb.hurtBoxGroup = grp; hb.isBullseye = true;
            grp.hurtBoxes = new[] { hb }; grp.mainHurtBox = hb;
            return go;
        }

        static GameObject Model(string n, Transform parent, float radius, float height, bool rules)
        {
            var m = Child(n, parent, Vector3.zero);
            var cm = m.AddComponent<CharacterModel>();
            var cl = m.AddComponent<ChildLocator>();
            float h = height * 0.5f;
            var pairs = new List<ChildLocator.NameTransformPair>();
            void Bone(string name, Vector3 at) => pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = Child(name, m.transform, at).transform });
            Bone("Base", new Vector3(0f, -h, 0f)); Bone("Pelvis", new Vector3(0f, -h * 0.1f, 0f));
            Bone("Chest", new Vector3(0f, h * 0.45f, 0f)); Bone("Head", new Vector3(0f, h * 0.8f, 0f));
            Bone("HandL", new Vector3(-radius, 0f, 0.2f)); Bone("HandR", new Vector3(radius, 0f, 0.2f));
            Bone("MuzzleLeft", new Vector3(-radius, 0f, 0.5f)); Bone("MuzzleRight", new Vector3(radius, 0f, 0.5f));
            cl.transformPairs = pairs.ToArray();
            var meshGo = Child(n + "Mesh", m.transform, Vector3.zero);
            var rend = meshGo.AddComponent<SkinnedMeshRenderer>();
            var mat = new Material(Shader.Find("Standard")) { name = "mat" + n };
            rend.sharedMaterial = mat;
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = rend, defaultMaterial = mat, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On } };
            if (rules)
            {
                var set = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                set.name = "idrs" + n;
                set.runtimeItemRuleGroups = Groups(8, "Chest"); set.runtimeEquipmentRuleGroups = Groups(3, "Head");
                cm.itemDisplayRuleSet = set;
            }
            return m;
        }

        static DisplayRuleGroup[] Groups(int count, string child)
        {
            var g = new DisplayRuleGroup[count];
            for (int i = 0; i < count; i++) g[i] = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { childName = child } } };
            return g;
        }

        static GameObject Display(string n)
        {
            var go = Root(n);
            var model = Model("mdlCommandoDisplay", go.transform, 0.5f, 1.8f, false);
            model.AddComponent<Animator>();
            return go;
        }

        static GameObject Master(string n)
        {
            var go = Root(n);
            go.AddComponent<NetworkIdentity>();
            var cm = go.AddComponent<CharacterMaster>();
            // The Merc master gets the CommandoBody template as its body here; in the game that
            // master spawns the Merc's own body, which has no template in this stub.
            cm.bodyPrefab = Get(Bodies + "CommandoBody");
            cm.teamIndex = TeamIndex.Monster;
            go.AddComponent<CharacterAI.BaseAI>();
            return go;
        }

        static GameObject Fireball(string n)
        {
            var go = Root(n);
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<ProjectileController>();
            go.AddComponent<ProjectileDamage>();
            go.AddComponent<ProjectileSimple>().desiredForwardSpeed = 40f;
            go.AddComponent<ProjectileSingleTargetImpact>();
            return go;
        }
    }
}
