using System;
using System.IO;
using Example;
using RoR2;

namespace ReanimatedMadara.Tests
{
    // The start's world inside the test process, loaded once (in a fresh working folder, so the
    // config file starts from its defaults): for the rules the jobs rest on.
    public static class World
    {
        static bool loaded;

        public static void Load()
        {
            if (!loaded)
            {
                var dir = Path.Combine(Path.GetTempPath(), "rmadara-world-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                Environment.CurrentDirectory = dir;
                loaded = true;
            }
            Host.Load();
        }

        // His live body: a dead one is removed and a new one settles on the floor first.
        public static CharacterBody Me
        {
            get
            {
                Load();
                if (Host.Player && !Host.Player.healthComponent.alive) { UnityEngine.Object.Destroy(Host.Player.gameObject); Host.Player = null; Host.Tick(); }
                if (!Host.Player) { Host.EnsurePlayer(); Host.Run(0.5f); }
                return Host.Player;
            }
        }
    }
}
