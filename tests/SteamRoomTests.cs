/*
 * Checks Steam rooms in two ways. Several tests load the mod into this process with LoadMod and
 * drive its GUI through GuiRecorder's queued clicks and typing; they step frames with Run and read
 * back the last GUI pass as the screen. Two tests start a separate game process instead.
 * OtherUsersRoom makes lobbies through SteamMatchmaking and hands them to OtherUser in Registry,
 * so the browser sees rooms made by someone else. After each test, xUnit calls Dispose on that
 * test's own instance, which unloads a loaded mod, restores LocalUser.Ready and clears Registry's
 * lobbies.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RealtimeHub;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityModManagerNet;
using Xunit;
using static Tests.RoomAccess;

namespace Tests
{
    // Steam rooms and the older 1:1 Steam link. Another user's room can't come from another
    // process (one Steam user a process): tests that need one run the mod here, then unload it.
    [Collection("Game")]
    public sealed class SteamRoomTests : IDisposable
    {
        /// <summary>
        /// A Steam ID other than the local user's, used as the owner of other users' rooms and as a
        /// valid ID to join.
        /// </summary>
        private const ulong OtherUser = 76561198000000002UL;
        /// <summary>
        /// What HashPassword returns for "open sesame", as
        /// HashPasswordAndSlowEqualsMatchOnlyTheSamePassword checks.
        /// </summary>
        private const string OpenSesameHash = "4d2dd02512f6a5c3f3ef092cac9759575e6e753e7f83aebed68e6b47e25f47f9";
        /// <summary>
        /// Set only by LoadMod; it stays null for tests that never load the mod, and Dispose then
        /// skips the unload.
        /// </summary>
        private UnityModManager.ModEntry entry;

        static SteamRoomTests()
        {
            // A static constructor runs once, before the first test of the class, so the variable
            // holds one fresh prefs path for the whole class.
            Environment.SetEnvironmentVariable("AST_PLAYERPREFS", GameProcess.NewPrefsFile());
        }

        [Fact]
        public async Task CreateRoomOpensTheReadyScreenAndAdvertisesTheSettings()
        {
            OpenBrowser();
            Click("CREATE ROOM");
            TypeInto("Room name", "Fire Room");
            TypeInto("Password (optional)", "open sesame");
            TypeInto("Maximum players", "5");
            Click("Death Link");
            Click("Tile Occupancy");
            Click("Tag");
            Click("Infection");
            TypeInto("Minutes (1-999)", "7");
            // The second CREATE ROOM is the form's submit button; the first one opened the form.
            string screen = Click("CREATE ROOM", 2);
            Assert.Contains("PARTY ROOM\nFire Room\nTAG\n1/5 PLAYERS\nPASSWORD ROOM\nDEATH LINK    TILE OCCUPANCY", screen);
            Assert.DoesNotContain("open sesame", screen);
            Assert.Contains("Password\nopen sesame\n[Hide]", Click("Reveal"));

            Lobby lobby = (await SteamMatchmaking.LobbyList.WithKeyValue("ast_name", "Fire Room").RequestAsync())[0];
            Assert.Equal(5, lobby.MaxMembers);
            // Key and value pairs are read two at a time. Here Tag is mode 2 and Infection is tag
            // mode 1, and the password goes out only as its hash.
            string[] expected = { "ast_mod", "see-together", "ast_protocol", "12", "ast_mode", "2", "ast_tagmode", "1", "ast_minutes", "7",
                "ast_follow", "0", "ast_death", "1", "ast_tile", "1", "ast_lobby", "0", "ast_locked", "1", "ast_pass", OpenSesameHash };
            for (int i = 0; i < expected.Length; i += 2)
            {
                Assert.Equal(expected[i + 1], lobby.GetData(expected[i]));
            }
        }

        [Fact]
        public void LobbyAndRoomsListsTheMainLobbyFirstThenThisModsRoomsByName()
        {
            OtherUsersRoom(new RoomSettings { Name = "Zeta Room", Mode = RoomMode.Competitive, DeathLink = true });
            OtherUsersRoom(new RoomSettings { Name = "Lobby", IsPublicLobby = true });
            OtherUsersRoom(new RoomSettings { Name = "alpha room", Mode = RoomMode.Tag, FollowHostLevel = true });
            // These two differ by one key from what ApplyToLobby wrote, another mod id and
            // protocol 11, and must not be listed.
            OtherUsersRoom(new RoomSettings { Name = "Other Mod Room" }, "ast_mod", "other-mod");
            OtherUsersRoom(new RoomSettings { Name = "Old Room" }, "ast_protocol", "11");
            string screen = OpenBrowser();
            // The main lobby comes first, then rooms by name ignoring case, so "alpha room"
            // precedes "Zeta Room". Rooms show 1/8 and the main lobby 1/100.
            Assert.Contains("MAIN LOBBY\n1/100\nSTANDARD\n[ENTER]\nALPHA ROOM\n1/8\nTAG  |  FOLLOW HOST\n[JOIN]\n" +
                "ZETA ROOM\n1/8\nCOMPETITIVE  |  DEATH LINK\n[JOIN]\n[SETTINGS]", screen);
            Assert.DoesNotContain("OTHER MOD ROOM", screen);
            Assert.DoesNotContain("OLD ROOM", screen);

            OtherUsersRoom(new RoomSettings { Name = "Middle Room" });
            // A room made after the first listing appears after REFRESH, placed after ALPHA ROOM
            // by name.
            Assert.Contains("ALPHA ROOM\n1/8\nTAG  |  FOLLOW HOST\n[JOIN]\nMIDDLE ROOM", Click("REFRESH"));
        }

        [Fact]
        public async Task JoinChecksThePasswordAndEnterOpensTheMainLobby()
        {
            Lobby lobby = OtherUsersRoom(new RoomSettings { Name = "Locked Room", PasswordHash = OpenSesameHash });
            OtherUsersRoom(new RoomSettings { IsPublicLobby = true });
            OpenBrowser();
            // A wrong password ("open sesame!") is refused, and the room's member count stays at
            // 1.
            TypeInto("PASSWORD", "open sesame!");
            Assert.Contains("That room password is incorrect.", Click("JOIN"));
            Assert.Equal(1, lobby.MemberCount);
            Assert.Contains("MAIN LOBBY\nLobby\nSTANDARD\n2/100 PLAYERS", Click("ENTER"));
            Click("LEAVE ROOM");

            // After the main lobby, CREATE ROOM still makes a party room from the form.
            Click("CREATE ROOM");
            TypeInto("Room name", "Alice Room");
            Assert.Contains("PARTY ROOM\nAlice Room\nSTANDARD", Click("CREATE ROOM", 2));
            Lobby created = (await SteamMatchmaking.LobbyList.WithKeyValue("ast_name", "Alice Room").RequestAsync())[0];
            // ast_lobby "0" marks it as a party room, not the main lobby.
            Assert.Equal("0", created.GetData("ast_lobby"));
            Click("LEAVE ROOM");

            TypeInto("PASSWORD", "open sesame");
            // The right password joins: the room counts 2/8, and the joiner waits for the host.
            string screen = Click("JOIN");
            Assert.Contains("PARTY ROOM\nLocked Room\nSTANDARD\n2/8 PLAYERS\nPASSWORD ROOM", screen);
            Assert.Contains("WAITING FOR HOST", screen);
            Assert.Equal(2, lobby.MemberCount);
        }

        [Fact]
        public void WithoutSteamCreateRoomAndRefreshSaySteamIsNotReady()
        {
            const string notReady = "Steam is not ready. Launch ADOFAI through Steam.";
            Dictionary<string, string> steamOff = new Dictionary<string, string> { { "AST_STEAM_OFF", "1" } };
            // AST_STEAM_OFF in the game process's environment makes Steam unavailable, so both
            // REFRESH and the form's CREATE ROOM show the not-ready message.
            using (GameProcess game = new GameProcess(steamOff, GameProcess.NewPrefsFile()))
            {
                NameAndBrowse(game);
                game.Send("click REFRESH");
                Assert.Contains(notReady + "\n  MAIN LOBBY", game.Screen());
                game.Send("click CREATE ROOM");
                game.Send("wait 0.3");
                game.Send("click CREATE ROOM #2");
                game.Send("wait 0.3");
                Assert.Contains("[SETTINGS]\n  " + notReady + "\n  [CREATE ROOM]", game.Screen());
                game.Quit();
            }
        }

        [Fact]
        public void StartGameMovesToTheIslandSpawnAndTheMainLobbyToTheStation()
        {
            using (GameProcess game = new GameProcess(GameProcess.NewPrefsFile()))
            {
                NameAndBrowse(game);
                game.Send("click CREATE ROOM");
                game.Send("wait 0.3");
                game.Send("click CREATE ROOM #2");
                game.WaitFor("Built the single-line approach, 18x18 station");
                game.Send("click START GAME");
                game.Send("where");
                // The trailing space makes the match exact, so a floor such as Floor_0_01 wouldn't
                // pass.
                Assert.Contains("floor=Floor_0_0 ", game.WaitFor("[ADOFAI] scene="));

                // Back through the portal, the host leaves its room, enters the main lobby and is
                // moved onto a station floor.
                game.Send("step AdofaiSeeTogether_PortalTile");
                game.Send("wait 0.3");
                game.Send("click LEAVE ROOM");
                game.Send("wait 0.3");
                game.Send("click ENTER");
                game.WaitFor("Entered Lobby as host.");
                game.Send("click ENTER MAIN LOBBY");
                game.Send("where");
                Assert.Contains("floor=AdofaiSeeTogether_Floor_", game.WaitFor("[ADOFAI] scene="));
                Assert.Contains("Lobby  |  Standard  |  1/100", game.Screen());
                game.Quit();
            }
        }

        [Fact]
        public void OlderSteamLinkHostsJoinsAndDisconnects()
        {
            LoadMod();
            RealtimeHubClient link = Resources.FindObjectsOfTypeAll<RealtimeHubClient>()[0];
            link.Host();
            Assert.Equal("Hosting. Give Player 2 your Steam ID.", link.Status);
            // Join refuses text that isn't a Steam ID, and the local user's own ID, but accepts
            // another user's ID.
            link.Join("player one");
            Assert.Equal("Enter Player 1's valid Steam ID.", link.Status);
            link.Join(SteamClient.SteamId.ToString());
            Assert.Equal("Enter Player 1's valid Steam ID.", link.Status);
            link.Join(OtherUser.ToString());
            Assert.Equal("Connecting to " + OtherUser + "...", link.Status);
            link.Disconnect("Player 1 left.");
            Assert.Equal("Player 1 left.", link.Status);

            // With Steam marked not ready, Host and Join both report it; Dispose sets Ready back.
            LocalUser.Ready = false;
            link.Host();
            Assert.Equal("Steam is not ready. Launch through Steam.", link.Status);
            link.Join(OtherUser.ToString());
            Assert.Equal("Steam is not ready. Launch through Steam.", link.Status);
        }

        [Fact]
        public async Task FromLobbyReadsAndClampsTheLobbyData()
        {
            // CreateLobbyAsync(4) makes a lobby for four; Value throws if the creation failed.
            Lobby lobby = (await SteamMatchmaking.CreateLobbyAsync(4)).Value;
            // The values are bad on purpose: a blank name, mode 9, tag mode "two", 5000 minutes,
            // 50 taggers, and "yes" where "1" means on.
            string[] data = { "ast_name", "  ", "ast_mode", "9", "ast_tagmode", "two", "ast_minutes", "5000", "ast_taggers", "50",
                "ast_follow", "1", "ast_death", "yes", "ast_pass", " abc " };
            for (int i = 0; i < data.Length; i += 2)
            {
                lobby.SetData(data[i], data[i + 1]);
            }
            // Mode 9 lands on Tag and the unreadable tag mode on Normal. Minutes cap at 999 and
            // taggers at 3, the player limit comes from the lobby's own size of 4, and only "1"
            // turns a flag on.
            RoomSettings room = RoomSettings.FromLobby(lobby);
            Assert.Equal("My ADOFAI Room", room.Name);
            Assert.Equal(RoomMode.Tag, room.Mode);
            Assert.Equal(TagMode.Normal, room.TagMode);
            Assert.Equal(999, room.RoundMinutes);
            Assert.Equal(3, room.RandomTaggers);
            Assert.Equal(4, room.MaxPlayers);
            Assert.True(room.FollowHostLevel);
            Assert.False(room.DeathLink);
            Assert.Equal("abc", room.PasswordHash);

            // Marking the lobby as the main lobby overrides its name, size and password.
            lobby.SetData("ast_lobby", "1");
            room = RoomSettings.FromLobby(lobby);
            Assert.Equal("Lobby", room.Name);
            Assert.Equal(100, room.MaxPlayers);
            Assert.Equal("", room.PasswordHash);
        }

        [Fact]
        public void HashPasswordAndSlowEqualsMatchOnlyTheSamePassword()
        {
            Assert.Equal(OpenSesameHash, Hash("open sesame"));
            Assert.Equal("", Hash(""));
            Assert.True(SlowEquals(Hash("open sesame"), OpenSesameHash));
            Assert.False(SlowEquals(Hash("Open sesame"), OpenSesameHash));
            // SlowEquals is exact: a change of case or an extra trailing character both fail, and
            // null compares equal to empty text.
            Assert.False(SlowEquals(OpenSesameHash + "\0", OpenSesameHash));
            Assert.True(SlowEquals(null, ""));
        }

        public void Dispose()
        {
            // Restores Steam readiness for the next test, since the older-link test turns it off.
            LocalUser.Ready = true;
            if (entry != null)
            {
                entry.OnUnload(entry);
            }
            // Registry's lobbies are cleared so that one test's rooms don't show in the next
            // test's browser.
            Registry.Lobbies.Clear();
        }

        private static string Hash(string password)
        {
            return (string)Invoke(null, "HashPassword", password);
        }

        private static bool SlowEquals(string left, string right)
        {
            return (bool)Invoke(null, "SlowEquals", left, right);
        }

        // A room another Steam user made, advertised by the mod's own RoomSettings; key and value change it first.
        private static Lobby OtherUsersRoom(RoomSettings room, string key = null, string value = null)
        {
            Lobby lobby = SteamMatchmaking.CreateLobbyAsync(room.MaxPlayers).Result.Value;
            lobby.SetPublic();
            // The mod writes its own keys first, so a key passed in replaces one of them.
            room.ApplyToLobby(lobby);
            if (key != null)
            {
                lobby.SetData(key, value);
            }
            // Passing ownership to OtherUser makes the lobby another user's room as far as the
            // local user is concerned.
            Registry.HandOver(lobby.Id, OtherUser);
            return lobby;
        }

        /// <summary>
        /// Waits for the portal, steps onto it and saves the name Alice, which opens the browser.
        /// </summary>
        private static void NameAndBrowse(GameProcess game)
        {
            game.WaitFor("Replaced the former Continue portal");
            game.Send("step AdofaiSeeTogether_PortalTile");
            game.Send("wait 0.2");
            game.Send("type Display name = Alice");
            game.Send("click Save");
            game.Send("wait 0.2");
        }

        private void LoadMod()
        {
            // Builds the hub scene the mod loads into, then loads the mod and runs half a second
            // of frames so it finishes starting.
            GameWorld.BuildHub();
            entry = new UnityModManager.ModEntry("RealtimeHub");
            Assert.True(Main.Load(entry));
            Run(0.5f);
        }

        // Loads the mod here and opens the portal's screens, then the room browser as Alice.
        private string OpenBrowser()
        {
            LoadMod();
            Resources.FindObjectsOfTypeAll<RoomSystemController>()[0].OpenRoomPortal();
            TypeInto("Display name", "Alice");
            return Click("Save");
        }

        private void TypeInto(string label, string text)
        {
            GuiRecorder.QueueType(label, text);
            Run(0.05f);
        }

        // Clicks the control and returns what the screen shows a moment later.
        private string Click(string name, int occurrence = 1)
        {
            GuiRecorder.QueueClick(name, occurrence);
            Run(0.3f);
            // The lines the GUI drew on its last pass, joined with newlines, are the screen text.
            return string.Join("\n", GuiRecorder.lastPass);
        }

        private void Run(float seconds)
        {
            // Fixed 1/60 s frames, about 18 for 0.3 s; each one ticks the world and the mod's
            // OnUpdate.
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                PlayerLoop.RunFrame(1f / 60f, () =>
                {
                    GameWorld.Tick();
                    entry.OnUpdate(entry, Time.unscaledDeltaTime);
                });
                // Pending input is dropped after every frame, so a queued click or type gets one
                // frame to find its control.
                GuiRecorder.ClearPending();
            }
        }
    }
}
