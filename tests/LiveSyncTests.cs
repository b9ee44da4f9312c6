/*
 * Checks live sync between copies of the game and the packet rules beneath it. The process tests
 * start two or three copies, wait for log lines, move planets with step, and read positions, label
 * spots and ghosts back through where. Expected label spots are computed with the camera model in
 * ScreenSpot and compared as "x,y" text. The in-process tests build a RoomSystemController acting
 * as Player 2, set its private fields and call ProcessPacket by reflection through the imported
 * RoomAccess helpers, and feed it byte packets built by StatePacket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using RealtimeHub;
using UnityEngine;
using UnityModManagerNet;
using Xunit;
using static Tests.RoomAccess;

namespace Tests
{
    // Live sync: the local three-window room and the older two-window link, each copy
    // its own process; then the packet rules both rest on, in-process.
    [Collection("Game")]
    public sealed class LiveSyncTests
    {
        /// <summary>
        /// The magic value each state packet starts with; StatePacket writes it by default, and the
        /// magic test adds one to it to get a foreign packet.
        /// </summary>
        private const uint Magic = 0x52545341;

        [Fact]
        public void LocalRoomFormsStreamsAndTheCameraFollowsOnTheStation()
        {
            using (GameProcess one = Room("--ast-room-local-host"))
            using (GameProcess two = Room("--ast-room-local-join"))
            using (GameProcess three = Room("--ast-room-local-join3"))
            {
                GameProcess[] games = { one, two, three };
                // Each copy must apply its own colours, then report a best stream rate of 95 to
                // 140 Hz from each of the other two.
                for (int i = 0; i < 3; i++)
                {
                    Eventually(games[i], "Applied local evidence colors for Player " + (i + 1) + ".");
                    for (int j = 0; j < 3; j++)
                    {
                        if (i != j)
                        {
                            Assert.InRange(BestRate(games[i], "Player " + (j + 1)), 95, 140);
                        }
                    }
                }
                // Where gives centre x, centre y, red x and red y.
                float[] at2 = Where(two);
                float[] at3 = Where(three);
                float[] at1 = Where(one);
                // All three stand on the station's spawn.
                Assert.Equal(at1[2], at2[2]);
                Assert.Equal(at1[2], at3[2]);
                // Player 1's camera sits on its red planet, so Player 2's name is expected 0.72
                // above Player 2's centre, as seen from there.
                Assert.Equal(NameSpot(at2, at1), Spot(one, "Player 2"));
                Assert.Equal(NameSpot(at3, at1), Spot(one, "Player 3"));

                // One step along the station: the camera follows, so the others' names shift.
                one.Send(FormattableString.Invariant($"step {at1[2] + 1f} {at1[3]}"));
                // The wait lets the copy redraw before Where reads the new red position; at2 is
                // unchanged because two did not move.
                one.Send("wait 0.5");
                at1 = Where(one);
                // Only Player 1 moved, so if its red planet moved one unit, the same Player 2
                // position now lands 108 pixels further left on Player 1's screen.
                Assert.Equal(NameSpot(at2, at1), Spot(one, "Player 2"));
                foreach (GameProcess game in games)
                {
                    game.Quit();
                    Assert.DoesNotContain("Exception", game.Log);
                }
            }
        }

        [Fact]
        public void TheGhostAndNameFollowAPeersMove()
        {
            using (GameProcess one = Room("--ast-room-local-host"))
            using (GameProcess two = Room("--ast-room-local-join"))
            {
                Ready(one, two);
                float[] at1 = Where(one);
                two.Send(FormattableString.Invariant($"step {at1[2] + 3f} 2"));
                // Moves Player 2 three units right of Player 1's red planet, at y 2; the wait lets
                // the move reach Player 1.
                two.Send("wait 0.3");
                float[] at2 = Where(two);
                // The centre lands half a unit past the floor's x: with Player 1's red planet at
                // 0, the step goes to 3 and the centre reads 3.5.
                Assert.Equal(at1[2] + 3.5f, at2[0]);
                // Player 1's ghost fire planet sits where Player 2's red planet is.
                Assert.Equal(Red(at2), Ghost(one));
                Assert.Equal(NameSpot(at2, at1), Spot(one, "Player 2"));
                one.Quit();
                two.Quit();
            }
        }

        [Fact]
        public void APlayerInALevelIsListedAtTheHubPortal()
        {
            using (GameProcess one = Room("--ast-room-local-host"))
            using (GameProcess two = Room("--ast-room-local-join"))
            {
                Ready(one, two);
                float[] at1 = Where(one);
                float[] left = Where(two);
                two.Send("enter 2-X");
                // Player 2 is now in a level while Player 1 stays on the station.
                two.WaitFor("World state changed: scene=scnGame");
                one.Send("wait 1");
                // The list stands left of the portal: 18 pixels, then its 160-pixel column.
                string portal = ScreenSpot(left[0], left[1], at1[2], at1[3]);
                // The portal spot comes from where Player 2 stood before entering, seen with
                // Player 1's camera. For example, a portal spot of 1200,300 expects Player 2's
                // name at 1102,300.
                int x = int.Parse(portal.Split(',')[0]) - 98;
                Assert.Equal(x + "," + portal.Split(',')[1], Spot(one, "Player 2"));
                // There is no ghost while the two are in different scenes.
                Assert.Null(Ghost(one));

                // Both in the level: the ghost is back, its name over it (the stand-in
                // level's camera stays at the origin).
                one.Send("enter 2-X");
                one.WaitFor("World state changed: scene=scnGame");
                // A scene change drops the others' appearance until their 2 s heartbeat.
                one.Send("wait 2.5");
                float[] there = Where(two);
                Assert.Equal(Red(there), Ghost(one));
                // An all-zero watcher puts the camera at the origin.
                Assert.Equal(NameSpot(there, new float[4]), Spot(one, "Player 2"));
                one.Quit();
                two.Quit();
            }
        }

        [Fact]
        public void AnEndedPeerIsHiddenAfterTheTimeout()
        {
            using (GameProcess one = Room("--ast-room-local-host"))
            {
                using (GameProcess two = Room("--ast-room-local-join"))
                {
                    Ready(one, two);
                    Assert.NotNull(Spot(one, "Player 2"));
                }
                // Disposing two without quitting kills its process, so Player 1 stops hearing from
                // it; the timing starts here.
                DateTime ended = DateTime.UtcNow;
                // Polls every 250 ms: the name must go within 11 s, but not sooner than 7 s.
                while (Spot(one, "Player 2") != null)
                {
                    Assert.True(DateTime.UtcNow - ended < TimeSpan.FromSeconds(11), "Player 2 is still shown.");
                    Thread.Sleep(250);
                }
                Assert.True(DateTime.UtcNow - ended > TimeSpan.FromSeconds(7), "Player 2 was hidden before the timeout.");
                // The ghost goes along with the name.
                Assert.Null(Ghost(one));
                one.Quit();
            }
        }

        [Fact]
        public void OlderLinkConnectsShowsTheOtherAndDisconnects()
        {
            // Without a room flag, these copies connect only through the older link.
            using (GameProcess one = new GameProcess(GameProcess.NewPrefsFile()))
            using (GameProcess two = new GameProcess(GameProcess.NewPrefsFile()))
            {
                one.WaitFor("World state changed: scene=scnLevelSelect");
                two.WaitFor("World state changed: scene=scnLevelSelect");
                // F9 in one copy and F10 in the other start the link; the logs then show one as
                // Player 1 and the other as Player 2.
                one.Send("key F9");
                two.Send("key F10");
                one.WaitFor("Local Player 1 connected to the other ADOFAI window.");
                two.WaitFor("Local Player 2 connected to the other ADOFAI window.");
                one.WaitFor("Remote appearance updated: sprites=1/1, particles=1/1.");
                two.WaitFor("Remote appearance updated: sprites=1/1, particles=1/1.");
                // Moves Player 2 onto a named floor, so the expected spot is read from where it
                // ends up.
                two.Send("step Floor_-4_0");
                two.Send("wait 0.5");
                float[] at2 = Where(two);
                one.Send("wait 0.5");
                Assert.NotNull(Spot(one, "Player 1"));
                // The name stands 0.7 above the pair; the hub's camera stays at the origin.
                Assert.Equal(ScreenSpot(at2[0], at2[1] + 0.7f, 0f, 0f), Spot(one, "Player 2"));
                Assert.Equal(Red(at2), Ghost(one));

                // Pressing F9 again stops the link; both copies then drop the other's name, and
                // two drops its ghost.
                one.Send("key F9");
                one.WaitFor("Local two-instance link stopped.");
                two.Send("wait 0.5");
                Assert.Null(Spot(one, "Player 2"));
                Assert.Null(Spot(two, "Player 1"));
                Assert.Null(Ghost(two));
                one.Quit();
                two.Quit();
            }
        }

        [Fact]
        public void PacketsOfAnotherMagicOrProtocolVersionAreIgnored()
        {
            RoomSystemController room = NewRoom();
            // A wrong magic, and version 11 where StatePacket writes 12 by default, both leave the
            // peer list empty. The valid packet with sequence 3 then creates the entry at 1 with a
            // valid snapshot.
            Deliver(room, StatePacket(1, 1f, 0, Magic + 1));
            Deliver(room, StatePacket(2, 1f, 0, Magic, 11));
            Assert.Empty(Peers(room));
            Deliver(room, StatePacket(3, 1f));
            Assert.True(Peers(room)[1].Snapshot.Valid);

            // The older link checks its own magic and version the same way.
            RealtimeHubClient client = new GameObject("Link under test").AddComponent<RealtimeHubClient>();
            client.Initialize(new UnityModManager.ModEntry("RealtimeHub").Logger);
            // ParsePacket is private, so it is reached by reflection with the packet, its length
            // and a sender id of 2.
            MethodInfo parse = typeof(RealtimeHubClient).GetMethod("ParsePacket", BindingFlags.Instance | BindingFlags.NonPublic);
            byte[] hello = { 0x52, 0x48, 0x55, 0x42, 7, 1, 1, 0, 0, 0 };
            parse.Invoke(client, new object[] { hello, hello.Length, 2UL });
            Assert.False(client.Connected);
            // Only the fifth byte changes, from 7 to 8, and only then does the client count as
            // connected.
            hello[4] = 8;
            parse.Invoke(client, new object[] { hello, hello.Length, 2UL });
            Assert.True(client.Connected);
            UnityEngine.Object.Destroy(room.gameObject);
            UnityEngine.Object.Destroy(client.gameObject);
        }

        [Fact]
        public void AnOlderStateSequenceIsIgnored()
        {
            RoomSystemController room = NewRoom();
            // Sequence 5 sets x to 1. Sequence 4 is older and a second 5 is not newer, so both are
            // dropped and x stays 1; then 6 is taken and moves x to 4.
            Deliver(room, StatePacket(5, 1f));
            Deliver(room, StatePacket(4, 2f));
            Deliver(room, StatePacket(5, 3f));
            Assert.Equal(1f, Peers(room)[1].Snapshot.Red.Position.x);
            Deliver(room, StatePacket(6, 4f));
            Assert.Equal(4f, Peers(room)[1].Snapshot.Red.Position.x);
            UnityEngine.Object.Destroy(room.gameObject);
        }

        [Fact]
        public void APoseListOverItsMaximumIsRefused()
        {
            RoomSystemController room = NewRoom();
            // 48 sprite poses per planet are accepted. 49 refuses the whole packet, so the
            // snapshot keeps sequence 1's x of 1.
            Deliver(room, StatePacket(1, 1f, 48));
            Assert.Equal(48, Peers(room)[1].Snapshot.Red.SpritePoses.Length);
            Deliver(room, StatePacket(2, 2f, 49));
            Assert.Equal(1f, Peers(room)[1].Snapshot.Red.Position.x);
            UnityEngine.Object.Destroy(room.gameObject);
        }

        // A scene change destroys what the ghost's layers were resolved from; a later
        // object of the same name takes the destroyed one's place.
        [Fact]
        public void ResolversReplaceADestroyedTemplateWithALaterOne()
        {
            // Each round makes a fresh material, sprite and particle object under the names the
            // resolvers look for, resolves each one, then destroys it. Round two passes only if
            // each resolver returns the new object in place of the destroyed one.
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "Glow Texture" };
            Rect rect = new Rect(0f, 0f, 4f, 4f);
            Vector2 pivot = new Vector2(0.5f, 0.5f);
            // The material is looked up as "Glow Material (Instance)" while the object is named
            // "Glow Material", so the resolver has to match across that suffix.
            Func<UnityEngine.Object>[] resolve = {
                () => MaterialResolver.Resolve("Glow Material (Instance)"),
                () => SpriteResolver.Resolve("Glow Sprite", "Glow Texture", rect, new Vector2(2f, 2f)),
                () => ParticleTemplateResolver.Resolve("Glow Particles", "") };
            for (int round = 0; round < 2; round++)
            {
                UnityEngine.Object[] made = {
                    new Material((Shader)null) { name = "Glow Material" },
                    Sprite.Create(texture, rect, pivot, 100f),
                    new GameObject("Glow Particles").AddComponent<ParticleSystem>().gameObject };
                made[1].name = "Glow Sprite";
                for (int i = 0; i < 3; i++)
                {
                    Time.now += 1f;
                    UnityEngine.Object found = resolve[i]();
                    // The particle resolver returns a ParticleSystem, so its gameObject is what
                    // gets compared with the made object.
                    Assert.Same(made[i], i < 2 ? found : ((ParticleSystem)found).gameObject);
                    UnityEngine.Object.Destroy(made[i]);
                }
            }
            UnityEngine.Object.Destroy(texture);
        }

        private static GameProcess Room(string flag)
        {
            GameProcess game = new GameProcess(GameProcess.NewPrefsFile(), flag);
            // Returns once the copy logs its room role.
            game.WaitFor("Local room Player");
            return game;
        }

        // Both on the station, and the host streams from Player 2.
        private static void Ready(GameProcess one, GameProcess two)
        {
            Eventually(one, "Built the single-line approach");
            Eventually(two, "Built the single-line approach");
            // Only the host's rate report from Player 2 is awaited; the member's side is not
            // checked here.
            Eventually(one, "Hz from Player 2.");
        }

        private static void Eventually(GameProcess game, string text)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            // Searches the whole log, unlike WaitFor, so a line WaitFor already consumed still
            // counts and mark is left alone.
            while (!game.Log.Contains(text))
            {
                Assert.True(DateTime.UtcNow < until, "No \"" + text + "\" in the log:\n" + game.Log);
                Thread.Sleep(100);
            }
        }

        // The best of the three stream rates the mod logs from that player (a busy
        // machine slows some windows; the first may hold a catch-up burst).
        private static int BestRate(GameProcess game, string player)
        {
            Regex report = new Regex(@"Measured room transform stream: (\d+) Hz from " + player + @"\.");
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                // Rescans the whole log every 200 ms until at least three reports exist, then
                // takes the largest of the first three; for example, 88, 120 and 118 give 120.
                MatchCollection found = report.Matches(game.Log);
                if (found.Count >= 3)
                {
                    int best = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        best = Math.Max(best, int.Parse(found[i].Groups[1].Value));
                    }
                    return best;
                }
                Assert.True(DateTime.UtcNow < until, "No stream rate from " + player + " in the log:\n" + game.Log);
                Thread.Sleep(200);
            }
        }

        // From `where`: the centre between the planets, then the chosen planet (on its floor).
        private static float[] Where(GameProcess game)
        {
            game.Send("where");
            // Picks red x, y and blue x, y from the reply and skips z; the numbers are parsed with
            // the invariant culture.
            Match where = Regex.Match(game.WaitFor("[ADOFAI] scene="), @"red=\(([-\d.]+), ([-\d.]+), [-\d.]+\) blue=\(([-\d.]+), ([-\d.]+),");
            float[] value = new float[4];
            for (int i = 0; i < 4; i++)
            {
                value[i] = float.Parse(where.Groups[i + 1].Value, CultureInfo.InvariantCulture);
            }
            // For example, red (0, 0) and blue (1, 0) give [0.5, 0, 0, 0].
            return new[] { (value[0] + value[2]) * 0.5f, (value[1] + value[3]) * 0.5f, value[0], value[1] };
        }

        // A room name stands 0.72 above the pair; the camera follows the watcher's floor.
        private static string NameSpot(float[] player, float[] watcher)
        {
            // The name sits 0.72 above the player's centre, with the camera on the watcher's red
            // planet.
            return ScreenSpot(player[0], player[1] + 0.72f, watcher[2], watcher[3]);
        }

        // The stand-in's camera: 108 pixels a unit, its position at the screen's centre.
        private static string ScreenSpot(float x, float y, float cameraX, float cameraY)
        {
            // Screen y grows downward, so y is subtracted. A point at 1, 0.72 with the camera at
            // 0, 0 gives 960 + 108 = 1068 and 540 - 77.76, rounded to 462, so "1068,462".
            return Mathf.RoundToInt(960f + (x - cameraX) * 108f) + "," + Mathf.RoundToInt(540f - (y - cameraY) * 108f);
        }

        // Where the copy's last frame drew a label ("x,y"), or null.
        private static string Spot(GameProcess game, string label)
        {
            string found = Locate(game, label, " @ ");
            // Keeps the text up to the first space, which is the "x,y" part.
            return found != null ? found.Split(' ')[0] : null;
        }

        // Where the copy's (first) ghost fire planet stands, "(x, y, z)", or null.
        private static string Ghost(GameProcess game)
        {
            string found = Locate(game, "Remote Fire", " at ");
            // Keeps the text up to and including the first ")".
            return found != null ? found.Substring(0, found.IndexOf(')') + 1) : null;
        }

        // What `where <text>` answers after the marker, or null.
        private static string Locate(GameProcess game, string text, string marker)
        {
            game.Send("where " + text);
            // The reply line starts with the label and a space, so WaitFor skips other output; a
            // reply without the marker gives null.
            string line = game.WaitFor("[ADOFAI] " + text + " ");
            int at = line.IndexOf(marker, StringComparison.Ordinal);
            return at < 0 ? null : line.Substring(at + marker.Length);
        }

        // The chosen (red) planet's position as `where` prints it.
        private static string Red(float[] at)
        {
            // Built with Vector3.ToString so that it is in the same text form as the position
            // Ghost reads back.
            return new Vector3(at[2], at[3], 0f).ToString();
        }

        // A member (Player 2) of a local room, reading what the host (Player 1) sends.
        private static RoomSystemController NewRoom()
        {
            RoomSystemController room = new GameObject("Room under test").AddComponent<RoomSystemController>();
            // Fills the private logger, local-room flag and Player 2 role with Set.
            Set(room, "logger", new UnityModManager.ModEntry("RealtimeHub").Logger);
            Set(room, "isLocalRoom", true);
            Set(room, "localRole", LocalLinkRole.Player2);
            return room;
        }

        private static void Deliver(RoomSystemController room, byte[] packet)
        {
            // Passes the whole packet, its length and a sender id of 1.
            Invoke(room, "ProcessPacket", packet, packet.Length, 1UL, false);
        }

        // A state packet from Player 1: both planets at x, each with that many sprite poses.
        private static byte[] StatePacket(uint sequence, float x, int poses = 0, uint magic = Magic, byte version = 12)
        {
            // BinaryWriter writes little-endian. The 4-byte magic, the version byte, a byte 2, the
            // 4-byte sequence, an 8-byte 1 and a true flag make a 19-byte header.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(magic);
            writer.Write(version);
            writer.Write((byte)2);
            writer.Write(sequence);
            writer.Write(1UL);
            writer.Write(true);
            for (int planet = 0; planet < 2; planet++)
            {
                // Seven floats per planet: x first, and the other values fixed.
                float[] transform = { x, 0f, 0f, 0f, 1f, 1f, 1f };
                foreach (float value in transform)
                {
                    writer.Write(value);
                }
                writer.Write(true);
                // The pose count is a single byte, so both 48 and 49 fit in it.
                writer.Write((byte)poses);
                // A pose: path id, position, rotation, scale and two colours.
                writer.Write(new byte[poses * 64]);
                // Each planet ends with a zero byte. With no poses, each planet takes 28 + 1 + 1 +
                // 1 = 31 bytes, so the packet is 19 + 62 = 81 bytes.
                writer.Write((byte)0);
            }
            writer.Flush();
            return stream.ToArray();
        }
    }
}
