// The host's part, from the command line: loads the plug-in and the game, then runs each step and
// prints his status after it.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host.Load();
            int failed = 0;
            foreach (var step in args)
            {
                try { Host.Step(step); }
                catch (Exception e) { failed++; Console.WriteLine("STEP_FAILED " + step + ": " + e); }
                Console.WriteLine("STATUS " + step + " " + Host.Status());
            }
            return failed == 0 ? 0 : 1;
        }
    }
}
