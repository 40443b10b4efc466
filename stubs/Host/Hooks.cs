// Stand-in for MonoMod's generated On.RoR2 hooks: static events of hook_ delegates; Run* runs the chain (last added outermost) around the inner method.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        static readonly List<hook_TakeDamage> hooks = new List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => hooks.Add(value); remove => hooks.Remove(value); }

        /// <summary>
        /// In this stub the hooks run only when code calls this method, as
        /// HealthComponent.TakeDamage does; MonoMod instead patches the game method itself, so
        /// every call of it runs the chain.
        /// </summary>
        public static void RunTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage inner)
        {
            var call = inner;
            foreach (var h in hooks.ToArray()) { var next = call; call = (s, d) => h(next, s, d); }
            call(self, info);
        }
    }

    public static class BulletAttack
    {
        public delegate bool orig_DefaultHitCallbackImplementation(global::RoR2.BulletAttack self, ref global::RoR2.BulletAttack.BulletHit hitInfo);
        public delegate bool hook_DefaultHitCallbackImplementation(orig_DefaultHitCallbackImplementation orig, global::RoR2.BulletAttack self, ref global::RoR2.BulletAttack.BulletHit hitInfo);
        static readonly List<hook_DefaultHitCallbackImplementation> hooks = new List<hook_DefaultHitCallbackImplementation>();
        public static event hook_DefaultHitCallbackImplementation DefaultHitCallbackImplementation { add => hooks.Add(value); remove => hooks.Remove(value); }

        public static bool RunDefaultHitCallbackImplementation(global::RoR2.BulletAttack self, ref global::RoR2.BulletAttack.BulletHit hit, orig_DefaultHitCallbackImplementation inner)
        {
            var call = inner;
            foreach (var h in hooks.ToArray())
            {
                var next = call;
                call = (global::RoR2.BulletAttack s, ref global::RoR2.BulletAttack.BulletHit x) => h(next, s, ref x);
            }
            return call(self, ref hit);
        }
    }

    public static class LocalUser
    {
        public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);
        public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);
        static readonly List<hook_ApplyUserProfileBindingsToRewiredPlayer> hooks = new List<hook_ApplyUserProfileBindingsToRewiredPlayer>();
        public static event hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer { add => hooks.Add(value); remove => hooks.Remove(value); }

        public static void RunApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self, orig_ApplyUserProfileBindingsToRewiredPlayer inner)
        {
            var call = inner;
            foreach (var h in hooks.ToArray()) { var next = call; call = s => h(next, s); }
            call(self);
        }
    }
}
