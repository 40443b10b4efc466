/*
 * Starts the plugin with no config text through Start.Run and checks its log. The media, warm-up
 * and ready lines must appear, the ready line's body and survivor values must not be negative,
 * there must be at least seven skills, and no missing audio bank or exception may be reported.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ReanimatedMadara.Tests
{
    public class LoadTests
    {
        [Fact]
        public void StartLoadsThePluginIntoTheGameCatalogs()
        {
            string output = Start.Run(null);
            Assert.Contains("RMADARA_MEDIA models=RMadara,", output);
            Assert.Contains("RMADARA_WARM ms=", output);
            var ready = Regex.Match(output, @"RMADARA_READY body=(-?\d+) skills=(\d+) survivor=(-?\d+)");
            Assert.True(ready.Success, output);
            Assert.True(int.Parse(ready.Groups[1].Value) >= 0);
            Assert.True(int.Parse(ready.Groups[3].Value) >= 0);
            Assert.True(int.Parse(ready.Groups[2].Value) >= 7);
            Assert.DoesNotContain("RMADARA_AUDIO bank missing", output);
            Assert.DoesNotContain("Exception", output);
        }
    }
}
