/*
 * Draws the room system's IMGUI screens: name entry, the room browser with its create and join
 * tabs, the ready room and its footer, and the Back/Close routing between them. Every Draw method
 * runs on each GUI pass and turns clicks into writes to shared controller fields such as screen,
 * tabTarget, draftSettings, roomError and the requested kick or transfer ids. Name saving leads to
 * either the browser or the ready screen, depending on roomActive. Footers draw at absolute Rects
 * passed in by the caller, while the screens use automatic layout.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityModManagerNet;

namespace RealtimeHub
{
    public sealed partial class RoomSystemController : MonoBehaviour
    {
        /// <summary>
        /// Checkbox row built from plain rects. It returns the possibly flipped value instead of
        /// storing it, so callers must assign the result back, as in rememberName = DrawToggle(...,
        /// rememberName).
        /// </summary>
        private bool DrawToggle(string text, bool value)
        {
            var row = GUILayoutUtility.GetRect(new GUIContent(text), buttonTextStyle,
                GUILayout.Height(40f), GUILayout.ExpandWidth(true));
            // Hover is checked against the current event's mouse position on every pass, so the
            // highlight follows the cursor without any stored state.
            bool hover = row.Contains(Event.current.mousePosition);
            DrawSolidRect(row, hover
                ? new Color(0.13f, 0.22f, 0.33f, 0.72f)
                : new Color(0.07f, 0.12f, 0.20f, 0.58f));
            var box = new Rect(row.x + 8f, row.y + 10f, 20f, 20f);
            DrawSolidRect(box, value
                ? new Color(0.12f, 0.78f, 0.94f, 1f)
                : new Color(0.16f, 0.22f, 0.30f, 1f));
            // The "X" mark is drawn only when the value is true. An unchecked box is just the
            // darker square.
            if (value)
            {
                GUI.Label(new Rect(box.x, box.y - 2f, box.width, box.height + 3f),
                    "X", centeredStyle);
            }
            GUI.Label(new Rect(row.x + 38f, row.y, row.width - 46f, row.height), text);
            // An invisible button covering the whole row makes a click anywhere on it, not only on
            // the box, flip the value.
            if (GUI.Button(row, GUIContent.none, GUIStyle.none))
            {
                value = !value;
            }
            return value;
        }

        /// <summary>
        /// Routes Back/Close by the current screen. Settings returns to whichever screen opened it.
        /// TagSetup returns to Ready before a session starts, or closes after. Ready in an active
        /// room closes the overlay once the session has started, and otherwise leaves the room for
        /// the browser. Every other screen falls through to CloseScreen.
        /// </summary>
        private void HandleScreenClose()
        {
            // Cleared first so an error from the screen being left is not shown on the next one.
            roomError = "";
            if (screen == RoomScreen.Settings)
            {
                screen = settingsReturnScreen;
                // The player becomes responsive and is returned from the portal only when the
                // return target is Closed, for example Settings opened from the ready screen stays
                // in the overlay.
                SetPlayerResponsive(screen == RoomScreen.Closed);
                if (screen == RoomScreen.Closed) ReturnPlayerFromPortal();
            }
            else if (screen == RoomScreen.TagSetup)
            {
                // Before a session starts, the player goes back to Ready and stays unresponsive.
                // Once it has started, the overlay closes and the player is responsive again, so
                // the next two calls follow sessionStarted.
                screen = sessionStarted ? RoomScreen.Closed : RoomScreen.Ready;
                SetPlayerResponsive(sessionStarted);
                if (screen == RoomScreen.Closed) ReturnPlayerFromPortal();
            }
            else if (screen == RoomScreen.Ready && roomActive)
            {
                if (sessionStarted)
                {
                    screen = RoomScreen.Closed;
                    SetPlayerResponsive(true);
                    ReturnPlayerFromPortal();
                }
                else
                {
                    ReturnToRoomBrowser();
                }
            }
            else
            {
                CloseScreen();
            }
        }

        /// <summary>
        /// Centres a 420-pixel column with the name field, the remember toggle, any error from the
        /// last save attempt, and the Save button.
        /// </summary>
        private void DrawNameScreen()
        {
            GUILayout.FlexibleSpace();
            GUILayout.Label("YOUR PLAYER NAME", titleStyle, GUILayout.Height(44f));
            GUILayout.Space(32f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(GUILayout.Width(420f));
            GUILayout.Label("Display name");
            // The field is capped at 24 characters. A null name is shown as an empty field rather
            // than being passed through.
            displayName = GUILayout.TextField(displayName ?? "", 24, fieldStyle,
                GUILayout.Height(42f));
            rememberName = DrawToggle("Save name for future sessions", rememberName);
            GUILayout.Space(18f);
            if (!string.IsNullOrEmpty(roomError))
            {
                GUILayout.Label(roomError, centeredStyle);
            }
            if (DrawActionButton("Save", true, GUILayout.Height(44f)))
            {
                SaveProfileAndContinue();
            }
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.FlexibleSpace();
        }

        /// <summary>
        /// Cleans the typed name and refuses an empty result, leaving the user on this screen with
        /// an error. Otherwise it stores the remember choice, applies the name locally, then either
        /// re-announces to the current room and returns to Ready/Closed, or opens the browser on
        /// the join tab.
        /// </summary>
        private void SaveProfileAndContinue()
        {
            displayName = CleanName(displayName);
            if (displayName.Length == 0)
            {
                roomError = "Enter a display name.";
                return;
            }
            // The flag is written whether it is on or off, so turning it off is also remembered.
            PlayerPrefs.SetInt(RememberNameKey, rememberName ? 1 : 0);
            if (rememberName)
            {
                PlayerPrefs.SetString(ProfileNameKey, displayName);
            }
            else
            {
                // Turning remember off also removes any name saved earlier, so it will not be
                // prefilled later.
                PlayerPrefs.DeleteKey(ProfileNameKey);
            }
            PlayerPrefs.Save();
            SetLocalMemberName();
            if (roomActive)
            {
                // In an active room, the new name is sent to the peers, and the station board is
                // redrawn after the screen change.
                SendHello();
                screen = sessionStarted ? RoomScreen.Closed : RoomScreen.Ready;
                SetPlayerResponsive(sessionStarted);
                UpdateStationBoard();
            }
            else
            {
                screen = RoomScreen.Browser;
                // Setting both the target and the position to 1 shows the join tab at once instead
                // of sliding to it from the create tab.
                tabTarget = tabPosition = 1f;
                RefreshRooms();
            }
        }

        /// <summary>
        /// The tab buttons only set tabTarget, with 0 for create and 1 for join. The selected tab
        /// is read with a 0.5 threshold. Both panels are always drawn inside a clipping group and
        /// shifted by tabPosition. With a width of 600 and tabPosition 0.25, the create panel sits
        /// at x=-150 and the join panel at x=450, so each shows partly.
        /// </summary>
        private void DrawBrowserScreen(float width, float height)
        {
            GUILayout.Label("ADOFAI SERVERS", titleStyle, GUILayout.Height(42f));
            GUILayout.Space(12f);
            GUILayout.BeginHorizontal();
            bool createSelected = tabTarget < 0.5f;
            if (DrawActionButton("CREATE ROOM", createSelected,
                GUILayout.Height(44f), GUILayout.ExpandWidth(true)))
            {
                tabTarget = 0f;
            }
            if (DrawActionButton("LOBBY & ROOMS", !createSelected,
                GUILayout.Height(44f), GUILayout.ExpandWidth(true)))
            {
                tabTarget = 1f;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(12f);

            // The panel height is the screen height minus 148, but never under 150. For example, a
            // height of 250 still gives 150.
            var panelArea = GUILayoutUtility.GetRect(width,
                Mathf.Max(150f, height - 148f), GUILayout.ExpandWidth(true));
            GUI.BeginGroup(panelArea);
            float panelWidth = panelArea.width;
            var createRect = new Rect(-tabPosition * panelWidth, 0f,
                panelWidth, panelArea.height);
            var joinRect = new Rect((1f - tabPosition) * panelWidth, 0f,
                panelWidth, panelArea.height);
            GUILayout.BeginArea(createRect);
            DrawCreateRoomPanel(panelArea.height);
            GUILayout.EndArea();
            GUILayout.BeginArea(joinRect);
            DrawJoinRoomPanel();
            GUILayout.EndArea();
            GUI.EndGroup();
            // While the create panel is scrolled more than 2 pixels, an opaque 7-pixel strip
            // covers the top edge of the panel. It leaves 18 pixels on the right so the scrollbar
            // stays uncovered.
            if (createSelected && createScroll.y > 2f) {
                DrawSolidRect(new Rect(panelArea.x, panelArea.y,
                    Mathf.Max(0f, panelArea.width - 18f), 7f),
                    new Color(0.008f, 0.018f, 0.032f, 1f));
            }
        }

        /// <summary>
        /// Edits the draft room in a scroll view: name (up to 48 characters), password (up to 64),
        /// player cap, rule toggles and mode, plus the tag options when Tag is chosen.
        /// </summary>
        private void DrawCreateRoomPanel(float availableHeight)
        {
            createScroll = GUILayout.BeginScrollView(createScroll,
                GUILayout.Height(Mathf.Max(120f, availableHeight)));
            GUILayout.Label("Room name");
            draftSettings.Name = GUILayout.TextField(draftSettings.Name ?? "", 48,
                fieldStyle, GUILayout.Height(40f));
            GUILayout.Label("Password (optional)");
            draftPassword = GUILayout.PasswordField(draftPassword ?? "", '*', 64,
                fieldStyle, GUILayout.Height(40f));
            GUILayout.Space(5f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Maximum players", GUILayout.Width(150f));
            maxPlayersText = GUILayout.TextField(maxPlayersText, 3,
                fieldStyle, GUILayout.Width(62f), GUILayout.Height(36f));
            // Typed text that parses is clamped into 1..100. Text that does not parse leaves
            // MaxPlayers unchanged. Typing "250" sets MaxPlayers to 100 but leaves the text as
            // "250". The slider then also reads 100, so the check below finds no change and does
            // not rewrite the text.
            if (int.TryParse(maxPlayersText, out int typedPlayers))
            {
                draftSettings.MaxPlayers = Mathf.Clamp(typedPlayers, 1, 100);
            }
            int newPlayers = Mathf.RoundToInt(GUILayout.HorizontalSlider(
                draftSettings.MaxPlayers, 1f, 100f));
            // Only a real slider move overwrites the text box, so typing is not replaced by the
            // slider's value while keys are pressed.
            if (newPlayers != draftSettings.MaxPlayers)
            {
                draftSettings.MaxPlayers = newPlayers;
                maxPlayersText = newPlayers.ToString();
            }
            GUILayout.Label(draftSettings.MaxPlayers.ToString(), GUILayout.Width(28f));
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);

            GUILayout.Label("ROOM OPTIONS", sectionStyle, GUILayout.Height(26f));
            draftSettings.FollowHostLevel = DrawToggle("Follow Host's Level",
                draftSettings.FollowHostLevel);
            draftSettings.DeathLink = DrawToggle("Death Link",
                draftSettings.DeathLink);
            draftSettings.TileOccupancy = DrawToggle("Tile Occupancy",
                draftSettings.TileOccupancy);
            GUILayout.Space(12f);
            GUILayout.Label("GAME MODE", sectionStyle, GUILayout.Height(26f));
            GUILayout.BeginHorizontal();
            // The three mode buttons act as a radio group. Each one is highlighted when it matches
            // the current draft mode, and a click sets that mode.
            bool standard = draftSettings.Mode == RoomMode.Standard;
            if (DrawActionButton("Standard", standard,
                GUILayout.Height(36f), GUILayout.ExpandWidth(true)))
            {
                draftSettings.Mode = RoomMode.Standard;
            }
            bool competitive = draftSettings.Mode == RoomMode.Competitive;
            if (DrawActionButton("Competitive", competitive,
                GUILayout.Height(36f), GUILayout.ExpandWidth(true)))
            {
                draftSettings.Mode = RoomMode.Competitive;
            }
            bool tag = draftSettings.Mode == RoomMode.Tag;
            if (DrawActionButton("Tag", tag,
                GUILayout.Height(36f), GUILayout.ExpandWidth(true)))
            {
                draftSettings.Mode = RoomMode.Tag;
            }
            GUILayout.EndHorizontal();
            if (draftSettings.Mode == RoomMode.Tag)
            {
                DrawTagCreationOptions();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Footer for the browser, drawn at fixed offsets inside the given rect. Settings records
        /// Browser as its return screen. The rest of the footer depends on the chosen tab.
        /// </summary>
        private void DrawBrowserFooter(Rect footer)
        {
            DrawSolidRect(footer, new Color(0.025f, 0.065f, 0.11f, 0.96f));
            DrawSolidRect(new Rect(footer.x, footer.y, footer.width, 2f),
                new Color(0.16f, 0.77f, 0.95f, 0.86f));
            if (DrawActionButton(new Rect(footer.x + 10f, footer.y + 12f, 116f, 40f),
                "SETTINGS", false))
            {
                settingsReturnScreen = RoomScreen.Browser;
                screen = RoomScreen.Settings;
            }
            // This uses tabTarget, not the sliding position, so the footer switches as soon as a
            // tab is clicked.
            if (tabTarget < 0.5f)
            {
                string createHint = ModeName(draftSettings.Mode).ToUpperInvariant();
                bool showError = !string.IsNullOrEmpty(roomError);
                // A room error takes the place of the mode hint and uses the centred style. The
                // label keeps a width of at least 120 on narrow footers.
                GUI.Label(new Rect(footer.x + 144f, footer.y + 10f,
                    Mathf.Max(120f, footer.width - 500f), 42f),
                    showError ? roomError : createHint + " ROOM READY TO CREATE",
                    showError ? centeredStyle : sectionStyle);
                string createLabel = pendingCreate == null ? "CREATE ROOM" : "CREATING...";
                var createRect = new Rect(footer.xMax - 330f, footer.y + 8f,
                    320f, 46f);
                // While a create is pending, the button is still drawn with "CREATING..." but its
                // click result is ignored, so CreateRoom cannot start twice.
                if (pendingCreate == null && DrawActionButton(createRect, createLabel, true))
                {
                    CreateRoom();
                }
                else if (pendingCreate != null)
                {
                    DrawActionButton(createRect, createLabel, true);
                }
            }
            else
            {
                GUI.Label(new Rect(footer.x + 144f, footer.y + 10f,
                    footer.width - 300f, 42f),
                    refreshingRooms ? "SEARCHING FOR STEAM ROOMS..." :
                    "PUBLIC LOBBY AND TEMPORARY ROOMS", sectionStyle);
                if (DrawActionButton(new Rect(footer.xMax - 150f, footer.y + 11f,
                    140f, 40f), "REFRESH", true))
                {
                    RefreshRooms();
                }
            }
        }

        /// <summary>
        /// Tag-only draft options: the rule variant is a radio group of three buttons. Minutes and
        /// random taggers are kept as raw text, limited to 3 and 2 characters, and are not parsed
        /// in this method.
        /// </summary>
        private void DrawTagCreationOptions()
        {
            GUILayout.BeginVertical(cardStyle);
            GUILayout.Label("Tag rules", subtitleStyle, GUILayout.Height(24f));
            GUILayout.BeginHorizontal();
            bool normal = draftSettings.TagMode == TagMode.Normal;
            bool infection = draftSettings.TagMode == TagMode.Infection;
            bool elimination = draftSettings.TagMode == TagMode.Elimination;
            if (DrawActionButton("Normal", normal,
                GUILayout.Height(34f), GUILayout.ExpandWidth(true)))
            {
                draftSettings.TagMode = TagMode.Normal;
            }
            if (DrawActionButton("Infection", infection,
                GUILayout.Height(34f), GUILayout.ExpandWidth(true)))
            {
                draftSettings.TagMode = TagMode.Infection;
            }
            if (DrawActionButton("Elimination", elimination,
                GUILayout.Height(34f), GUILayout.ExpandWidth(true)))
            {
                draftSettings.TagMode = TagMode.Elimination;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Minutes (1-999)", GUILayout.Width(130f));
            roundMinutesText = GUILayout.TextField(roundMinutesText, 3,
                fieldStyle, GUILayout.Width(64f), GUILayout.Height(31f));
            GUILayout.Space(18f);
            GUILayout.Label("Random taggers", GUILayout.Width(120f));
            randomTaggersText = GUILayout.TextField(randomTaggersText, 2,
                fieldStyle, GUILayout.Width(58f), GUILayout.Height(31f));
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Shows the current room's settings card and member list. The player count adds 1 to
        /// peers.Count for the local player, so a room with 2 peers shows 3.
        /// </summary>
        private void DrawReadyScreen(float availableHeight)
        {
            GUILayout.Label(settings.IsPublicLobby ? "MAIN LOBBY" : "PARTY ROOM",
                titleStyle, GUILayout.Height(40f));
            GUILayout.Label(settings.Name, subtitleStyle, GUILayout.Height(26f));
            GUILayout.BeginVertical(cardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(ModeName(settings.Mode).ToUpperInvariant(),
                sectionStyle, GUILayout.Width(150f));
            GUILayout.Label((peers.Count + 1) + "/" + settings.MaxPlayers + " PLAYERS", GUILayout.Width(150f));
            GUILayout.Label(settings.PasswordHash.Length > 0 ? "PASSWORD ROOM" : "OPEN ROOM",
                portalListStyle, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            // Each rule adds its own text, so an empty string means no rule is on and the fallback
            // line is shown.
            string rules = (settings.FollowHostLevel ? "FOLLOW HOST    " : "") +
                (settings.DeathLink ? "DEATH LINK    " : "") +
                (settings.TileOccupancy ? "TILE OCCUPANCY" : "");
            GUILayout.Label(rules.Length == 0 ? "No extra room rules" : rules,
                mutedStyle, GUILayout.Height(24f));
            // Only the host of a private room that has a password sees it, masked until Reveal is
            // clicked.
            if (isHost && !settings.IsPublicLobby && settings.PasswordHash.Length > 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Password", GUILayout.Width(90f));
                GUILayout.Label(revealRoomPassword ? currentRoomPassword : "********",
                    GUILayout.ExpandWidth(true));
                if (DrawActionButton(revealRoomPassword ? "Hide" : "Reveal", false,
                    GUILayout.Width(88f), GUILayout.Height(28f)))
                {
                    revealRoomPassword = !revealRoomPassword;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
            GUILayout.Label("PLAYERS", sectionStyle, GUILayout.Height(26f));
            // The list gets the height left after the header and card, which is 188 less, with at
            // least 74. This scroll view shares joinScroll with the browser's join panel.
            float listHeight = Mathf.Max(74f, availableHeight - 188f);
            joinScroll = GUILayout.BeginScrollView(joinScroll, GUILayout.Height(listHeight));
            DrawReadyMember(LocalId, displayName, isHost, true);
            // The peers are copied into a new list on each pass and sorted by name ignoring case.
            // The local player is always listed first, and the host is marked by comparing ids
            // with HostId.
            var sortedPeers = new List<RoomPeer>(peers.Values);
            sortedPeers.Sort((left, right) => string.Compare(left.Name, right.Name,
                StringComparison.OrdinalIgnoreCase));
            foreach (var peer in sortedPeers)
            {
                DrawReadyMember(peer.Id, peer.Name, peer.Id == HostId, false);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Ready-room footer. Settings appears only for the host of a private room, and it pushes
        /// the main button 154 pixels to the right. Leave is always shown. The main button fills
        /// the space between them, with at least 150 pixels.
        /// </summary>
        private void DrawReadyFooter(Rect footer)
        {
            DrawSolidRect(footer, new Color(0.025f, 0.065f, 0.11f, 0.96f));
            DrawSolidRect(new Rect(footer.x, footer.y, footer.width, 2f),
                new Color(0.16f, 0.77f, 0.95f, 0.86f));
            float leftX = footer.x + 10f;
            if (isHost && !settings.IsPublicLobby)
            {
                if (DrawActionButton(new Rect(leftX, footer.y + 11f,
                    142f, 40f), "SETTINGS", false))
                {
                    settingsReturnScreen = RoomScreen.Ready;
                    screen = RoomScreen.Settings;
                }
                leftX += 154f;
            }
            var leaveRect = new Rect(footer.xMax - 142f, footer.y + 11f,
                132f, 40f);
            if (DrawActionButton(leaveRect, "LEAVE ROOM", false))
            {
                ReturnToRoomBrowser();
            }
            var readyRect = new Rect(leftX, footer.y + 8f,
                Mathf.Max(150f, leaveRect.x - leftX - 12f), 46f);
            // An unstarted public lobby offers everyone the entry button. Once it has started, the
            // host and non-host branches below apply as for any room.
            if (settings.IsPublicLobby && !sessionStarted)
            {
                if (DrawActionButton(readyRect, "ENTER MAIN LOBBY", true))
                {
                    StartRoomSession(false);
                }
            }
            else if (isHost)
            {
                // Only Tag needs two players. With no peers, 0 + 1 >= 2 is false, so the host sees
                // the waiting notice. Every other mode can start solo.
                bool hasPartner = settings.Mode != RoomMode.Tag || peers.Count + 1 >= 2;
                if (sessionStarted)
                {
                    if (DrawActionButton(readyRect, "END MATCH", true))
                    {
                        ReturnRoomAfterMatch(true);
                    }
                }
                else if (hasPartner)
                {
                    string hostLabel = settings.Mode == RoomMode.Tag
                        ? "SET UP TAG" : "START GAME";
                    if (DrawActionButton(readyRect, hostLabel, true))
                    {
                        StartRoomSession();
                    }
                }
                else
                {
                    DrawSolidRect(readyRect, new Color(0.09f, 0.14f, 0.21f, 0.94f));
                    GUI.Label(readyRect, "WAITING FOR A SECOND PLAYER", buttonTextStyle);
                }
            }
            else
            {
                // Non-hosts get an inert status plate instead of a button, showing whether a match
                // is running.
                DrawSolidRect(readyRect, new Color(0.09f, 0.14f, 0.21f, 0.94f));
                GUI.Label(readyRect, sessionStarted ? "MATCH IN PROGRESS" :
                    "WAITING FOR HOST", buttonTextStyle);
            }
        }

        /// <summary>
        /// One member row with a badge: HOST wins over YOU, and YOU wins over READY. The host of a
        /// private room gets Transfer and Kick on other rows, and these only record the target id.
        /// </summary>
        private void DrawReadyMember(ulong id, string playerName, bool host, bool local)
        {
            GUILayout.BeginHorizontal(cardStyle);
            GUILayout.Label(CleanName(playerName), GUILayout.ExpandWidth(true),
                GUILayout.Height(28f));
            GUILayout.Label(host ? "HOST" : (local ? "YOU" : "READY"),
                host ? firstPlaceStyle : portalListStyle,
                GUILayout.Width(72f), GUILayout.Height(28f));
            if (isHost && !local && !settings.IsPublicLobby)
            {
                if (DrawActionButton("Transfer", false,
                    GUILayout.Width(88f), GUILayout.Height(28f)))
                {
                    requestedTransferId = id;
                }
                if (DrawActionButton("Kick", false,
                    GUILayout.Width(64f), GUILayout.Height(28f)))
                {
                    requestedKickId = id;
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Leaves the room, then shows the browser. The player is set unresponsive because the
        /// overlay stays open, and the listings are refreshed.
        /// </summary>
        private void ReturnToRoomBrowser()
        {
            LeaveRoom("Returned to room browser.");
            screen = RoomScreen.Browser;
            SetPlayerResponsive(false);
            RefreshRooms();
        }

        /// <summary>
        /// Lists the fetched rooms under a status line. The "no rooms" notice appears only after a
        /// search has finished with zero results, not while refreshing.
        /// </summary>
        private void DrawJoinRoomPanel()
        {
            GUILayout.Label(refreshingRooms ? "SEARCHING STEAM ROOMS..." :
                status.ToUpperInvariant(), sectionStyle, GUILayout.ExpandWidth(true));
            if (!string.IsNullOrEmpty(roomError))
                GUILayout.Label(roomError, centeredStyle, GUILayout.Height(36f));
            joinScroll = GUILayout.BeginScrollView(joinScroll);
            if (!refreshingRooms && roomListings.Count == 0)
            {
                GUILayout.Space(80f);
                GUILayout.Label("No public See Together rooms are open.",
                    centeredStyle, GUILayout.Height(40f));
            }
            for (int i = 0; i < roomListings.Count; i++)
            {
                DrawServerListing(roomListings[i]);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Draws one listing card by hand inside a layout rect. Password rooms get a 128-pixel row
        /// instead of a 90-pixel one to fit the password field. The Join button is centred
        /// vertically, at y+24 for 90 and at y+43 for 128.
        /// </summary>
        private void DrawServerListing(RoomListing listing)
        {
            bool publicLobby = listing.Settings.IsPublicLobby;
            bool protectedRoom = listing.Settings.PasswordHash.Length > 0;
            float rowHeight = protectedRoom ? 128f : 90f;
            var area = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                GUILayout.Height(rowHeight), GUILayout.ExpandWidth(true));
            Color background = publicLobby
                ? new Color(0.025f, 0.12f, 0.15f, 0.92f)
                : new Color(0.085f, 0.07f, 0.13f, 0.90f);
            // Paints in order: a shadow offset by 5 and 7 pixels, the background, the left accent
            // bar, and the top highlight line. Each layer covers the one before it.
            DrawSolidRect(new Rect(area.x + 5f, area.y + 7f,
                area.width, area.height), new Color(0f, 0f, 0f, 0.30f));
            DrawSolidRect(area, background);
            DrawSolidRect(new Rect(area.x, area.y, 5f, area.height),
                publicLobby ? new Color(0.15f, 0.88f, 0.94f, 1f) :
                new Color(1f, 0.30f, 0.25f, 0.95f));
            DrawSolidRect(new Rect(area.x, area.y, area.width, 1f),
                new Color(0.84f, 0.96f, 1f, 0.62f));
            // GUI.color is saved and restored so the green or orange tint applies only to the
            // status dot.
            Color oldColor = GUI.color;
            GUI.color = publicLobby
                ? new Color(0.28f, 1f, 0.62f, 1f)
                : new Color(1f, 0.64f, 0.30f, 1f);
            GUI.DrawTexture(new Rect(area.x + 20f, area.y + 20f, 14f, 14f),
                GetCircleTexture());
            GUI.color = oldColor;
            GUI.Label(new Rect(area.x + 46f, area.y + 10f, area.width - 260f, 34f),
                publicLobby ? "MAIN LOBBY" :
                listing.Settings.Name.ToUpperInvariant(), sectionStyle);
            GUI.Label(new Rect(area.xMax - 202f, area.y + 12f, 70f, 28f),
                listing.Members + "/" + listing.Settings.MaxPlayers, portalListStyle);
            string modes = ModeName(listing.Settings.Mode).ToUpperInvariant() +
                (listing.Settings.FollowHostLevel ? "  |  FOLLOW HOST" : "") +
                (listing.Settings.DeathLink ? "  |  DEATH LINK" : "") +
                (listing.Settings.TileOccupancy ? "  |  TILE OCCUPANCY" : "");
            GUI.Label(new Rect(area.x + 20f, area.y + 48f, area.width - 250f, 24f),
                modes, mutedStyle);
            if (protectedRoom)
            {
                GUI.Label(new Rect(area.x + 20f, area.y + 80f, 92f, 30f),
                    "PASSWORD", mutedStyle);
                // The typed password is kept on the listing object, so it persists across passes
                // for as long as that listing is kept.
                listing.PasswordInput = GUI.PasswordField(
                    new Rect(area.x + 116f, area.y + 78f,
                    Mathf.Max(120f, area.width - 356f), 32f),
                    listing.PasswordInput ?? "", '*', 64, fieldStyle);
            }
            if (DrawActionButton(new Rect(area.xMax - 132f,
                area.y + (rowHeight - 42f) * 0.5f, 112f, 42f),
                publicLobby ? "ENTER" : "JOIN", true))
            {
                JoinListing(listing);
            }
            // Adds 8 pixels of layout space after each card, which also leaves room for the shadow
            // that extends below the row.
            GUILayout.Space(8f);
        }
    }
}
