/*
 * Checks in-process how command-line options are parsed and checked, how text keys resolve, and
 * which update addresses are accepted. The option test parses one argument list whose values all
 * pass and one whose values all fail, so the defaults show through in the second. The pipe name
 * lands in static state on DiscordPresence, not on the parsed options.
 */
using System.Collections.Generic;
using Xunit;

namespace Ralvalio.Tests
{
    // The program's own rules, in-process.
    public class RuleTests
    {
        [Fact]
        public void EachOptionIsTakenAndAValueFailingItsCheckIsIgnored()
        {
            // Passing "--game" is what turns Launcher off here.
            var options = Options.Parse(new[]
            {
                "--game", "--profile=p_1", "--url=http://localhost:8080/x", "--start=1280x720,1,0",
                "--update-from=http://127.0.0.1:9/u.zip", "--update-sha=" + new string('a', 64), "--discord-pipe=pipe-",
                "--self-test=r.json", "--shot=s.png",
            });
            Assert.False(options.Launcher);
            Assert.Equal("p_1", options.Profile);
            Assert.Equal("http://localhost:8080/x", options.Address);
            // "1280x720,1,0" becomes width 1280, height 720, windowed true from 1 and maximized
            // false from 0.
            Assert.Equal(new Dictionary<string, object> { { "width", 1280 }, { "height", 720 }, { "windowed", true }, { "maximized", false } }, options.Start);
            Assert.Equal("http://127.0.0.1:9/u.zip", options.UpdateFrom);
            Assert.Equal(new string('a', 64), options.UpdateSha);
            Assert.Equal("pipe-", DiscordPresence.PipeName);
            Assert.EndsWith("r.json", options.SelfTest);
            Assert.EndsWith("s.png", options.Shot);

            // "--game" is absent, so Launcher stays true. Both "--url" values are refused, so
            // Address falls back to Program.GameAddress.
            var refused = Options.Parse(new[]
            {
                "--profile=a b", "--url=https://localhost/", "--url=http://example.com/", "--start=12x7,1,0",
                "--update-from=http://10.0.0.1/u.zip", "--update-sha=ABC", "--self-test=",
            });
            Assert.True(refused.Launcher);
            Assert.Equal("default", refused.Profile);
            Assert.Equal(Program.GameAddress, refused.Address);
            Assert.Null(refused.Start);
            Assert.Null(refused.UpdateFrom);
            Assert.Null(refused.UpdateSha);
            Assert.Null(refused.SelfTest);
        }

        [Fact]
        public void Texts_GivesTheKeyWithItsArgumentAndAMissingKeyAsItself()
        {
            // The argument "boom" is placed into the START_FAILED text.
            Assert.Equal("Ralvalio could not start: boom", Texts.Get("START_FAILED", "boom"));
            Assert.Equal("The game cannot be reached", Texts.Get("UNREACHABLE_TITLE"));
            // An unknown key comes back unchanged.
            Assert.Equal("NO_SUCH_KEY", Texts.Get("NO_SUCH_KEY"));
        }

        [Fact]
        public void OnlyTheUpdateServerOrALocalSiteWhileTheGameIsLocalIsAllowed()
        {
            Assert.True(Updater.Allowed("https://ralvalio.example/download/r.zip", "https://play.ralvalio.example/"));
            // This has the same host as the allowed address but a different path, and it is
            // refused.
            Assert.False(Updater.Allowed("https://ralvalio.example/other/r.zip", "https://play.ralvalio.example/"));
            Assert.True(Updater.Allowed("http://127.0.0.1:9/r.zip", "http://localhost:8080/"));
            // A local update source is accepted only while the game address is also local.
            Assert.False(Updater.Allowed("http://127.0.0.1:9/r.zip", "https://play.ralvalio.example/"));
            Assert.False(Updater.Allowed("https://127.0.0.1:9/r.zip", "http://localhost:8080/"));
        }
    }
}
