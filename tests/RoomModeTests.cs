/*
 * Exercises the room features in two ways. End-to-end tests go through InRoom, which starts two or
 * three game processes in the local room, sends them text commands and polls their rendered screen
 * or their "where" reply until the expected text appears. In-process tests build a
 * RoomSystemController with NewRoom or TagRoom, set its private fields through RoomAccess and call
 * its private methods directly. Floor turns a where reply into step coordinates, so one game can
 * walk up to another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using RealtimeHub;
using UnityEngine;
using UnityModManagerNet;
using Xunit;
using static Tests.RoomAccess;

namespace Tests
{
    // Room screens, rules and modes: the jobs in copies of the game, the rules in-process.
    [Collection("Game")]
    public sealed class RoomModeTests
    {
        /// <summary>
        /// Stepping onto this floor opens the room's ready screen, where the host sees each player
        /// with [Transfer] and [Kick].
        /// </summary>
        private const string SettingsTile = "AdofaiSeeTogether_Floor_14_1";
        /// <summary>
        /// Prefix of the room station's floor names in a where reply; Floor parses the x_y that
        /// follows it.
        /// </summary>
        private const string Station = "floor=AdofaiSeeTogether_Floor_";
        /// <summary>
        /// Game i gets Flags[i], so InRoom takes at most three players, and games[0] plays the
        /// host.
        /// </summary>
        private static readonly string[] Flags = { "--ast-room-local-host", "--ast-room-local-join", "--ast-room-local-join3" };

        [Fact]
        public void ReadyScreenKicksRestartsTransfersAndLeaves()
        {
            InRoom(3, games =>
            {
                GameProcess host = games[0];
                host.Send("step " + SettingsTile);
                Assert.Contains("Player 3\n  READY\n  [Transfer]\n  [Kick]", WaitForScreen(host, "[Kick]"));

                // "#2" picks the second control labelled Kick; the lines after it check that this
                // removes the third game.
                host.Send("click Kick #2");
                games[2].WaitFor("Leaving room: The host removed you from the room.");
                WaitForScreen(games[2], "ADOFAI SERVERS");
                Assert.DoesNotContain("Exception", games[2].Log);
                // The host's list drops Player 3, and the count falls from 3/3 to 2/3.
                Assert.DoesNotContain("Player 3", WaitForScreen(host, "2/3 PLAYERS"));

                // Ending the match sends members back to waiting; starting again puts them on the
                // spawn floor Floor_0_0.
                host.Send("click END MATCH");
                WaitForScreen(games[1], "WAITING FOR HOST");
                host.Send("click START GAME");
                WaitForScreen(games[1], "Local Test Room  |  Standard  |  2/3");
                WaitForWhere(games[1], "floor=Floor_0_0");

                // The portal tiles ignore a second step within 0.75 s.
                host.Send("wait 1");
                host.Send("step " + SettingsTile);
                WaitForScreen(host, "[Transfer]");
                host.Send("click Transfer");
                // Transfer passes the host role to the second game, whose own screen now carries
                // the host controls.
                string member = WaitForScreen(games[1], "Player 2\n  HOST");
                Assert.Contains("[Kick]", member);
                Assert.Contains("[END MATCH]", member);
                Assert.Contains("MATCH IN PROGRESS", WaitForScreen(host, "Player 1\n  YOU"));

                host.Send("click LEAVE ROOM");
                host.WaitFor("Leaving room: Returned to room browser.");
                WaitForScreen(host, "ADOFAI SERVERS");
            });
        }

        [Fact]
        public void HostSettingsReachMembersAndTheToolbarOpensTheScreens()
        {
            InRoom(2, games =>
            {
                GameProcess host = games[0];
                host.Send("click Settings");
                WaitForScreen(host, "ROOM SETTINGS");
                // "type Label = value" fills the text field that has that label.
                host.Send("type Room name = Night Room");
                host.Send("click Follow Host's Level");
                host.Send("click Death Link");
                host.Send("click Tile Occupancy");
                host.Send("click Tag");
                host.Send("click Save Changes");
                // The header reads name, mode and player count, so once the settings are saved the
                // new name and the Tag mode are in effect.
                WaitForScreen(host, "Night Room  |  Tag  |  2/3");
                host.Send("click Tag Setup");
                WaitForScreen(host, "TAG MATCH");

                WaitForScreen(games[1], "Night Room  |  Tag  |  2/3");
                games[1].Send("step " + SettingsTile);
                WaitForScreen(games[1], "FOLLOW HOST    DEATH LINK    TILE OCCUPANCY");
                games[1].Send("click X");
                games[1].Send("click Settings");
                // A member's Settings opens its own player settings, without the host-only game
                // mode choice.
                Assert.DoesNotContain("GAME MODE", WaitForScreen(games[1], "PLAYER SETTINGS"));
                games[1].Send("type Display name = Bob");
                games[1].Send("click Save Changes");
                host.Send("click Back to Room");
                Assert.Contains("Bob\n  READY", WaitForScreen(host, "Bob"));
            });
        }

        [Fact]
        public void MembersFollowTheHostIntoItsLevel()
        {
            InRoom(2, games =>
            {
                // Only the host enters the level; with Follow Host's Level on, the member's game
                // loads scnGame by itself.
                SetRules(games[0], "Follow Host's Level");
                games[0].Send("enter 2-X");
                WaitForWhere(games[1], "scene=scnGame");
            });
        }

        [Fact]
        public void DeathLinkKillsThePlayerInTheSameLevel()
        {
            InRoom(2, games =>
            {
                // Both games play 2-X; when the member dies there, the host's game must reach Fail
                // as well.
                SetRules(games[0], "Death Link");
                games[0].Send("enter 2-X");
                games[1].Send("enter 2-X");
                WaitForWhere(games[0], "state=PlayerControl");
                WaitForWhere(games[1], "state=PlayerControl");
                Thread.Sleep(1000);
                games[1].Send("die");
                WaitForWhere(games[0], "state=Fail");
            });
        }

        [Fact]
        public void TileOccupancyMovesThePlayerBack()
        {
            InRoom(2, games =>
            {
                SetRules(games[0], "Tile Occupancy");
                // The member stands on floor 15 0. The host steps to 14 0 and then onto 15 0,
                // which is taken.
                games[1].Send("step 15 0");
                games[0].Send("step 14 0");
                Thread.Sleep(1000);
                games[0].Send("step 15 0");
                Thread.Sleep(500);
                // Tile Occupancy puts the host back on 14_0 rather than letting it share 15_0.
                WaitForWhere(games[0], Station + "14_0");
            });
        }

        [Fact]
        public void CompetitiveCountsEachLevelOnceByItsDifficulty()
        {
            InRoom(2, games =>
            {
                GameProcess host = games[0];
                SetRules(host, "Competitive");
                WaitForScreen(games[1], "COMPETITIVE   |   0 POINTS");
                // 2-X twice counts once; 3-X after it counts too.
                foreach (string level in new[] { "2-X", "2-X", "3-X" })
                {
                    games[1].Send("enter " + level);
                    games[1].Send("wait 0.5");
                    games[1].Send("win");
                    games[1].Send("wait 0.5");
                    games[1].Send("hub");
                }
                // Each completion scores the level's difficulty: 2-X gives 2 and 3-X gives 3, so
                // the member totals 5. The log writes the level in lower case.
                host.WaitFor("Competitive score: Player 2 completed 2-x for 2 points.");
                host.WaitFor("Competitive score: Player 2 completed 3-x for 3 points.");
                WaitForScreen(games[1], "COMPETITIVE   |   5 POINTS");
                host.Send("enter 12-X");
                host.Send("wait 0.5");
                host.Send("win");
                host.WaitFor("Competitive score: Player 1 completed 12-x for 7 points.");
                // A single log match shows that the second 2-X win scored nothing.
                Assert.Single(Regex.Matches(host.Log, "Player 2 completed 2-x"));
                WaitForScreen(host, "COMPETITIVE   |   7 POINTS");
            });
        }

        [Fact]
        public void EliminationTagRoundSendsRunnersToTheCageAndEnds()
        {
            InRoom(3, games =>
            {
                GameProcess host = games[0];
                host.Send("step " + SettingsTile);
                WaitForScreen(host, "[SETTINGS]");
                // The host picks Tag in the settings, ends the running match and opens the tag
                // setup.
                host.Send("click SETTINGS");
                host.Send("click Tag");
                host.Send("click Save Changes");
                host.Send("click END MATCH");
                host.Send("click SET UP TAG");
                string setup = WaitForScreen(host, "TAG MATCH");
                Assert.Contains("[Elimination]", setup);
                Assert.Equal(3, Regex.Matches(setup, @"\[RUNNER\]").Count);
                host.Send("click Elimination");
                host.Send("click RUNNER");
                host.Send("click START GAME");

                WaitForScreen(games[1], "STARTS IN");
                string[] at = new string[3];
                for (int i = 0; i < 3; i++)
                {
                    at[i] = WaitForWhere(games[i], Station);
                }
                Assert.Equal(3, new HashSet<string> { Floor(at[0], 0), Floor(at[1], 0), Floor(at[2], 0) }.Count);
                WaitForScreen(host, "GO!");

                // Floor with dx -1 gives the floor one x below Player 2's start; stepping there
                // tags Player 2, who is eliminated.
                host.Send("step " + Floor(at[1], -1));
                Assert.Contains("OUT", WaitForScreen(games[1], "Player 2 was eliminated."));
                // The eliminated player is moved to a cage floor away from its start.
                string cage = Floor(WaitForWhere(games[1], Station), 0);
                Assert.NotEqual(Floor(at[1], 0), cage);
                // A step back to its start floor leaves it in the cage. Floor gives "x y" while
                // the where reply uses x_y, hence the Replace.
                games[1].Send("step " + Floor(at[1], 0));
                Thread.Sleep(500);
                WaitForWhere(games[1], Station + cage.Replace(' ', '_'));

                // Tagging Player 3 the same way leaves no runners, so the round ends with the
                // taggers winning.
                host.Send("step " + Floor(at[2], -1));
                WaitForScreen(games[2], "Taggers win.");
                WaitForScreen(games[1], "WAITING FOR HOST", 10);
                WaitForScreen(host, "SET UP TAG");
            });
        }

        [Fact]
        public void AllModesRunCompletes()
        {
            InRoom(3, games =>
            {
                // With an extra flag, InRoom skips its join wait, so this only waits, up to 90 s,
                // for the host's log line announcing the full run.
                games[0].WaitFor("Automatic Standard, Competitive, Normal Tag, Infection, and Elimination test completed.", 90);
            }, "--ast-all-modes-test");
        }

        [Fact]
        public void TagTestRunCompletes()
        {
            InRoom(3, games =>
            {
                for (int i = 0; i < 3; i++)
                {
                    games[i].WaitFor("Automatic Tag running screenshot", 60);
                }
            }, "--ast-room-tag-test");
        }

        [Fact]
        public void SettingsNormalizeAndSurviveThePacket()
        {
            // A public lobby forces the name "Lobby", 100 players and no password; a blank name
            // becomes "My ADOFAI Room", and a password hash is trimmed.
            RoomSettings lobby = new RoomSettings { Name = " ", MaxPlayers = 4, PasswordHash = "x", IsPublicLobby = true };
            RoomSettings empty = new RoomSettings { Name = " ", PasswordHash = " abc " };
            lobby.Normalize();
            empty.Normalize();
            Assert.Equal(new object[] { "Lobby", 100, "", "My ADOFAI Room", "abc" }, new object[] { lobby.Name, lobby.MaxPlayers, lobby.PasswordHash, empty.Name, empty.PasswordHash });

            // ReadSettings normalizes what it reads.
            RoomSettings sent = new RoomSettings { Name = " Night\nRoom " + new string('x', 60), MaxPlayers = 500, FollowHostLevel = true, TileOccupancy = true, Mode = RoomMode.Tag, TagMode = TagMode.Elimination, RoundMinutes = 0, RandomTaggers = 200 };
            MemoryStream stream = new MemoryStream();
            // A null room reaches the static WriteSettings and ReadSettings; the stream is rewound
            // between the two calls.
            Invoke(null, "WriteSettings", new BinaryWriter(stream), sent);
            stream.Position = 0;
            RoomSettings read = (RoomSettings)Invoke(null, "ReadSettings", new BinaryReader(stream));
            // In the settings read back, the leading space is trimmed, the newline becomes a space
            // and the name is cut to 48 characters (11 + 37 x). 500 players become 100, 0 minutes
            // becomes 1 and 200 random taggers become 99.
            Assert.Equal(new object[] { "Night Room " + new string('x', 37), 100, true, false, true, RoomMode.Tag, TagMode.Elimination, 1, 99 },
                new object[] { read.Name, read.MaxPlayers, read.FollowHostLevel, read.DeathLink, read.TileOccupancy, read.Mode, read.TagMode, read.RoundMinutes, read.RandomTaggers });
        }

        [Fact]
        public void PlatePointsFollowWorldDataThenTheTableAndTheBoardRanksThem()
        {
            // WorldData knows worlds 1-6 and XF; 12 and XO come from the built-in table.
            string[] levels = { "2-X", "level:6-x", "12-X", "XO", "unknown" };
            // "level:6-x" shows that a prefix and lower case are accepted, and an unknown level
            // scores 1.
            int[] points = { 2, 4, 7, 9, 1 };
            for (int i = 0; i < levels.Length; i++)
            {
                Assert.Equal(points[i], Invoke(null, "GetPlateDifficulty", levels[i]));
            }

            // A host room in Competitive mode gets a hub that is flagged Built and whose board is
            // a plain TextMesh, so the board text can be read after scoring.
            RoomSystemController room = NewRoom(true);
            Set(room, "roomActive", true);
            Get<RoomSettings>(room, "settings").Mode = RoomMode.Competitive;
            RoomHubBuilder hub = new RoomHubBuilder(new UnityModManager.ModEntry.ModLogger("Test"));
            TextMesh board = new GameObject("Board").AddComponent<TextMesh>();
            typeof(RoomHubBuilder).GetField("boardText", All).SetValue(hub, board);
            typeof(RoomHubBuilder).GetProperty("Built").SetValue(hub, true);
            Set(room, "hub", hub);
            // Player 1 earns 3 for 3-X and Player 2 earns 7 for 12-X; Player 3 earns nothing.
            Invoke(room, "AwardCompetitiveScore", 1UL, "3-X");
            Invoke(room, "AwardCompetitiveScore", 2UL, "12-X");
            // Ranked by points: Player 2 first with 7, then Player 1 with 3, then Player 3 with 0.
            Assert.Matches("COMPETITIVE LEADERBOARD[^\n]*\n\n[^\n]*1  Player 2 +7[^\n]*\n[^\n]*2  Player 1 +3[^\n]*\n[^\n]*3  Player 3 +0", board.text);
        }

        [Fact]
        public void TagContactRulesAndTheRoundsEnd()
        {
            scrController.instance = null;
            // Player 2 at 0.8 is within reach, and Player 3 at 10 stays out of it in every mode.
            RoomSystemController normal = TagRoom(TagMode.Normal, 10f);
            // In Normal mode the tag passes from Player 1 to Player 2, and the second tick doesn't
            // move it again.
            Invoke(normal, "TickTagHost");
            Invoke(normal, "TickTagHost");
            Assert.Equal(new[] { false, true, false }, Roles(normal));
            Assert.Equal("Player 2 is now the tagger.", Get<string>(normal, "tagAnnouncement"));

            RoomSystemController infection = TagRoom(TagMode.Infection, 10f);
            // In Infection a tagged runner becomes a tagger too; the round ends once Player 3,
            // placed at 0.2, is tagged as well.
            Invoke(infection, "TickTagHost");
            Assert.Equal(new[] { true, true, false }, Roles(infection));
            Assert.True(Get<bool>(infection, "tagRoundRunning"));
            Place(infection, 3UL, 0.2f);
            Invoke(infection, "TickTagHost");
            Assert.False(Get<bool>(infection, "tagRoundRunning"));
            Assert.Equal("Taggers win.", Get<string>(infection, "tagAnnouncement"));

            RoomSystemController elimination = TagRoom(TagMode.Elimination, 10f);
            // In Elimination the tagged Player 2 is eliminated and doesn't join the taggers.
            Invoke(elimination, "TickTagHost");
            Assert.True(Peers(elimination)[2UL].Eliminated);
            Assert.Equal(new[] { true, false, false }, Roles(elimination));
            // Setting the end a second in the past makes UpdateRoomRules end the round, and Player
            // 3, the runner still in, wins.
            Set(elimination, "tagRoundEndsAt", Time.unscaledTime - 1f);
            Invoke(elimination, "UpdateRoomRules");
            Assert.Equal("Runners win: Player 3", Get<string>(elimination, "tagAnnouncement"));
        }

        [Fact]
        public void DeathLinkDeathIsNotSentBack()
        {
            // Builds a level so that scrController.instance and its player exist for the death
            // checks.
            GameWorld.BuildLevel("2-X");
            RoomSystemController room = NewRoom(false);
            Set(room, "roomActive", true);
            Get<RoomSettings>(room, "settings").DeathLink = true;
            // Two loopback sockets on OS-chosen ports: the room sends through socket, and others
            // is its only local peer endpoint.
            using (UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient others = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Set(room, "localSocket", socket);
                Get<List<IPEndPoint>>(room, "localPeerEndpoints").Add((IPEndPoint)others.Client.LocalEndPoint);
                Invoke(room, "PollGameEvents");
                Invoke(room, "ApplyRemoteDeath", "Player 1");
                Assert.Equal(States.Fail, scrController.instance.currentState);
                // A poll after the linked death must not echo it back: 200 ms later, nothing has
                // reached others.
                Invoke(room, "PollGameEvents");
                Thread.Sleep(200);
                Assert.Equal(0, others.Available);

                // Past the 2 s window the player's own death goes out.
                Time.now += 3f;
                // The player is back in play, and UpdateRoomRules and a poll run before its own
                // Die, so the next poll sees a new death.
                scrController.instance.currentState = States.PlayerControl;
                Invoke(room, "UpdateRoomRules");
                Invoke(room, "PollGameEvents");
                scrController.instance.playerOne.Die(false, false, "", false);
                Invoke(room, "PollGameEvents");
                Thread.Sleep(200);
                Assert.True(others.Available > 0);
            }
        }

        [Fact]
        public void KickOrTransferOfANonMemberIsIgnored()
        {
            RoomSystemController room = NewRoom(true);
            Set(room, "status", "In room.");
            // Id 7 isn't a peer, so neither call changes the host flag, the two peers or the
            // status text.
            Invoke(room, "KickMember", 7UL);
            Invoke(room, "TransferHostTo", 7UL);
            Assert.True(Get<bool>(room, "isHost"));
            Assert.Equal(2, Peers(room).Count);
            Assert.Equal("In room.", Get<string>(room, "status"));
        }

        // An unstarted local room with Players 2 and 3 as peers.
        private static RoomSystemController NewRoom(bool host)
        {
            // The controller is added as a component, then its private fields are set directly,
            // and peers 2 and 3 go into its own dictionary.
            RoomSystemController room = new GameObject("Room").AddComponent<RoomSystemController>();
            Set(room, "logger", new UnityModManager.ModEntry.ModLogger("Test"));
            Set(room, "isLocalRoom", true);
            Set(room, "localRole", host ? LocalLinkRole.Player1 : LocalLinkRole.Player2);
            Set(room, "isHost", host);
            Set(room, "displayName", host ? "Player 1" : "Player 2");
            Peers(room)[2UL] = new RoomPeer { Id = 2UL, Name = "Player 2" };
            Peers(room)[3UL] = new RoomPeer { Id = 3UL, Name = "Player 3" };
            return room;
        }

        // Player 1 tags, Player 2 stands within reach and Player 3 at the given distance.
        private static RoomSystemController TagRoom(TagMode mode, float third)
        {
            RoomSystemController room = NewRoom(true);
            RoomSettings settings = Get<RoomSettings>(room, "settings");
            settings.Mode = RoomMode.Tag;
            settings.TagMode = mode;
            Dictionary<ulong, bool> roles = Get<Dictionary<ulong, bool>>(room, "tagAssignments");
            roles[1UL] = true;
            roles[2UL] = false;
            roles[3UL] = false;
            Place(room, 2UL, 0.8f);
            Place(room, 3UL, third);
            Set(room, "tagRoundRunning", true);
            Set(room, "tagRoundEndsAt", Time.unscaledTime + 60f);
            return room;
        }

        private static void Place(RoomSystemController room, ulong id, float x)
        {
            RoomPeer peer = Peers(room)[id];
            // Valid and InWorld are set, and both Red and Blue sit at (x, 0, 0).
            peer.Snapshot = new RemoteSnapshot { Valid = true, InWorld = true };
            peer.Snapshot.Red.Position = peer.Snapshot.Blue.Position = new Vector3(x, 0f, 0f);
        }

        private static bool[] Roles(RoomSystemController room)
        {
            Dictionary<ulong, bool> roles = Get<Dictionary<ulong, bool>>(room, "tagAssignments");
            return new[] { roles[1UL], roles[2UL], roles[3UL] };
        }

        // Copies of the game in the local room; without extra flags, once all count each other.
        private static void InRoom(int players, Action<GameProcess[]> job, string extra = null)
        {
            // The finally disposes every game started, even when a later start or the job fails;
            // slots never filled stay null and are skipped.
            GameProcess[] games = new GameProcess[players];
            try
            {
                for (int i = 0; i < players; i++)
                {
                    // Each game gets a new prefs file, and the extra flag, if any, follows its
                    // room flag.
                    games[i] = new GameProcess(GameProcess.NewPrefsFile(), extra == null ? new[] { Flags[i] } : new[] { Flags[i], extra });
                }
                for (int i = 0; extra == null && i < players; i++)
                {
                    games[i].WaitFor("Built the single-line approach", 30);
                    WaitForScreen(games[i], "|  " + players + "/3");
                }
                job(games);
            }
            finally
            {
                foreach (GameProcess game in games)
                {
                    if (game != null)
                    {
                        game.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the host's settings, clicks the named rule and saves, then reads the screen and
        /// pauses half a second before the caller goes on.
        /// </summary>
        private static void SetRules(GameProcess host, string rule)
        {
            host.Send("click Settings");
            host.Send("click " + rule);
            host.Send("click Save Changes");
            host.Screen();
            Thread.Sleep(500);
        }

        private static string WaitForScreen(GameProcess game, string text, double seconds = 15)
        {
            // Polls every 250 ms until the screen contains text. The deadline is checked only
            // after a miss, and the failure message carries the last screen.
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            string screen = game.Screen();
            while (!screen.Contains(text))
            {
                Assert.True(DateTime.UtcNow < until, "No \"" + text + "\" on the screen:\n" + screen);
                Thread.Sleep(250);
                screen = game.Screen();
            }
            return screen;
        }

        private static string WaitForWhere(GameProcess game, string text, double seconds = 15)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                // Each round sends "where", waits for the "[ADOFAI] scene=" reply line and then
                // checks that line for text.
                game.Send("where");
                string where = game.WaitFor("[ADOFAI] scene=");
                if (where.Contains(text))
                {
                    return where;
                }
                Assert.True(DateTime.UtcNow < until, "Not \"" + text + "\": " + where);
                Thread.Sleep(250);
            }
        }

        // "x y" of the station floor in a where line, moved dx along x.
        private static string Floor(string where, int dx)
        {
            // For "floor=AdofaiSeeTogether_Floor_14_0" and dx -1 this gives "13 0"; only x moves,
            // and y is kept as text.
            Match match = Regex.Match(where, Station + @"(-?\d+)_(-?\d+)");
            return (int.Parse(match.Groups[1].Value) + dx) + " " + match.Groups[2].Value;
        }
    }
}
