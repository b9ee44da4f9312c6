/*
 * Draws the room's IMGUI screens and overlays: player and room settings, tag-match setup, an
 * in-session toolbar, the tag/competitive HUD, and names of remote players either above their
 * planets or beside hub portals. Each Draw method runs every GUI pass and writes straight into
 * shared controller state (settings, tagAssignments, screen, displayName). Leaving a screen goes
 * through screen plus SetPlayerResponsive, so local input is only re-enabled when the screen
 * becomes Closed. Host actions (saving rules, kicking, handing over host) publish to the Steam
 * lobby and to peers through packets. Static helpers clean names, hash passwords and compare
 * hashes.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Reflection;

using System.Security.Cryptography;

using System.Text;

using Steamworks;

using Steamworks.Data;

using UnityEngine;



namespace RealtimeHub
{

    public sealed partial class RoomSystemController : MonoBehaviour

    {

        /// <summary>
        /// Resolved once by reflection, including non-public instance members; GetMethod gives null
        /// when no method of that name exists.
        /// </summary>
        private static readonly MethodInfo PauseMenuUnpause = typeof(PauseMenu).GetMethod("Unpause", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private void DrawSettingsScreen()

        {

            // The same screen serves the host and everyone else; only a host with an active room
            // sees the room title and the ROOM card below.
            GUILayout.Label(roomActive && isHost ? "ROOM SETTINGS" : "PLAYER SETTINGS", titleStyle, GUILayout.Height(42f));



            createScroll = GUILayout.BeginScrollView(createScroll);

            GUILayout.BeginVertical(cardStyle);

            GUILayout.Label("PLAYER", sectionStyle, GUILayout.Height(26f));

            GUILayout.Label("Display name");

            // The 24-character field limit matches the cap CleanName applies on save, so a typed
            // name is not cut further when saved.
            displayName = GUILayout.TextField(displayName ?? "", 24, fieldStyle, GUILayout.Height(38f));

            rememberName = DrawToggle("Save name for future sessions", rememberName);

            GUILayout.EndVertical();



            // Room options are hidden for public lobbies, so even their host can only change the
            // player card here.
            if (roomActive && isHost && !settings.IsPublicLobby)

            {

                GUILayout.BeginVertical(cardStyle);

                GUILayout.Label("ROOM", sectionStyle, GUILayout.Height(26f));

                GUILayout.Label("Room name");

                settings.Name = GUILayout.TextField(settings.Name ?? "", 48, fieldStyle, GUILayout.Height(36f));



                settings.FollowHostLevel = DrawToggle("Follow Host's Level", settings.FollowHostLevel);

                settings.DeathLink = DrawToggle("Death Link", settings.DeathLink);

                settings.TileOccupancy = DrawToggle("Tile Occupancy", settings.TileOccupancy);



                GUILayout.Label("GAME MODE", sectionStyle, GUILayout.Height(26f));

                GUILayout.BeginHorizontal();

                // Each mode button is highlighted when it is the current mode; a click only
                // changes settings locally until Save Changes runs SaveHostSettings.
                if (DrawActionButton("Standard", settings.Mode == RoomMode.Standard, GUILayout.Height(34f), GUILayout.ExpandWidth(true)))

                {

                    settings.Mode = RoomMode.Standard;

                }



                if (DrawActionButton("Competitive", settings.Mode == RoomMode.Competitive, GUILayout.Height(34f), GUILayout.ExpandWidth(true)))

                {

                    settings.Mode = RoomMode.Competitive;

                }



                if (DrawActionButton("Tag", settings.Mode == RoomMode.Tag, GUILayout.Height(34f), GUILayout.ExpandWidth(true)))

                {

                    settings.Mode = RoomMode.Tag;

                }



                GUILayout.EndHorizontal();

                GUILayout.EndVertical();

            }

            GUILayout.EndScrollView();



            GUILayout.BeginHorizontal();

            // Saves the profile first so the host's rules go out after the new name, then returns
            // to whatever screen opened Settings; input is given back only when that screen is
            // Closed.
            if (DrawActionButton("Save Changes", true, GUILayout.Width(180f), GUILayout.Height(42f)))

            {

                SaveProfile();

                if (roomActive && isHost)

                {

                    SaveHostSettings();

                }

                screen = settingsReturnScreen;

                SetPlayerResponsive(screen == RoomScreen.Closed);

            }



            // Back leaves without saving, but the fields above already write into displayName and
            // settings each frame, so edits stay in memory.
            if (DrawActionButton("Back", false, GUILayout.Width(110f), GUILayout.Height(42f)))

            {

                screen = settingsReturnScreen;

                SetPlayerResponsive(screen == RoomScreen.Closed);

            }



            GUILayout.FlexibleSpace();

            if (roomActive && sessionStarted && isHost && DrawActionButton("End Match", false, GUILayout.Width(130f), GUILayout.Height(42f)))

                ReturnRoomAfterMatch(true);

            GUILayout.EndHorizontal();

        }

        private void SaveProfile()

        {

            // CleanName turns line breaks into spaces, trims and caps at 24 characters; e.g. "
            // Ann\n " becomes "Ann", and an all-blank entry falls back to "Player".
            displayName = CleanName(displayName);

            if (displayName.Length == 0)

            {

                displayName = "Player";

            }



            // The remember flag is stored as 1 or 0; when it is off the saved name key is deleted
            // rather than left stale.
            PlayerPrefs.SetInt(RememberNameKey, rememberName ? 1 : 0);

            if (rememberName)

            {

                PlayerPrefs.SetString(ProfileNameKey, displayName);

            }

            else

            {

                PlayerPrefs.DeleteKey(ProfileNameKey);

            }

            PlayerPrefs.Save();

            SetLocalMemberName();

            // Inside a room the new name is re-announced to peers with SendHello and the station
            // board is redrawn.
            if (roomActive)

            {

                SendHello();

                UpdateStationBoard();

            }

        }

        private void DrawTagSetupScreen(float availableHeight)

        {

            // The draft is re-seeded from settings every frame and written back right after the
            // buttons, so a click changes settings.TagMode immediately.
            draftSettings.TagMode = settings.TagMode;
            GUILayout.Label("TAG MATCH", titleStyle, GUILayout.Height(42f));
            GUILayout.BeginHorizontal();
            if (DrawActionButton("Normal", draftSettings.TagMode == TagMode.Normal, GUILayout.Height(38f), GUILayout.ExpandWidth(true)))
                draftSettings.TagMode = TagMode.Normal;

            if (DrawActionButton("Infection", draftSettings.TagMode == TagMode.Infection, GUILayout.Height(38f), GUILayout.ExpandWidth(true)))
                draftSettings.TagMode = TagMode.Infection;

            if (DrawActionButton("Elimination", draftSettings.TagMode == TagMode.Elimination, GUILayout.Height(38f), GUILayout.ExpandWidth(true)))
                draftSettings.TagMode = TagMode.Elimination;

            GUILayout.EndHorizontal();
            settings.TagMode = draftSettings.TagMode;

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Round time (1-999 minutes)", GUILayout.Width(230f));
            // Round time and tagger count stay raw text here, limited to 3 and 2 characters; they
            // are only parsed when ReadDraftNumericFields runs.
            roundMinutesText = GUILayout.TextField(roundMinutesText, 3, GUILayout.Width(70f));
            GUILayout.Space(18f);
            GUILayout.Label("Random taggers", GUILayout.Width(130f));
            randomTaggersText = GUILayout.TextField(randomTaggersText, 2, GUILayout.Width(60f));
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);
            GUILayout.Label("PLAYERS", sectionStyle, GUILayout.Height(26f));
            EnsureTagAssignments();
            // The player list takes what is left after about 340 px of fixed controls, clamped to
            // 80–350 px; e.g. 600 gives 260, 300 gives 80, 1000 gives 350.
            float listHeight = Mathf.Clamp(availableHeight - 340f, 80f, 350f);
            tagScroll = GUILayout.BeginScrollView(tagScroll, GUILayout.Height(listHeight));
            // The local player is listed first under LocalId, followed by every known peer.
            DrawTagAssignmentRow(LocalId, displayName);
            foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
                DrawTagAssignmentRow(pair.Key, pair.Value.Name);
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            if (DrawActionButton("Randomize", false, GUILayout.Height(40f), GUILayout.ExpandWidth(true)))
            {
                // Randomize parses the text fields first so RandomizeTaggers uses the current
                // tagger count.
                ReadDraftNumericFields();
                settings.RandomTaggers = draftSettings.RandomTaggers;
                RandomizeTaggers();
            }
            // Player count is peers plus the local player, so START GAME appears only once at
            // least one peer is present.
            if (peers.Count + 1 >= 2 && DrawActionButton("START GAME", true, GUILayout.Height(40f), GUILayout.ExpandWidth(true)))
                StartTagRound();
            GUILayout.EndHorizontal();

            if (peers.Count + 1 < 2)
                GUILayout.Label("Waiting for one more player.", centeredStyle, GUILayout.Height(32f));
            if (!string.IsNullOrEmpty(roomError))
                GUILayout.Label(roomError, centeredStyle, GUILayout.Height(30f));
            if (DrawActionButton("Back to Room", false, GUILayout.Height(34f)))
            {
                // Returning to the room screen keeps local input disabled, since the Ready screen
                // is still a menu.
                screen = RoomScreen.Ready;
                SetPlayerResponsive(false);
            }
        }

        private void DrawTagAssignmentRow(ulong id, string playerName)
        {

            bool tagger;

            // TryGetValue leaves tagger false for ids without an entry, so unassigned players show
            // as RUNNER.
            tagAssignments.TryGetValue(id, out tagger);

            GUILayout.BeginHorizontal(cardStyle);

            GUILayout.Label(playerName, GUILayout.ExpandWidth(true), GUILayout.Height(30f));

            if (DrawActionButton(tagger ? "TAGGER" : "RUNNER", tagger, GUILayout.Width(110f), GUILayout.Height(30f)))

            {

                // Clicking flips the role and creates the entry if it was missing.
                tagAssignments[id] = !tagger;

            }



            GUILayout.EndHorizontal();

        }

        private void DrawRoomToolbar()

        {

            if (!sessionStarted)

            {

                return;

            }

            // The panel is at most 460 px wide and anchored 12 px from the top-right corner; on a
            // 1920 px screen it starts at x = 1448.
            float width = Mathf.Min(460f, Screen.width - 24f);

            Rect area = new Rect(Screen.width - width - 12f, 12f, width, 76f);

            GUI.Box(area, GUIContent.none, cardStyle);

            // Player count here also adds one for the local player, e.g. three peers in an 8-slot
            // room shows "4/8".
            string rules = settings.Name + "  |  " + ModeName(settings.Mode) + "  |  " + (peers.Count + 1) + "/" + settings.MaxPlayers;

            GUI.Label(new Rect(area.x + 12f, area.y + 8f, area.width - 24f, 22f), rules);



            if (DrawActionButton(new Rect(area.x + 12f, area.y + 38f, 92f, 29f), "Settings", false))

            {

                // Opening Settings from the toolbar sets the return screen to Closed, so leaving
                // Settings gives control back to the player.
                settingsReturnScreen = RoomScreen.Closed;

                screen = RoomScreen.Settings;

                SetPlayerResponsive(false);

            }



            // Tag Setup is offered only to the host and only while the room is in Tag mode.
            if (isHost && settings.Mode == RoomMode.Tag && DrawActionButton(new Rect(area.x + 111f, area.y + 38f, 104f, 29f), "Tag Setup", false))

            {

                screen = RoomScreen.TagSetup;

                SetPlayerResponsive(false);

            }

        }

        private void DrawTagOverlay()

        {

            // Standard mode draws no overlay; Competitive shows just the local score, and Tag
            // continues to the role and timer.
            if (!roomActive || !sessionStarted || settings.Mode == RoomMode.Standard)

                return;

            Rect area = new Rect((Screen.width - 390f) * 0.5f, 12f, 390f, 60f);

            DrawGlassPanel(area, false);

            if (settings.Mode == RoomMode.Competitive)

            {

                GUI.Label(new Rect(area.x + 12f, area.y + 10f, area.width - 24f, 38f), "COMPETITIVE   |   " + GetScore(LocalId) + " POINTS", centeredStyle);

                return;

            }

            string role = GetRoleText(LocalId);

            // Timers use unscaled time, so time-scale changes do not slow them; remaining time is
            // clamped at zero and rounded up, e.g. 4.2 s left shows "STARTS IN 5".
            string timer = tagRoundPreparing ? "STARTS IN " + Mathf.CeilToInt(Mathf.Max(0f, tagRoundStartsAt - Time.unscaledTime)) : tagRoundRunning ? Mathf.CeilToInt(Mathf.Max(0f, tagRoundEndsAt - Time.unscaledTime)) + "s" : "ROUND OVER";

            GUI.Label(new Rect(area.x + 8f, area.y + 5f, area.width - 16f, 22f), role + "  |  " + timer, centeredStyle);

            GUI.Label(new Rect(area.x + 8f, area.y + 28f, area.width - 16f, 20f), tagAnnouncement, centeredStyle);

            if (tagRoundPreparing)

            {

                float remaining = Mathf.Max(0f, tagRoundStartsAt - Time.unscaledTime);

                // The centre countdown shows PREPARE while more than 3 s remain, then 3, 2, 1;
                // CeilToInt with a floor of 1 keeps 0.0 s showing "1" rather than "0".
                string phase = remaining > 3f ? "PREPARE" : Mathf.Max(1, Mathf.CeilToInt(remaining)).ToString();

                Rect countdown = new Rect((Screen.width - 250f) * 0.5f, (Screen.height - 132f) * 0.5f, 250f, 132f);

                DrawGlassPanel(countdown, true);

                GUI.Label(new Rect(countdown.x + 12f, countdown.y + 12f, countdown.width - 24f, 72f), phase, titleStyle);

                GUI.Label(new Rect(countdown.x + 12f, countdown.y + 84f, countdown.width - 24f, 30f), role, centeredStyle);

            }

        }

        private void DrawRemoteNamesAndPresence()

        {

            if (!roomActive || Camera.main == null)

                return;

            scrController controller = scrController.instance;

            if (controller == null || !RemoteVisualsReady(controller))

                return;

            LocationState local = visualSource.CaptureLocation();

            Dictionary<string, PortalPresenceGroup> portalGroups = new Dictionary<string, PortalPresenceGroup>();

            foreach (KeyValuePair<ulong, RoomPeer> pair in peers)

            {

                RoomPeer peer = pair.Value;

                // Peers with no reported location, or silent for longer than PeerTimeout, are
                // skipped entirely.
                if (!peer.HasLocation || Time.unscaledTime - peer.LastReceiveTime > PeerTimeout)

                    continue;

                // A peer counts as on the same level only when location ids match and its snapshot
                // is valid and in the world.
                bool sameLevel = local.Id == peer.Location.Id && peer.Snapshot.Valid && peer.Snapshot.InWorld;

                if (sameLevel)

                {

                    // The name sits midway between the peer's two planet positions, raised 0.72
                    // units.
                    Vector3 center = (peer.Snapshot.Red.Position + peer.Snapshot.Blue.Position) * 0.5f + Vector3.up * 0.72f;

                    DrawWorldName(center, peer.Name, GetNameColor(peer.Id));

                }

                else

                {

                    // Players on other levels are shown only to a viewer standing in the hub, and
                    // peers who are themselves in the hub are not listed at portals.
                    if (!RealtimeHubClient.IsHub() || peer.Location.Kind == PlayerLocationKind.Hub)

                        continue;



                    Vector3 portal = peer.Location.HubPortalPosition;

                    // Portals are grouped by x and y rounded to whole units, ignoring z; e.g.
                    // positions (3.4, -1.6) and (2.6, -2.4) both map to key "3:-2" and share one
                    // list.
                    string portalKey = Mathf.RoundToInt(portal.x) + ":" + Mathf.RoundToInt(portal.y);

                    PortalPresenceGroup group;

                    if (!portalGroups.TryGetValue(portalKey, out group))

                    {

                        group = new PortalPresenceGroup();

                        group.Position = portal;

                        portalGroups[portalKey] = group;

                    }

                    group.Names.Add(peer.Name);

                }

            }



            foreach (KeyValuePair<string, PortalPresenceGroup> pair in portalGroups)

                DrawPortalList(pair.Value.Position, pair.Value.Names);

        }

        private Color GetNameColor(ulong id)

        {

            // Outside Tag mode every name is white; in Tag mode taggers are red and everyone else,
            // including players without an assignment, is cyan.
            if (settings.Mode != RoomMode.Tag)

                return Color.white;

            bool tagger;

            tagAssignments.TryGetValue(id, out tagger);

            return tagger ? new Color(1f, 0.28f, 0.22f, 1f) : new Color(0.32f, 0.92f, 1f, 1f);

        }

        private void DrawWorldName(Vector3 world, string value, Color color)

        {

            Vector3 point = Camera.main.WorldToScreenPoint(world);

            // A non-positive depth means the point is behind the camera, where the projected x and
            // y would be mirrored.
            if (point.z <= 0f)

                return;

            // nameStyle is shared by every label, so its colour is set for this one label and then
            // restored.
            Color old = nameStyle.normal.textColor;

            nameStyle.normal.textColor = color;

            // Screen y is flipped because screen points count up from the bottom while IMGUI
            // counts down from the top; the 140×24 label is centred on the point.
            GUI.Label(new Rect(point.x - 70f, Screen.height - point.y - 12f, 140f, 24f), value, nameStyle);

            nameStyle.normal.textColor = old;

        }

        private void DrawPortalList(Vector3 world, List<string> names)

        {

            if (names == null || names.Count == 0 || Camera.main == null)

                return;

            Vector3 point = Camera.main.WorldToScreenPoint(world);

            if (point.z <= 0f)

                return;

            const float width = 160f;

            const float lineHeight = 19f;

            // At most 20 names are listed, 19 px each; e.g. 5 names give a 95 px list, centred
            // vertically on the portal and placed 18 px to its left.
            int shown = Mathf.Min(20, names.Count);
            float height = shown * lineHeight;

            float x = point.x - 18f - width;
            float y = Screen.height - point.y - height * 0.5f;

            GUI.Box(new Rect(x - 4f, y - 4f, width + 8f, height + 8f), "");

            for (int i = 0; i < shown; i++)
                GUI.Label(new Rect(x, y + i * lineHeight, width, lineHeight), names[i], portalListStyle);

        }

        private void SaveHostSettings()

        {

            if (!isHost)

            {

                return;

            }

            // Settings are normalized before they go to the lobby metadata and to peers through
            // SendRules, so both receive the same values.
            settings.Normalize();

            if (currentLobby.HasValue)

            {

                settings.ApplyToLobby(currentLobby.Value);

            }

            SendRules();

            UpdateStationBoard();

        }

        private void KickMember(ulong targetId)

        {

            // Only the host can kick, never itself, and only a peer it already knows.
            if (!isHost || targetId == LocalId || !peers.ContainsKey(targetId))

            {

                return;

            }

            using (MemoryStream stream = BeginPacket(RoomPacketType.KickMember))

            using (BinaryWriter writer = new BinaryWriter(stream))

            {

                // The packet carries just the target's id and is sent reliably to the room.
                writer.Write(targetId);

                SendPacket(stream.ToArray(), P2PSend.Reliable);
            }
            // The name is read before RemovePeer runs so the status message can still show it.
            string name = peers[targetId].Name;

            RemovePeer(targetId);
            status = name + " was removed from the room.";
        }

        private void TransferHostTo(ulong targetId)

        {

            if (!isHost || targetId == LocalId || !peers.ContainsKey(targetId))

            {

                return;

            }

            // Peers are told about the new host before the Steam lobby owner is changed and before
            // this client drops its host flag.
            using (MemoryStream stream = BeginPacket(RoomPacketType.TransferHost))

            using (BinaryWriter writer = new BinaryWriter(stream))

            {

                writer.Write(targetId);

                SendPacket(stream.ToArray(), P2PSend.Reliable);
            }
            if (currentLobby.HasValue)

            {

                Lobby lobby = currentLobby.Value;

                foreach (Friend member in lobby.Members)

                {

                    // The Steam member id is matched against the target; if no member matches,
                    // lobby ownership is left as it is.
                    if ((ulong)member.Id == targetId)

                    {

                        lobby.Owner = member;

                        break;

                    }

                }

            }

            isHost = false;

            status = GetPlayerName(targetId) + " is now the host.";

            screen = RoomScreen.Ready;
        }

        private void ApplyHostTransfer(ulong targetId)

        {

            // Applies a transfer announced by another client: this client becomes host only when
            // it is the target, and it is moved to the Ready screen with input disabled.
            isHost = targetId == LocalId;

            status = GetPlayerName(targetId) + " is now the host.";

            screen = RoomScreen.Ready;
            SetPlayerResponsive(false);
        }

        private void CloseScreen()

        {

            // Before a session starts, closing a menu goes back to the room's Ready screen;
            // otherwise the menu closes fully, input comes back and the player is moved off any
            // portal.
            if (roomActive && !sessionStarted)

            {

                screen = RoomScreen.Ready;
                SetPlayerResponsive(false);

            }

            else

            {

                screen = RoomScreen.Closed;
                SetPlayerResponsive(true);
                ReturnPlayerFromPortal();

            }

        }

        private void ReturnPlayerFromPortal()

        {

            // Outside the hub there is nowhere to return to, so only the remembered portal floor
            // is cleared.
            if (!RealtimeHubClient.IsHub() || hub == null)

            {

                lastPortalFloor = null;

                return;

            }

            // A portal floor with a room-settings tile sends the player to the station spawn;
            // otherwise the portal return point, then the island spawn, are tried in that order,
            // and if none exists the player is not moved.
            if (lastPortalFloor != null && lastPortalFloor.GetComponent<SeeTogetherRoomSettingsTile>() != null && hub.StationSpawnFloor != null)

            {

                TeleportLocal(hub.StationSpawnFloor, hub.StationSpawn);

            }

            else if (hub.PortalReturnFloor != null)

            {

                TeleportLocal(hub.PortalReturnFloor, hub.PortalReturnPosition);

            }

            else if (hub.IslandSpawnFloor != null)

            {

                TeleportLocal(hub.IslandSpawnFloor, hub.IslandSpawn);

            }

            lastPortalFloor = null;

            // The remembered floor is cleared and portalCooldown is set to 0.45 after every
            // return.
            portalCooldown = 0.45f;

        }

        private static string ModeName(RoomMode mode)

        {

            // Any value other than Competitive or Tag is shown as "Standard".
            return mode == RoomMode.Competitive ? "Competitive" : mode == RoomMode.Tag ? "Tag" : "Standard";

        }

        private static string CleanName(string value)

        {

            string result = (value ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();

            return result.Length > 24 ? result.Substring(0, 24) : result;

        }

        private static string HashPassword(string value)

        {

            string text = value ?? "";

            // An empty password yields an empty string instead of a digest, so "no password" stays
            // easy to tell apart.
            if (text.Length == 0)

            {

                return "";

            }

            using (SHA256 sha = SHA256.Create())

            {

                // A fixed text prefix is joined to the password before SHA-256 over its UTF-8
                // bytes; the 32-byte digest becomes 64 lowercase hex characters.
                byte[] data = sha.ComputeHash(Encoding.UTF8.GetBytes("adofai-see-together:" + text));

                StringBuilder output = new StringBuilder(data.Length * 2);

                for (int i = 0; i < data.Length; i++)

                {

                    output.Append(data[i].ToString("x2"));

                }

                return output.ToString();

            }

        }

        private static bool SlowEquals(string left, string right)

        {

            string a = left ?? "";

            string b = right ?? "";

            // Differing lengths already make diff non-zero, and the loop still walks the longer
            // string, padding the shorter one with '\0', so the amount of work depends only on the
            // lengths and not on where the first mismatch is; e.g. "ab" vs "abc" starts with diff
            // 1 and returns false.
            int diff = a.Length ^ b.Length;

            int limit = Mathf.Max(a.Length, b.Length);

            for (int i = 0; i < limit; i++)

            {

                char x = i < a.Length ? a[i] : '\0';

                char y = i < b.Length ? b[i] : '\0';

                diff |= x ^ y;

            }

            return diff == 0;

        }
    }



    internal sealed class RoomBoardEntry

    {

        public ulong Id;

        public string Name;

        public int Score;

        public string Role;

    }

    /// <summary>
    /// Collects the names of players whose portals round to the same hub position; Names is created
    /// up front so callers can add without checking for null.
    /// </summary>
    internal sealed class PortalPresenceGroup

    {

        public Vector3 Position;

        public readonly List<string> Names = new List<string>();

    }

}
