/*
 * Groups the classes marked [Collection("Game")] into one collection, and checks the mod's start
 * in a single game process. The checks cover loading, the See Together portal, the name screen, a
 * saved name and the mod's own UI run.
 */
using Xunit;

namespace Tests
{
    /// <summary>
    /// DisableParallelization keeps this collection's tests from running alongside any other tests.
    /// </summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection
    {
    }

    // The start: the stand-in game loads the mod; the portal, the name screen and
    // the room music, one player.
    [Collection("Game")]
    public sealed class StartTests
    {
        [Fact]
        public void LoadsAndUnloadsThroughUnityModManager()
        {
            // NewPrefsFile gives each game its own prefs file, so no saved name carries over from
            // elsewhere.
            using (GameProcess game = new GameProcess(GameProcess.NewPrefsFile()))
            {
                game.WaitFor("Room system initialized");
                game.WaitFor("Adofai See Together loaded.");
                game.Quit();
                Assert.DoesNotContain("[Error]", game.Log);
                Assert.DoesNotContain("Exception", game.Log);
            }
        }

        [Fact]
        public void PortalOpensTheNameScreenAndTheRoomMusicPlays()
        {
            using (GameProcess game = new GameProcess(GameProcess.NewPrefsFile()))
            {
                game.WaitFor("Replaced the former Continue portal in place with See Together.");
                game.Send("step AdofaiSeeTogether_PortalTile");
                game.WaitFor("Loaded ADOFAI room music catalog");
                // The log line reads "Room music: <track>."; the track is cut out and its trailing
                // period dropped. The screen shows it upper-cased, with spaces for underscores.
                string playing = game.WaitFor("Room music: ").Split("Room music: ")[1].TrimEnd('.');
                string screen = game.Screen();
                Assert.Contains("YOUR PLAYER NAME", screen);
                Assert.Contains(playing.Replace('_', ' ').ToUpperInvariant(), screen);

                game.Send("click >");
                string next = game.WaitFor("Room music: ").Split("Room music: ")[1].TrimEnd('.');
                Assert.NotEqual(playing, next);

                // X closes the name screen, and the player stays on the spawn floor Floor_0_0.
                game.Send("click X");
                game.Send("where");
                Assert.Contains("floor=Floor_0_0", game.WaitFor("[ADOFAI] scene="));
                Assert.DoesNotContain("YOUR PLAYER NAME", game.Screen());
                game.Quit();
            }
        }

        [Fact]
        public void NameScreenRefusesAnEmptyNameAndRemembersASavedOne()
        {
            // Both launches share one prefs file, so the name saved by the first is there for the
            // second.
            string prefs = GameProcess.NewPrefsFile();
            using (GameProcess game = new GameProcess(prefs))
            {
                game.WaitFor("Replaced the former Continue portal");
                game.Send("step AdofaiSeeTogether_PortalTile");
                game.Send("wait 0.2");
                game.Send("click Save");
                Assert.Contains("Enter a display name.", game.Screen());
                game.Send("type Display name = Alice");
                // The checkbox asks for the name to be kept; saving then goes on to the room
                // browser.
                game.Send("click Save name for future sessions");
                game.Send("click Save");
                Assert.Contains("ADOFAI SERVERS", game.Screen());
                game.Quit();
            }
            using (GameProcess game = new GameProcess(prefs))
            {
                game.WaitFor("Replaced the former Continue portal");
                // The second launch skips the name screen and opens the browser straight from the
                // portal.
                game.Send("step AdofaiSeeTogether_PortalTile");
                game.Send("wait 0.2");
                string screen = game.Screen();
                Assert.Contains("ADOFAI SERVERS", screen);
                Assert.DoesNotContain("YOUR PLAYER NAME", screen);
                game.Quit();
            }
        }

        [Fact]
        public void AutomaticRoomUiRunCompletes()
        {
            using (GameProcess game = new GameProcess(GameProcess.NewPrefsFile(), "--ast-room-ui-test"))
            {
                // The mod's own UI run gets up to 120 s to log its finish line.
                game.WaitFor("Automatic room UI, physical portal re-entry, and portal layout test completed.", 120);
                Assert.DoesNotContain("[Error]", game.Log);
                game.Quit();
            }
        }
    }
}
