using System;
using System.IO;
using Example;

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
    }
}
