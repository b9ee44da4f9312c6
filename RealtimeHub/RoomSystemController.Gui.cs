/*
 * Applies tag-round snapshots read from a binary stream to local state, keeps the local player's
 * two planets placed and responsive, and draws the room interface with Unity's immediate-mode GUI.
 * ReadTagState reads its fields in a fixed order, rebuilds the per-player tag maps, reacts to the
 * action string by freezing, granting grace, teleporting or scheduling a return, then refreshes
 * the station board. OnGUI draws only the in-world overlays while the screen is Closed; otherwise
 * it paints a full-screen backdrop, a top bar and the current screen's panel, then restores the
 * GUI colours and label font it changed. Styles and textures are built lazily once and cached in
 * fields. ShowServerCursor saves the cursor state the first time it runs, and RestoreServerCursor
 * puts that state back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;

namespace RealtimeHub
{
    public sealed partial class RoomSystemController : MonoBehaviour
    {
        /// <summary>
        /// Fields must be read in exactly the order the sender wrote them, or every later read is
        /// misaligned. Round times arrive as seconds remaining and are turned into absolute local
        /// unscaled time, so the two ends need no shared clock.
        /// </summary>
        private void ReadTagState(BinaryReader reader)
        {
            string action = reader.ReadString();
            ulong actor = reader.ReadUInt64();
            ulong target = reader.ReadUInt64();
            tagAnnouncement = reader.ReadString();
            settings = ReadSettings(reader);
            tagRoundRunning = reader.ReadBoolean();
            tagRoundPreparing = reader.ReadBoolean();
            float remainingStart = reader.ReadSingle();
            // Example: remainingStart 3.0 read at unscaledTime 100 gives tagRoundStartsAt 103.
            tagRoundStartsAt = Time.unscaledTime + remainingStart;
            float remainingEnd = reader.ReadSingle();
            tagRoundEndsAt = Time.unscaledTime + remainingEnd;

            // Both maps are cleared first, so only ids listed in this snapshot keep a role or
            // spawn index.
            tagAssignments.Clear();
            tagSpawnIndexes.Clear();
            // The count is clamped to 0..100, so a negative count runs no iterations.
            int assignments = Mathf.Clamp(reader.ReadInt32(), 0, 100);
            for (int i = 0; i < assignments; i++)
            {
                ulong id = reader.ReadUInt64();
                bool tagger = reader.ReadBoolean();
                bool eliminated = reader.ReadBoolean();
                // A negative spawn index is forced to 0.
                int spawnIndex = Mathf.Max(0, reader.ReadInt32());
                tagAssignments[id] = tagger;
                tagSpawnIndexes[id] = spawnIndex;
                SetEliminated(id, eliminated);
                // The tagger flag is copied onto the peer only when that peer is already known.
                if (peers.ContainsKey(id)) peers[id].IsTagger = tagger;
            }

            // On "prepare" the local player is held until 0.25 s after the round start time, with
            // the menu closed, input switched off and the planets moved to the tag spawn.
            if (action == "prepare")
            {
                roundReturnScheduled = false;
                localEliminated = false;
                localFrozenUntil = tagRoundStartsAt + 0.25f;
                localGraceUntil = 0f;
                screen = RoomScreen.Closed;
                SetPlayerResponsive(false);
                TeleportLocalToTagSpawn();
            }
            else if (action == "start")
            {
                tagRoundPreparing = false;
                localFrozenUntil = 0f;
                // After "start" the player gets 0.75 s of grace and input is switched back on.
                localGraceUntil = Time.unscaledTime + 0.75f;
                SetPlayerResponsive(true);
            }
            // When the local player is the one tagged, the freeze is 5 s in Normal mode and 2 s in
            // Infection mode; any other mode sets no freeze here.
            if (action == "tag" && target == LocalId)
            {
                if (settings.TagMode == TagMode.Normal) localFrozenUntil = Time.unscaledTime + 5f;
                else if (settings.TagMode == TagMode.Infection) localFrozenUntil = Time.unscaledTime + 2f;
            }
            // In Normal mode the local tagger gets 3 s of grace after tagging.
            if (action == "tag" && actor == LocalId && settings.TagMode == TagMode.Normal)
            {
                localGraceUntil = Time.unscaledTime + 3f;
            }
            if (action == "finish")
            {
                tagRoundPreparing = false;
                localEliminated = false;
                localFrozenUntil = 0f;
                // Only non-hosts schedule the return, which is due 4 s after the finish arrives.
                roundReturnScheduled = !isHost;
                roundReturnAt = Time.unscaledTime + 4f;
                // The teleport back to the station runs only when a hub exists and
                // RealtimeHubClient.IsHub() is true.
                if (hub != null && RealtimeHubClient.IsHub()) TeleportLocal(hub.StationSpawnFloor, hub.StationSpawn);
            }

            // The announcement becomes the status text before the board is redrawn.
            status = tagAnnouncement;
            UpdateStationBoard();
        }

        /// <summary>
        /// Does nothing until a cage is built; it tests only the x and y of the planets' midpoint
        /// and, if that lies outside the cage bounds, moves both planets to the cage spawn.
        /// </summary>
        private void KeepLocalInsideCage()
        {
            if (hub == null || !hub.CageBuilt) return;
            Vector3 center = GetLocalCenter();
            if (!hub.CageBounds.Contains(new Vector2(center.x, center.y)))
            {
                TeleportLocal(hub.CageSpawnFloor, hub.CageSpawn);
            }
        }

        /// <summary>
        /// Returns the midpoint of the two planets' visual anchors, or Vector3.zero when the
        /// controller or either planet is missing.
        /// </summary>
        private Vector3 GetLocalCenter()
        {
            scrController controller = scrController.instance;
            if (controller == null || controller.planetRed == null || controller.planetBlue == null) return Vector3.zero;
            Transform a = RealtimeHubClient.GetPlanetVisualAnchor(controller.planetRed);
            Transform b = RealtimeHubClient.GetPlanetVisualAnchor(controller.planetBlue);
            return (a.position + b.position) * 0.5f;
        }

        /// <summary>
        /// The local id maps to displayName; an id not in peers falls back to "Player".
        /// </summary>
        private string GetPlayerName(ulong id)
        {
            if (id == LocalId) return displayName;
            RoomPeer peer;
            return peers.TryGetValue(id, out peer) ? peer.Name : "Player";
        }

        /// <summary>
        /// Moves both planets to the same point on the given floor and sets it as their current
        /// floor; it returns early if the floor, the controller or either planet is missing.
        /// </summary>
        private void TeleportLocal(scrFloor floor, Vector3 position)
        {
            if (floor == null || scrController.instance == null) return;
            scrPlanet red = scrController.instance.planetRed;
            scrPlanet blue = scrController.instance.planetBlue;
            if (red == null || blue == null) return;
            red.MovePlanet(new Vector2(position.x, position.y), true, floor);
            blue.MovePlanet(new Vector2(position.x, position.y), true, floor);
            red.currfloor = floor;
            blue.currfloor = floor;
        }

        private void SetPlayerResponsive(bool responsive)
        {
            // Exceptions from the player manager are swallowed, so the cursor handling below still
            // runs.
            try { if (ADOBase.playerManager != null) ADOBase.playerManager.SetAllPlayerResponsive(responsive); } catch { }
            // Turning input on restores the saved cursor; turning it off shows the cursor only
            // while a menu screen is open.
            if (responsive) RestoreServerCursor();
            else if (screen != RoomScreen.Closed) ShowServerCursor();
        }

        /// <summary>
        /// Each text field is parsed and clamped into its draft setting, and the text is then
        /// rewritten from the setting. Example: "250" for max players stores 100 and the field
        /// shows "100"; "abc" leaves the setting as it was and the field reverts to it.
        /// </summary>
        private void ReadDraftNumericFields()
        {
            int parsed;
            if (int.TryParse(maxPlayersText, out parsed)) draftSettings.MaxPlayers = Mathf.Clamp(parsed, 1, 100);
            if (int.TryParse(roundMinutesText, out parsed)) draftSettings.RoundMinutes = Mathf.Clamp(parsed, 1, 999);
            if (int.TryParse(randomTaggersText, out parsed)) draftSettings.RandomTaggers = Mathf.Clamp(parsed, 1, 99);
            maxPlayersText = draftSettings.MaxPlayers.ToString();
            roundMinutesText = draftSettings.RoundMinutes.ToString();
            randomTaggersText = draftSettings.RandomTaggers.ToString();
        }

        /// <summary>
        /// Builds one entry for the local player plus one per peer, sorts by score descending with
        /// ties broken by case-insensitive name, and passes null settings to the hub while no room
        /// is active.
        /// </summary>
        private void UpdateStationBoard()
        {
            if (hub == null || !hub.Built) return;
            List<RoomBoardEntry> entries = new List<RoomBoardEntry>();
            entries.Add(new RoomBoardEntry { Id = LocalId, Name = string.IsNullOrEmpty(displayName) ? "Player" : displayName, Score = GetScore(LocalId), Role = GetRoleText(LocalId) });
            foreach (KeyValuePair<ulong, RoomPeer> pair in peers) entries.Add(new RoomBoardEntry { Id = pair.Key, Name = pair.Value.Name, Score = GetScore(pair.Key), Role = GetRoleText(pair.Key) });
            entries.Sort(delegate(RoomBoardEntry left, RoomBoardEntry right)
            {
                // Example: Cy 5, Amy 3 and bob 3 sort as Cy, Amy, bob.
                int score = right.Score.CompareTo(left.Score);
                return score != 0 ? score : string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            });
            hub.UpdateBoard(roomActive ? settings : null, entries, tagAnnouncement);
        }

        /// <summary>
        /// An id with no recorded score counts as 0.
        /// </summary>
        private int GetScore(ulong id)
        {
            int score;
            return scores.TryGetValue(id, out score) ? score : 0;
        }

        /// <summary>
        /// Outside Tag mode the role is empty; an id with no assignment reads as not a tagger, so
        /// it shows RUNNER, and elimination outranks the tagger flag.
        /// </summary>
        private string GetRoleText(ulong id)
        {
            if (settings.Mode != RoomMode.Tag) return "";
            bool tagger;
            tagAssignments.TryGetValue(id, out tagger);
            // The local player's elimination comes from localEliminated; a peer's comes from its
            // entry, and an unknown id counts as not eliminated.
            bool eliminated = id == LocalId ? localEliminated : peers.ContainsKey(id) && peers[id].Eliminated;
            return eliminated ? "OUT" : tagger ? "TAGGER" : "RUNNER";
        }

        private void OnGUI()
        {
            if (!initialized) return;
            EnsureGuiStyles();
            // The GUI colours are saved here and reset to white, so the drawing below starts from
            // a known tint and the caller's colours are restored at each exit.
            Color previousColor = GUI.color, previousBackground = GUI.backgroundColor, previousContent = GUI.contentColor;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.contentColor = Color.white;

            if (screen == RoomScreen.Closed) DrawRemoteNamesAndPresence();
            if (roomActive) DrawTagOverlay();
            if (roomActive && screen == RoomScreen.Closed) DrawRoomToolbar();
            // This early return restores only the colours, because the label font has not been
            // changed yet.
            if (screen == RoomScreen.Closed)
            {
                GUI.color = previousColor;
                GUI.backgroundColor = previousBackground;
                GUI.contentColor = previousContent;
                return;
            }

            // The shared label font and size are overridden for the menu panels and put back at
            // the end of the method.
            Font previousFont = GUI.skin.label.font;
            int previousFontSize = GUI.skin.label.fontSize;
            GUI.skin.label.font = titleStyle.font;
            GUI.skin.label.fontSize = 21;
            ShowServerCursor();
            DrawServerUniverse();
            // The panel width is capped at 1180 and otherwise leaves 28 px on each side. Example:
            // at 1920 px wide, width is 1180 and left is 370; at 1024 px, width is 968 and left is
            // 28.
            float width = Mathf.Min(1180f, Screen.width - 56f);
            Rect topBar = new Rect(0f, 0f, Screen.width, 82f);
            DrawSolidRect(topBar, new Color(0.018f, 0.035f, 0.065f, 0.94f));
            DrawSolidRect(new Rect(0f, topBar.yMax - 2f, Screen.width, 2f), new Color(0.12f, 0.76f, 0.95f, 0.9f));
            // The right half of the bar's underline is painted red over the cyan line drawn just
            // before it.
            DrawSolidRect(new Rect(Screen.width * 0.5f, topBar.yMax - 2f, Screen.width * 0.5f, 2f), new Color(1f, 0.28f, 0.22f, 0.82f));
            float left = (Screen.width - width) * 0.5f;
            DrawPlanetMark(new Vector2(left + 92f, 41f));
            float titleX = left + 145f;
            GUI.Label(new Rect(titleX, 19f, Mathf.Max(240f, Screen.width - titleX - 350f), 42f), "ADOFAI SEE TOGETHER", titleStyle);
            if (DrawActionButton(new Rect(24f, 20f, 44f, 42f), "X", false)) HandleScreenClose();
            DrawNowPlaying(new Rect(Screen.width - 338f, 14f, 308f, 54f));
            // The content panel starts at y 100, below the 82 px top bar, and is never shorter
            // than 300 px.
            Rect rect = new Rect((Screen.width - width) * 0.5f, 100f, width, Mathf.Max(300f, Screen.height - 124f));
            bool isBrowser = screen == RoomScreen.Browser;
            if (!isBrowser)
            {
                DrawGlassPanel(rect, true);
                DrawSolidRect(new Rect(rect.x + 18f, rect.y + 18f, 3f, rect.height - 36f), new Color(0.11f, 0.76f, 0.94f, 0.72f));
                DrawSolidRect(new Rect(rect.xMax - 21f, rect.y + 18f, 3f, rect.height - 36f), new Color(1f, 0.3f, 0.24f, 0.62f));
            }
            // The Browser and Ready screens reserve 78 px at the bottom for a footer drawn outside
            // the layout area.
            float footerHeight = screen == RoomScreen.Browser || screen == RoomScreen.Ready ? 78f : 0f;
            float innerInset = isBrowser ? 8f : 38f;
            // The Browser screen has no glass panel and uses an 8 px inset instead of 38 px.
            // Example: rect 1180x600 in Browser gives inner 1164 wide and 600-12-78 = 510 high.
            Rect inner = new Rect(rect.x + innerInset, rect.y + (isBrowser ? 2f : 22f), rect.width - innerInset * 2f, rect.height - (isBrowser ? 12f : 44f) - footerHeight);
            // BeginArea and EndArea must stay paired; the screen methods between them place their
            // controls with GUILayout relative to this area.
            GUILayout.BeginArea(inner);
            if (screen == RoomScreen.Name) DrawNameScreen();
            else if (screen == RoomScreen.Browser) DrawBrowserScreen(inner.width, inner.height);
            else if (screen == RoomScreen.Ready) DrawReadyScreen(inner.height);
            else if (screen == RoomScreen.Settings) DrawSettingsScreen();
            else if (screen == RoomScreen.TagSetup) DrawTagSetupScreen(inner.height);
            GUILayout.EndArea();
            // Footers use absolute rects after the area is closed, so they are not limited by the
            // inner height.
            if (screen == RoomScreen.Browser) DrawBrowserFooter(new Rect(rect.x + 8f, rect.yMax - 76f, rect.width - 16f, 62f));
            else if (screen == RoomScreen.Ready) DrawReadyFooter(new Rect(rect.x + 38f, rect.yMax - 88f, rect.width - 76f, 62f));

            GUI.color = previousColor;
            GUI.backgroundColor = previousBackground;
            GUI.contentColor = previousContent;
            GUI.skin.label.font = previousFont;
            GUI.skin.label.fontSize = previousFontSize;
        }

        /// <summary>
        /// Everything is built on the first call, with titleStyle as the guard. GUI.skin is read
        /// here, so it must be called from OnGUI.
        /// </summary>
        private void EnsureGuiStyles()
        {
            if (titleStyle != null) return;
            Font gameFont = FindGameFont();
            titleStyle = new GUIStyle(GUI.skin.label);
            titleStyle.font = gameFont;
            titleStyle.fontSize = 38;
            titleStyle.fontStyle = FontStyle.Bold;
            titleStyle.alignment = TextAnchor.MiddleCenter;
            titleStyle.normal.textColor = new Color(0.94f, 0.98f, 1f, 1f);
            subtitleStyle = new GUIStyle(GUI.skin.label);
            subtitleStyle.font = gameFont;
            subtitleStyle.fontSize = 22;
            subtitleStyle.fontStyle = FontStyle.Bold;
            subtitleStyle.alignment = TextAnchor.MiddleCenter;
            subtitleStyle.normal.textColor = new Color(0.78f, 0.94f, 1f, 1f);
            centeredStyle = new GUIStyle(GUI.skin.label);
            centeredStyle.font = gameFont;
            centeredStyle.alignment = TextAnchor.MiddleCenter;
            centeredStyle.wordWrap = true;
            centeredStyle.fontSize = 20;
            nameStyle = new GUIStyle(GUI.skin.label);
            nameStyle.font = gameFont;
            nameStyle.alignment = TextAnchor.MiddleCenter;
            nameStyle.fontStyle = FontStyle.Bold;
            nameStyle.fontSize = 20;
            nameStyle.normal.textColor = Color.white;
            // The three place styles copy portalListStyle and differ only in text colour.
            portalListStyle = new GUIStyle(nameStyle);
            portalListStyle.alignment = TextAnchor.MiddleRight;
            portalListStyle.fontSize = 18;
            firstPlaceStyle = new GUIStyle(portalListStyle); firstPlaceStyle.normal.textColor = new Color(1f, 0.78f, 0.16f, 1f);
            secondPlaceStyle = new GUIStyle(portalListStyle); secondPlaceStyle.normal.textColor = new Color(0.78f, 0.84f, 0.92f, 1f);
            thirdPlaceStyle = new GUIStyle(portalListStyle); thirdPlaceStyle.normal.textColor = new Color(0.78f, 0.43f, 0.2f, 1f);
            cardStyle = new GUIStyle(GUI.skin.box);
            cardStyle.font = gameFont;
            cardStyle.padding = new RectOffset(16, 16, 13, 13);
            cardStyle.margin = new RectOffset(0, 0, 6, 6);
            // These textures are created once and shared by the card and field styles.
            glassCardTexture = CreateSolidTexture(new Color(0.08f, 0.14f, 0.22f, 0.76f));
            glassFieldTexture = CreateSolidTexture(new Color(0.025f, 0.055f, 0.095f, 0.90f));
            glassFieldFocusTexture = CreateSolidTexture(new Color(0.045f, 0.12f, 0.18f, 0.96f));
            cardStyle.normal.background = glassCardTexture;
            fieldStyle = new GUIStyle(GUI.skin.textField);
            fieldStyle.font = gameFont;
            fieldStyle.normal.textColor = Color.white;
            fieldStyle.focused.textColor = Color.white;
            fieldStyle.padding = new RectOffset(11, 11, 7, 7);
            fieldStyle.fontSize = 19;
            fieldStyle.normal.background = glassFieldTexture;
            fieldStyle.hover.background = glassFieldFocusTexture;
            fieldStyle.focused.background = glassFieldFocusTexture;
            mutedStyle = new GUIStyle(GUI.skin.label);
            mutedStyle.font = gameFont;
            mutedStyle.normal.textColor = new Color(0.63f, 0.68f, 0.76f, 1f);
            mutedStyle.wordWrap = true;
            mutedStyle.fontSize = 18;
            buttonTextStyle = new GUIStyle(GUI.skin.label);
            buttonTextStyle.font = gameFont;
            buttonTextStyle.alignment = TextAnchor.MiddleCenter;
            buttonTextStyle.fontSize = 21;
            buttonTextStyle.fontStyle = FontStyle.Bold;
            buttonTextStyle.normal.textColor = Color.white;
            buttonTextStyle.hover.textColor = Color.white;
            buttonTextStyle.active.textColor = Color.white;
            sectionStyle = new GUIStyle(subtitleStyle);
            sectionStyle.alignment = TextAnchor.MiddleLeft;
            sectionStyle.fontSize = 23;
            dangerStyle = new GUIStyle(buttonTextStyle);
            dangerStyle.normal.textColor = new Color(1f, 0.86f, 0.86f, 1f);
            nowPlayingMetaStyle = new GUIStyle(mutedStyle);
            nowPlayingMetaStyle.alignment = TextAnchor.MiddleLeft;
            nowPlayingMetaStyle.clipping = TextClipping.Clip;
            nowPlayingMetaStyle.fontSize = 15;
            nowPlayingTitleStyle = new GUIStyle(sectionStyle);
            nowPlayingTitleStyle.alignment = TextAnchor.MiddleLeft;
            nowPlayingTitleStyle.clipping = TextClipping.Clip;
            nowPlayingTitleStyle.fontSize = 18;
        }

        /// <summary>
        /// First tries reflection: a non-public static field of a type in the game assembly gives
        /// an object, and a font is read from that object. Any failure falls back to scanning
        /// loaded TextMesh objects. Returns null if no font is found.
        /// </summary>
        private static Font FindGameFont()
        {
            try
            {
                Type constants = typeof(scrController).Assembly.GetType("RDConstants");
                FieldInfo dataField = constants != null ? constants.GetField("internalData", BindingFlags.Static | BindingFlags.NonPublic) : null;
                object data = dataField != null ? dataField.GetValue(null) : null;
                FieldInfo fontField = constants != null ? constants.GetField("latinFont", BindingFlags.Static | BindingFlags.Public) : null;
                Font latinFont = fontField != null && data != null ? fontField.GetValue(data) as Font : null;
                if (latinFont != null) return latinFont;
            }
            catch { }

            TextMesh[] texts = Resources.FindObjectsOfTypeAll<TextMesh>();
            Font first = null;
            for (int i = 0; i < texts.Length; i++)
            {
                TextMesh text = texts[i];
                if (text == null || text.font == null) continue;
                // Remembers the first usable font as the fallback if no text matches.
                first = first ?? text.font;
                string contents = (text.text ?? "").ToLowerInvariant();
                string objectName = (text.gameObject.name ?? "").ToLowerInvariant();
                // Prefers a font used by text containing "online" or "create", or on an object
                // whose name contains "online".
                if (contents.Contains("online") || contents.Contains("create") || objectName.Contains("online")) return text.font;
            }
            return first;
        }

        /// <summary>
        /// A 2x2 single-colour texture; HideAndDontSave keeps it out of scene saving and asset
        /// unloading.
        /// </summary>
        private static Texture2D CreateSolidTexture(Color color)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave; texture.SetPixels(new Color[] { color, color, color, color }); texture.Apply(); return texture;
        }

        private static void DrawSolidRect(Rect rect, Color color)
        {
            // Tints the white texture through GUI.color for one draw, then restores the previous
            // colour.
            Color previous = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = previous;
        }

        private void DrawServerUniverse()
        {
            Rect full = new Rect(0f, 0f, Screen.width, Screen.height);
            DrawSolidRect(full, Color.black);

            Texture2D nativeSpace = GetServerBackdropTexture();
            if (nativeSpace != null)
            {
                GUI.DrawTexture(full, nativeSpace, ScaleMode.ScaleAndCrop);
            }

            // Drift cycles from 0 to 128 every 102.4 s, because it grows by 1.25 per second.
            float drift = Mathf.Repeat(Time.unscaledTime * 1.25f, 128f);

            for (int i = 0; i < 38; i++)
            {
                // Stars are spread 173 px apart by index and drift at one of three speeds (0.12,
                // 0.16 or 0.20); wrapping over width + 40 and shifting by -20 lets them leave and
                // enter just off-screen.
                float x = Mathf.Repeat(i * 173f + drift * (0.12f + (i % 3) * 0.04f), Screen.width + 40f) - 20f;
                // The y position depends only on the index, so each star keeps its row and stays
                // between 15 and height - 15.
                float y = Mathf.Repeat(i * 97f + i * i * 11f, Screen.height - 30f) + 15f;
                // Indexes that are multiples of 7 give 3 px stars, other multiples of 3 give 2 px,
                // and the rest 1 px; for example, 21 gives 3 px.
                float size = i % 7 == 0 ? 3f : i % 3 == 0 ? 2f : 1f;
                Color color = i % 9 == 0 ? new Color(0.64f, 0.84f, 1f, 0.72f) : new Color(0.94f, 0.97f, 1f, 0.64f);
                DrawSolidRect(new Rect(x, y, size, size), color);
            }
        }

        /// <summary>
        /// The result is cached. A loaded texture named "starfields1" is used if one exists;
        /// otherwise a 640x360 starfield is generated with a fixed seed, so it comes out the same
        /// on every run.
        /// </summary>
        private Texture2D GetServerBackdropTexture()
        {
            if (serverBackdropTexture != null) return serverBackdropTexture;

            Texture2D[] loaded = Resources.FindObjectsOfTypeAll<Texture2D>();
            for (int i = 0; i < loaded.Length; i++)
            {
                Texture2D candidate = loaded[i];
                if (candidate != null && string.Equals(candidate.name, "starfields1", StringComparison.OrdinalIgnoreCase))
                {
                    serverBackdropTexture = candidate;
                    logger.Log("Using ADOFAI's native first-world starfield for the server background.");
                    return serverBackdropTexture;
                }
            }

            const int width = 640, height = 360;
            Color[] pixels = new Color[width * height];
            System.Random random = new System.Random(71237);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = Color.black;

            for (int i = 0; i < 260; i++)
            {
                // The bounds keep even a radius-2 star inside the array: cx ranges over
                // 3..width-4, so cx + ox stays between 1 and width-2.
                int cx = random.Next(3, width - 3);
                int cy = random.Next(3, height - 3);
                // Every 29th star has radius 2, and every 13th is tinted blue.
                int radius = i % 29 == 0 ? 2 : 1;
                Color color = i % 13 == 0 ? new Color(0.62f, 0.84f, 1f, 0.92f) : new Color(0.91f, 0.95f, 1f, 0.78f);
                for (int oy = -radius; oy <= radius; oy++)
                {
                    for (int ox = -radius; ox <= radius; ox++)
                    {
                        // Brightness falls off with distance: at radius 1 the centre gets 1, edge
                        // pixels 1 - 1/1.5 ≈ 0.33 and corners about 0.06.
                        float alpha = 1f - Mathf.Clamp01((Mathf.Sqrt(ox * ox + oy * oy) / (radius + 0.5f)));
                        int index = (cy + oy) * width + cx + ox;
                        pixels[index] = Color.Lerp(pixels[index], color, alpha * color.a);
                    }
                }
            }

            serverBackdropTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            serverBackdropTexture.name = "AdofaiSeeTogether_ServerUniverse";
            serverBackdropTexture.hideFlags = HideFlags.HideAndDontSave;
            serverBackdropTexture.filterMode = FilterMode.Bilinear;
            serverBackdropTexture.wrapMode = TextureWrapMode.Clamp;
            serverBackdropTexture.SetPixels(pixels);
            // Uploads the pixels without updating mipmaps (the texture has none) and keeps it
            // readable.
            serverBackdropTexture.Apply(false, false);
            return serverBackdropTexture;
        }

        private void ShowServerCursor()
        {
            // The original cursor state is saved only on the first call, so calling this every
            // frame never overwrites it with the forced visible state.
            if (!serverCursorCaptured)
            {
                previousCursorVisible = Cursor.visible;
                previousCursorLockMode = Cursor.lockState;
                serverCursorCaptured = true;
            }
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        private void RestoreServerCursor()
        {
            // Does nothing unless a state was captured, and clears the flag so the next Show
            // captures afresh.
            if (!serverCursorCaptured) return;
            Cursor.visible = previousCursorVisible;
            Cursor.lockState = previousCursorLockMode;
            serverCursorCaptured = false;
        }

        /// <summary>
        /// Draws a shadow offset by 8 px right and 10 px down, a fill that is darker and more
        /// opaque when strong, and 1 px highlight edges.
        /// </summary>
        private static void DrawGlassPanel(Rect rect, bool strong)
        {
            DrawSolidRect(new Rect(rect.x + 8f, rect.y + 10f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.28f));
            DrawSolidRect(rect, strong ? new Color(0.035f, 0.065f, 0.105f, 0.86f) : new Color(0.08f, 0.13f, 0.20f, 0.68f));
            DrawSolidRect(new Rect(rect.x, rect.y, rect.width, 1f), new Color(0.75f, 0.94f, 1f, 0.72f));
            DrawSolidRect(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), new Color(0.14f, 0.58f, 0.72f, 0.65f));
            DrawSolidRect(new Rect(rect.x, rect.y, 1f, rect.height), new Color(0.54f, 0.88f, 1f, 0.52f));
            DrawSolidRect(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), new Color(0.54f, 0.88f, 1f, 0.38f));
        }

        /// <summary>
        /// Draws two 16 px discs, red on the left and cyan on the right, each 17 px from the centre
        /// to its near edge.
        /// </summary>
        private void DrawPlanetMark(Vector2 center)
        {
            Color previous = GUI.color;
            GUI.color = new Color(1f, 0.28f, 0.22f, 0.98f);
            GUI.DrawTexture(new Rect(center.x - 33f, center.y - 8f, 16f, 16f), GetCircleTexture());
            GUI.color = new Color(0.2f, 0.82f, 1f, 0.98f);
            GUI.DrawTexture(new Rect(center.x + 17f, center.y - 8f, 16f, 16f), GetCircleTexture());
            GUI.color = previous;
        }

        /// <summary>
        /// The header line depends on roomActive; the "&gt;" button at the right calls
        /// SkipRoomTrack.
        /// </summary>
        private void DrawNowPlaying(Rect rect)
        {
            DrawSolidRect(rect, new Color(0.025f, 0.07f, 0.12f, 0.92f));
            DrawSolidRect(new Rect(rect.x, rect.y, 3f, rect.height), new Color(0.24f, 0.84f, 1f, 0.92f));
            GUI.Label(new Rect(rect.x + 14f, rect.y + 4f, rect.width - 62f, 18f), roomActive ? "CONNECTED  /  NOW PLAYING" : "ADOFAI SERVER  /  NOW PLAYING", nowPlayingMetaStyle);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 22f, rect.width - 62f, 26f), CurrentRoomTrackName(), nowPlayingTitleStyle);
            if (DrawActionButton(new Rect(rect.xMax - 44f, rect.y + 8f, 34f, 38f), ">", false)) SkipRoomTrack();
        }

        /// <summary>
        /// Built once: alpha is radius + 1 minus the distance from the centre, clamped to 0..1,
        /// which gives a one-pixel soft edge. Example: distance 15.5 gives 0.54, and the centre
        /// gives 1.
        /// </summary>
        private Texture2D GetCircleTexture()
        {
            if (circleTexture != null) return circleTexture;
            Color[] pixels = new Color[32 * 32]; Vector2 center = new Vector2(15.5f, 15.5f); float radius = 15.04f;
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) { float alpha = Mathf.Clamp01(radius + 1f - Vector2.Distance(new Vector2(x, y), center)); pixels[y * 32 + x] = new Color(1f, 1f, 1f, alpha); }
            circleTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false); circleTexture.hideFlags = HideFlags.HideAndDontSave; circleTexture.SetPixels(pixels); circleTexture.Apply(); return circleTexture;
        }

        /// <summary>
        /// The layout variant reserves its rect through GUILayoutUtility and then draws like the
        /// fixed-rect variant: shadow, fill that brightens on hover, top highlight, and a
        /// GUI.Button drawn with a label-based style that returns the click.
        /// </summary>
        private bool DrawActionButton(string text, bool primary, params GUILayoutOption[] options)
        {
            Rect rect = GUILayoutUtility.GetRect(new GUIContent(text), buttonTextStyle, options);
            bool hover = rect.Contains(Event.current.mousePosition);
            Color fill = primary ? (hover ? new Color(0.16f, 0.79f, 0.98f, 0.98f) : new Color(0.08f, 0.58f, 0.82f, 0.96f)) : (hover ? new Color(0.20f, 0.29f, 0.40f, 0.92f) : new Color(0.1f, 0.17f, 0.27f, 0.82f));
            DrawSolidRect(new Rect(rect.x + 2f, rect.y + 3f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.24f));
            DrawSolidRect(rect, fill);
            DrawSolidRect(new Rect(rect.x, rect.y, rect.width, 1f), new Color(0.82f, 0.96f, 1f, hover ? 0.88f : 0.48f));
            return GUI.Button(rect, text, buttonTextStyle);
        }

        /// <summary>
        /// The fixed-rect variant for controls outside GUILayout; hover is tested against the
        /// current event's mouse position.
        /// </summary>
        private bool DrawActionButton(Rect rect, string text, bool primary)
        {
            bool hover = rect.Contains(Event.current.mousePosition);
            Color fill = primary ? (hover ? new Color(0.16f, 0.79f, 0.98f, 0.98f) : new Color(0.08f, 0.58f, 0.82f, 0.96f)) : (hover ? new Color(0.20f, 0.29f, 0.40f, 0.92f) : new Color(0.1f, 0.17f, 0.27f, 0.82f));
            DrawSolidRect(new Rect(rect.x + 2f, rect.y + 3f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.24f));
            DrawSolidRect(rect, fill);
            DrawSolidRect(new Rect(rect.x, rect.y, rect.width, 1f), new Color(0.82f, 0.96f, 1f, hover ? 0.88f : 0.48f));
            return GUI.Button(rect, text, buttonTextStyle);
        }
    }
}
