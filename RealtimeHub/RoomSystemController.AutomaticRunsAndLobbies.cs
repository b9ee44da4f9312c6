/*
 * Drives scripted multi-client test runs and the room lobby flow, all from per-frame calls that
 * read and write shared controller fields. Each automatic run is a stage machine whose stage
 * counter and deadline in unscaled seconds survive between frames. It takes screenshots and log
 * lines at fixed points, and it ends by clearing its own enable flag. The lobby half starts Steam
 * create, join and search tasks and keeps at most one create or join in flight.
 * ProcessPendingTasks then polls those tasks, turns finished ones into room state and enters the
 * room. LateUpdate pulls the camera to the current floor after the native camera update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RealtimeHub
{
    public sealed partial class RoomSystemController : MonoBehaviour
    {
        /// <summary>
        /// Runs on every call in two phases split by automaticLevelEvidenceEntered. In the
        /// level-select phase it flips planet direction and takes three screenshots, then enters
        /// level "2-X". In the level phase it steps through loaded, start, autoplay and
        /// player-control, then takes three more screenshots. Each step returns right away, so at
        /// most one step runs per call.
        /// </summary>
        private void RunAutomaticMotionEvidence()
        {
            // Motion evidence needs a local room, a started session, at least one peer and a live
            // game controller; otherwise nothing is touched.
            if (!automaticMotionEvidence || !isLocalRoom ||
                !sessionStarted || peers.Count < 1 ||
                scrController.instance == null)
                return;

            Scene scene = SceneManager.GetActiveScene();
            if (automaticLevelEvidenceEntered)
            {
                // Level phase: wait until the world is synchronized and the level-select scene has
                // been left, so the first capture shows the loaded level.
                if (!RealtimeHubClient.IsSynchronizedWorld() ||
                    scene.name == "scnLevelSelect")
                    return;
                scrController gameController = scrController.instance;
                // Both planets and their renderers must exist before the first capture; until they
                // do, no flag is set and the check repeats on the next call.
                if (gameController.planetRed == null ||
                    gameController.planetBlue == null ||
                    gameController.planetRed.planetRenderer == null ||
                    gameController.planetBlue.planetRenderer == null)
                    return;
                // Built-in autoplay is the native move; the dancing
                // planets prove both clients are in the same level.
                if (!automaticLevelMotionStarted)
                {
                    // The flag is set before the capture so the "loaded" branch can run only once
                    // per run.
                    automaticLevelMotionStarted = true;
                    // Capture the loaded scene before anything moves and
                    // start the run after a short delay.
                    automaticLevelMotionStartedAt = Time.unscaledTime + 0.75f;
                    CaptureAutomaticLevelPhase("loaded");
                    automaticLevelLoadedCaptured = true;
                    // Only a controller still in PrepareLevel is pushed to its start state; any
                    // other state is left for the native flow.
                    if (gameController.currentState == States.PrepareLevel)
                        gameController.ChangeToStartState();
                    logger.Log("Automatic room test initialized native level state=" + gameController.currentState + ".");
                    return;
                }
                if (!automaticLevelStartInputSent)
                {
                    // Until the start deadline, only the "start" capture can happen. It fires when
                    // 0.35 s or less remain: if loaded ran at t=10.00, the deadline is 10.75 and
                    // the capture fires on the first frame at or after t=10.40.
                    if (Time.unscaledTime < automaticLevelMotionStartedAt)
                    {
                        if (!automaticLevelStartCaptured &&
                            automaticLevelMotionStartedAt - Time.unscaledTime <= 0.35f)
                        {
                            CaptureAutomaticLevelPhase("start");
                            automaticLevelStartCaptured = true;
                        }
                        return;
                    }
                    // Both clients use their normal controller state
                    // machine; no motion is assigned to a planet directly.
                    automaticLevelStartInputSent = true;
                    scrPlayer autoPlayer = gameController.playerOne;
                    if (autoPlayer != null)
                    {
                        // ToggleAutoplay flips the setting, so it is called only when autoplay is
                        // off; calling it when already on would turn autoplay off.
                        if (!autoPlayer.auto && scrUIController.instance != null)
                            scrUIController.instance.ToggleAutoplay();
                        // levelWasSkipped stays set only while the controller is in PreStart; the
                        // next branch clears it on the first call where the state has moved on.
                        gameController.levelWasSkipped = true;
                    }
                    automaticLevelMotionStartedAt = Time.unscaledTime + 2f;
                    logger.Log("Automatic room test started native level gameplay: state=" + gameController.currentState + ", autoplay=" + (autoPlayer != null && autoPlayer.auto) + ".");
                    return;
                }
                if (!automaticLevelGameplayEntered)
                {
                    // Clearing the flag outside PreStart means it lasts only across the start
                    // transition, not into gameplay.
                    if (gameController.levelWasSkipped &&
                        gameController.currentState != States.PreStart)
                        gameController.levelWasSkipped = false;
                    // Gameplay counts as entered only when the controller reaches PlayerControl;
                    // until then the branch returns and checks again on the next call.
                    if (gameController.currentState == States.PlayerControl)
                    {
                        automaticLevelGameplayEntered = true;
                        if (!automaticLevelControlCaptured)
                        {
                            CaptureAutomaticLevelPhase("player-control");
                            automaticLevelControlCaptured = true;
                        }
                    }
                    if (!automaticLevelGameplayEntered)
                        return;
                    // The first in-level motion screenshot is due 4 s after PlayerControl is first
                    // seen.
                    automaticMotionEvidenceAt = Time.unscaledTime + 4f;
                    return;
                }
                // In-level screenshots come every 4 s. After the third, automaticMotionEvidence is
                // cleared, so the guard at the top stops the whole run.
                if (Time.unscaledTime >= automaticMotionEvidenceAt)
                {
                    string role = LocalRoleSlug();
                    // The count before incrementing gives file numbers 1, 2 and 3. The count was
                    // reset to 0 before entering the level, so level files start again at 1.
                    string file = Path.Combine(Path.GetTempPath(), "adofai-see-together-level-motion-" + role + "-" + (automaticMotionEvidenceCount + 1) + ".png");
                    ScreenCapture.CaptureScreenshot(file);
                    automaticMotionEvidenceCount++;
                    automaticMotionEvidenceAt = Time.unscaledTime + 4f;
                    logger.Log("Automatic level motion screenshot: " + file);
                    if (automaticMotionEvidenceCount >= 3)
                        automaticMotionEvidence = false;
                }
                return;
            }
            // Level-select phase: the run does nothing in any other scene until the level is
            // entered.
            if (scene.name != "scnLevelSelect")
                return;
            // A deadline of 0 or less means unset. The first call schedules the first room
            // screenshot 6 s ahead.
            if (automaticMotionEvidenceAt <= 0f)
                automaticMotionEvidenceAt = Time.unscaledTime + 6f;
            if (scrController.instance.planetarySystem != null)
            {
                // The direction switches every 4 s: t=5 gives floor 1 (odd, true) and t=9 gives 2
                // (even, false). The host takes the opposite value, so the two clients turn their
                // planets in opposite directions at the same time.
                bool cw = Mathf.FloorToInt(Time.unscaledTime / 4f) % 2 == 1;
                scrController.instance.planetarySystem.isCW =
                    isHost ? !cw : cw;
            }
            if (Time.unscaledTime < automaticMotionEvidenceAt)
                return;
            // Geometry is logged only once, right before the first room screenshot.
            if (!automaticGeometryLogged)
            {
                automaticGeometryLogged = true;
                LogAutomaticPlanetGeometry("red", scrController.instance.planetRed);
                LogAutomaticPlanetGeometry("blue", scrController.instance.planetBlue);
            }
            string roleSlug = LocalRoleSlug();
            string tempFile = Path.Combine(Path.GetTempPath(), "adofai-see-together-room-motion-" + roleSlug + "-" + (automaticMotionEvidenceCount + 1) + ".png");
            ScreenCapture.CaptureScreenshot(tempFile);
            automaticMotionEvidenceCount++;
            automaticMotionEvidenceAt = Time.unscaledTime + 5f;
            logger.Log("Automatic room motion screenshot: " + tempFile);
            // After three room screenshots, the count and deadline are reset and the level flag is
            // set before EnterLevel. The next call then takes the level branch, and its numbering
            // restarts.
            if (automaticMotionEvidenceCount >= 3)
            {
                automaticMotionEvidenceCount = 0;
                automaticMotionEvidenceAt = 0f;
                automaticLevelEvidenceEntered = true;
                logger.Log("Automatic room test entering built-in level 2-X on both clients.");
                scrController.instance.EnterLevel("2-X", false);
            }
        }

        /// <summary>
        /// Any role other than Player1 or Player2 maps to "player3", so every screenshot name has a
        /// role part.
        /// </summary>
        private string LocalRoleSlug()
        {
            return localRole == LocalLinkRole.Player1 ? "player1" :
                localRole == LocalLinkRole.Player2 ? "player2" : "player3";
        }

        /// <summary>
        /// The file name holds the phase and role but no counter, so capturing the same phase again
        /// overwrites the earlier file.
        /// </summary>
        private void CaptureAutomaticLevelPhase(string phase)
        {
            string file = Path.Combine(Path.GetTempPath(), "adofai-see-together-level-" + phase + "-" + LocalRoleSlug() + ".png");
            ScreenCapture.CaptureScreenshot(file);
            logger.Log("Automatic level transition screenshot: " + file);
        }

        /// <summary>
        /// Logs several positions for one planet side by side. The non-public actualPos field is
        /// read by reflection; if that field can't be found, the value is logged as zero instead of
        /// failing.
        /// </summary>
        private void LogAutomaticPlanetGeometry(string label, scrPlanet planet)
        {
            if (planet == null) return;
            FieldInfo actualField = typeof(scrPlanet).GetField("actualPos", BindingFlags.Instance | BindingFlags.NonPublic);
            Vector3 actual = actualField != null ? (Vector3)actualField.GetValue(planet) : Vector3.zero;
            PlanetRenderer renderer = planet.planetRenderer;
            // The sprite is resolved only when the renderer and its sprite both exist; otherwise
            // the sprite and bounds fields are logged as "none".
            SpriteRenderer sprite = renderer != null && renderer.sprite != null ?
                renderer.sprite.meshRenderer : null;
            logger.Log("Automatic geometry " + label +
                ": planet=" + planet.transform.position.ToString("F3") +
                ", actual=" + actual.ToString("F3") +
                ", renderer=" + (renderer != null ? renderer.transform.position.ToString("F3") : "none") +
                ", sprite=" + (sprite != null ? sprite.transform.position.ToString("F3") : "none") +
                ", bounds=" + (sprite != null ? sprite.bounds.center.ToString("F3") : "none") +
                ", stored=" + planet.storedPosition.ToString("F3") + ".");
        }

        /// <summary>
        /// Infection-flow evidence in five stages with deadlines. Stage 0 sets up the room, stages
        /// 1 to 3 capture the created or joined, setup and waiting screens, stage 4 starts the
        /// round, and stage 5 captures the countdown and the running round. Host and guests run the
        /// same stages, but only the host changes screens and starts the round.
        /// </summary>
        private void RunAutomaticTagEvidence()
        {
            // Needs at least two peers and a built hub in the hub world; until then the stage
            // stays where it is.
            if (!automaticTagEvidence || !isLocalRoom || peers.Count < 2 ||
                !RealtimeHubClient.IsHub() || hub == null || !hub.Built)
                return;
            if (automaticTagFlowStage == 0)
            {
                // Every client writes the same settings locally. Only the host sends them with
                // SendRules, so guests also receive the host's copy.
                settings = new RoomSettings { Name = "Infection Night", Description = "", MaxPlayers = 20, Mode = RoomMode.Tag, TagMode = TagMode.Infection, RoundMinutes = 1, RandomTaggers = 1 };
                draftSettings = settings.Clone();
                maxPlayersText = "20"; roundMinutesText = "1"; randomTaggersText = "1";
                sessionStarted = false; screen = RoomScreen.Ready; SetPlayerResponsive(false);
                if (isHost) SendRules();
                automaticTagFlowStage = 1;
                automaticTagFlowAt = Time.unscaledTime + 3f;
                return;
            }
            // Stages 1 to 4 wait for their deadline. Stage 4 sets the deadline to 0, so stage 5
            // passes this check on every later call.
            if (Time.unscaledTime < automaticTagFlowAt) return;
            string role = LocalRoleSlug();
            if (automaticTagFlowStage == 1)
            {
                CaptureInfectionEvidence((isHost ? "room-created" : "room-joined") + "-" + role);
                automaticTagFlowStage = 2;
                automaticTagFlowAt = Time.unscaledTime + 1f;
            }
            else if (automaticTagFlowStage == 2)
            {
                // Only the host opens the tag setup screen; the guest's stage 3 capture shows
                // whatever screen it is on, named "waiting".
                if (isHost) screen = RoomScreen.TagSetup;
                automaticTagFlowStage = 3;
                automaticTagFlowAt = Time.unscaledTime + 3f;
            }
            else if (automaticTagFlowStage == 3)
            {
                if (isHost) CaptureInfectionEvidence("setup-" + role);
                else CaptureInfectionEvidence("waiting-" + role);
                automaticTagFlowStage = 4;
                // The host waits 8 s and a guest 2 s before stage 4. Guests mark the session
                // started well before the host starts the round.
                automaticTagFlowAt = Time.unscaledTime + (isHost ? 8f : 2f);
            }
            else if (automaticTagFlowStage == 4)
            {
                sessionStarted = true;
                automaticTagFlowStage = 5;
                automaticTagFlowAt = 0f;
                // automaticTagStarted makes sure the host starts only one round, even if stage 5
                // is entered again.
                if (isHost && !automaticTagStarted)
                {
                    automaticTagStarted = true;
                    settings.Mode = RoomMode.Tag;
                    settings.TagMode = TagMode.Infection;
                    draftSettings = settings.Clone();
                    roundMinutesText = "1"; randomTaggersText = "1";
                    // The host is the only starting tagger; every peer key is added as a runner.
                    tagAssignments.Clear(); tagAssignments[LocalId] = true;
                    foreach (KeyValuePair<ulong, RoomPeer> peer in peers) tagAssignments[peer.Key] = false;
                    StartTagRound();
                }
            }
            else if (automaticTagFlowStage >= 5)
            {
                // The countdown shot is taken once, when 3.2 s or less remain before the round
                // start. automaticMotionEvidenceAt is reused to hold the running shot back for at
                // least 1.2 s.
                if (tagRoundPreparing && !automaticTagCountdownCaptured &&
                    tagRoundStartsAt - Time.unscaledTime <= 3.2f)
                {
                    string file = Path.Combine(Path.GetTempPath(), "adofai-see-together-tag-countdown-" + role + ".png");
                    ScreenCapture.CaptureScreenshot(file);
                    automaticTagCountdownCaptured = true;
                    automaticMotionEvidenceAt = Time.unscaledTime + 1.2f;
                    logger.Log("Automatic Tag countdown screenshot: " + file);
                }
                // The running shot needs both a running round and the reused deadline to have
                // passed. It can only come after the countdown shot, unless that deadline was
                // already in the past.
                if (tagRoundRunning && !automaticTagRunningCaptured &&
                    Time.unscaledTime >= automaticMotionEvidenceAt)
                {
                    string file = Path.Combine(Path.GetTempPath(), "adofai-see-together-tag-running-" + role + ".png");
                    ScreenCapture.CaptureScreenshot(file);
                    automaticTagRunningCaptured = true;
                    // Clearing the enable flag stops the run after the running shot.
                    automaticTagEvidence = false;
                    logger.Log("Automatic Tag running screenshot: " + file);
                }
            }
        }

        /// <summary>
        /// The given name is placed between a fixed prefix and ".png" in the temp folder; the same
        /// name overwrites the same file.
        /// </summary>
        private void CaptureInfectionEvidence(string name)
        {
            string file = Path.Combine(Path.GetTempPath(), "adofai-see-together-infection-" + name + ".png");
            ScreenCapture.CaptureScreenshot(file);
            logger.Log("Automatic Infection flow screenshot: " + file);
        }

        /// <summary>
        /// Drives all modes in turn. The host moves through stages 0 to 8, and each stage waits for
        /// its deadline or a running tag round. Guests never advance stages; they only observe and
        /// send a single score claim.
        /// </summary>
        private void RunAutomaticAllModesEvidence()
        {
            if (!automaticAllModesEvidence || !isLocalRoom || peers.Count < 2 ||
                !RealtimeHubClient.IsHub() || hub == null || !hub.Built)
                return;

            // Observation runs on host and guests alike, so every client captures each mode from
            // its own view.
            ObserveAutomaticModeEvidence();
            if (!isHost)
            {
                // A guest sends its claim once, when it sees the competitive room by its exact
                // name: "6-X" for Player2 and "12-X" for any other guest role.
                if (settings.Mode == RoomMode.Competitive &&
                    string.Equals(settings.Name, "Competitive Points", StringComparison.Ordinal) &&
                    !automaticCompetitiveClaimSent)
                {
                    automaticCompetitiveClaimSent = true;
                    SendAutomaticCompetitiveClaim(localRole == LocalLinkRole.Player2 ? "6-X" : "12-X");
                }
                return;
            }

            if (automaticAllModesStage == 0)
            {
                ConfigureAutomaticMode(RoomMode.Standard, "Standard Hangout");
                automaticAllModesStage = 1;
                automaticAllModesAt = Time.unscaledTime + 4f;
                return;
            }
            if (Time.unscaledTime < automaticAllModesAt)
                return;
            if (automaticAllModesStage == 1)
            {
                ConfigureAutomaticMode(RoomMode.Competitive, "Competitive Points");
                // The host clears both score maps and then awards itself "3-X", so its own score
                // is recorded before any guest claim arrives.
                scores.Clear(); localScoreClaims.Clear(); AwardCompetitiveScore(LocalId, "3-X");
                automaticAllModesStage = 2; automaticAllModesAt = Time.unscaledTime + 6f; return;
            }
            if (automaticAllModesStage == 2)
            {
                // Stage 2 polls once per second until scores holds at least three entries; it does
                // not stop waiting on its own.
                if (scores.Count < 3)
                {
                    automaticAllModesAt = Time.unscaledTime + 1f;
                    return;
                }
                BeginAutomaticTagScenario(TagMode.Normal, "Normal Tag");
                automaticAllModesStage = 3; automaticAllModesAt = 0f; return;
            }
            // Each tag stage waits for a running round, plus 0.9 s past its start time, before the
            // host tags. Stages 3, 5 and 7 set the deadline to 0, so only the round condition
            // holds them back.
            if (automaticAllModesStage == 3 && tagRoundRunning && Time.unscaledTime >= tagRoundStartsAt + 0.9f)
            {
                // The Player2 enum value cast to ulong is passed as the id of the tagged player.
                ApplyTag(LocalId, (ulong)LocalLinkRole.Player2);
                logger.Log("Automatic Normal Tag contact: Player 1 tagged Player 2.");
                automaticAllModesStage = 4; automaticAllModesAt = Time.unscaledTime + 3f; return;
            }
            if (automaticAllModesStage == 4)
            {
                BeginAutomaticTagScenario(TagMode.Infection, "Infection Test");
                automaticAllModesStage = 5; automaticAllModesAt = 0f; return;
            }
            if (automaticAllModesStage == 5 && tagRoundRunning && Time.unscaledTime >= tagRoundStartsAt + 0.9f)
            {
                ApplyTag(LocalId, (ulong)LocalLinkRole.Player2);
                logger.Log("Automatic Infection contact: Player 1 infected Player 2.");
                automaticAllModesStage = 6; automaticAllModesAt = Time.unscaledTime + 3f; return;
            }
            if (automaticAllModesStage == 6)
            {
                BeginAutomaticTagScenario(TagMode.Elimination, "Elimination Test");
                automaticAllModesStage = 7; automaticAllModesAt = 0f; return;
            }
            if (automaticAllModesStage == 7 && tagRoundRunning && Time.unscaledTime >= tagRoundStartsAt + 0.9f)
            {
                ApplyTag(LocalId, (ulong)LocalLinkRole.Player2);
                logger.Log("Automatic Elimination contact: Player 1 eliminated Player 2.");
                automaticAllModesStage = 8; automaticAllModesAt = Time.unscaledTime + 4f; return;
            }
            // Stage 8 runs after the 4 s wait that follows the elimination tag. It clears the
            // enable flag, so the guard skips the whole run from then on.
            if (automaticAllModesStage == 8)
            {
                automaticAllModesEvidence = false;
                logger.Log("Automatic Standard, Competitive, Normal Tag, Infection, and Elimination test completed.");
            }
        }

        /// <summary>
        /// Puts the room back into a fresh, started state for the given mode. It clears round
        /// timers, local freeze and grace times and the announcement, replaces the settings, then
        /// sends the rules and updates the station board so peers and the board follow the new
        /// mode.
        /// </summary>
        private void ConfigureAutomaticMode(RoomMode mode, string roomName)
        {
            tagRoundRunning = false; tagRoundPreparing = false; roundReturnScheduled = false;
            localEliminated = false; localFrozenUntil = 0f; localGraceUntil = 0f; tagAnnouncement = "";
            // The settings are built fresh without a TagMode, so tag callers must set it
            // afterwards.
            settings = new RoomSettings
            {
                Name = roomName, Description = "", MaxPlayers = 20, Mode = mode,
                RoundMinutes = 1, RandomTaggers = 1
            };
            draftSettings = settings.Clone();
            sessionStarted = true;
            screen = RoomScreen.Closed;
            SetPlayerResponsive(true);
            SendRules();
            UpdateStationBoard();
        }

        /// <summary>
        /// Starts a tag round in the given mode with the host as the only tagger. Every peer's
        /// Eliminated and IsTagger flags are reset first, so an earlier scenario can't carry over.
        /// </summary>
        private void BeginAutomaticTagScenario(TagMode mode, string roomName)
        {
            ConfigureAutomaticMode(RoomMode.Tag, roomName);
            // TagMode is applied after ConfigureAutomaticMode, which has already sent rules
            // without it. draftSettings is cloned again so the draft matches the final settings.
            settings.TagMode = mode;
            draftSettings = settings.Clone();
            roundMinutesText = "1"; randomTaggersText = "1";
            tagAssignments.Clear(); tagAssignments[LocalId] = true;
            foreach (KeyValuePair<ulong, RoomPeer> peer in peers)
            {
                tagAssignments[peer.Key] = false;
                peer.Value.Eliminated = false; peer.Value.IsTagger = false;
            }
            StartTagRound();
        }

        /// <summary>
        /// Normal and Infection get their own text; any other mode gets the elimination text.
        /// </summary>
        private static string TagModeRulesText(TagMode mode)
        {
            if (mode == TagMode.Normal) return "The tagger transfers on contact; the new tagger freezes for five seconds.";
            return mode == TagMode.Infection ?
                "Tagged runners join the tagger team." :
                "Tagged runners are moved into the elimination cage.";
        }

        /// <summary>
        /// The packet is the ScoreClaim header from BeginPacket followed by the level string, which
        /// BinaryWriter writes with a length prefix. ToArray is read inside the using blocks,
        /// before the stream is disposed.
        /// </summary>
        private void SendAutomaticCompetitiveClaim(string level)
        {
            using (MemoryStream stream = BeginPacket(RoomPacketType.ScoreClaim))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(level);
                SendPacket(stream.ToArray(), P2PSend.Reliable);
            }
            logger.Log("Automatic Competitive score claim sent for " + level + ".");
        }

        /// <summary>
        /// Maps the current settings, and for tag modes the announcement text, to one capture
        /// target. Each target is captured once per client: the first call that sees a new target
        /// schedules the capture 1.1 s ahead, and a later call takes it.
        /// </summary>
        private void ObserveAutomaticModeEvidence()
        {
            string target = "";
            if (settings.Mode == RoomMode.Standard && settings.Name == "Standard Hangout")
                target = "standard";
            else if (settings.Mode == RoomMode.Competitive && settings.Name == "Competitive Points" && scores.Count >= 3)
                target = "competitive";
            else if (settings.Mode == RoomMode.Tag && settings.TagMode == TagMode.Normal && tagAnnouncement.IndexOf("now the tagger", StringComparison.OrdinalIgnoreCase) >= 0)
                target = "normal-tagged";
            else if (settings.Mode == RoomMode.Tag && settings.TagMode == TagMode.Infection && tagAnnouncement.IndexOf("infected", StringComparison.OrdinalIgnoreCase) >= 0)
                target = "infection-tagged";
            else if (settings.Mode == RoomMode.Tag && settings.TagMode == TagMode.Elimination && tagAnnouncement.IndexOf("eliminated", StringComparison.OrdinalIgnoreCase) >= 0)
                target = "elimination-tagged";
            // An empty target or one already captured ends the call. Announcement matching is
            // case-insensitive, so only the wording decides the target.
            if (target.Length == 0 || automaticModeCaptures.Contains(target))
                return;
            // A change of target restarts the 1.1 s wait. If the target switches before the wait
            // ends, the earlier one is not captured until it comes back.
            if (!string.Equals(automaticModeView, target, StringComparison.Ordinal))
            {
                automaticModeView = target;
                // Keep the stable gameplay/count pose visible for both
                // station views for the same amount of time.
                automaticModeCaptureAt = Time.unscaledTime + 1.1f;
                if (target == "standard" || target == "competitive")
                {
                    // Return each player to their station floor before
                    // capturing the stable view.
                    if (hub != null)
                    {
                        // Player1, Player2 and any other role map to station indices 0, 1 and 2.
                        // The teleport happens only when the hub returns a spawn.
                        int playerIndex = localRole == LocalLinkRole.Player1 ? 0 :
                            localRole == LocalLinkRole.Player2 ? 1 : 2;
                        scrFloor station; Vector3 position;
                        if (hub.TryGetTagSpawn(playerIndex, 3, out station, out position))
                            TeleportLocal(station, position);
                    }
                }
                return;
            }
            // Once the wait has passed, the capture happens on the next call and the target is
            // recorded so it isn't taken again.
            if (Time.unscaledTime < automaticModeCaptureAt)
                return;
            string file = Path.Combine(Path.GetTempPath(), "adofai-see-together-" + target + "-" + LocalRoleSlug() + ".png");
            ScreenCapture.CaptureScreenshot(file);
            automaticModeCaptures.Add(target);
            logger.Log("Automatic game-mode screenshot: " + file);
        }

        /// <summary>
        /// Camera follow runs only while the session is started inside a built hub. It also needs
        /// both planets and a current floor that the hub says the camera should follow.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized || !sessionStarted || hub == null || !hub.Built || !RealtimeHubClient.IsHub())
                return;
            scrController controller = scrController.instance;
            if (controller == null || controller.planetRed == null ||
                controller.planetBlue == null ||
                !hub.ShouldFollowCamera(controller.currFloor))
            {
                return;
            }
            Camera camera = Camera.main;
            if (camera == null) return;
            // Smooth the local camera toward the current floor after the
            // native camera update.
            Vector3 target = controller.currFloor.transform.position;
            // Keeping the camera's own z means only x and y follow the floor.
            target.z = camera.transform.position.z;
            // Frame-rate-independent smoothing: at 60 fps, dt≈0.0167, so 24×0.0167≈0.4 and
            // amount≈1−e^−0.4≈0.33 of the remaining gap per frame. The 0.001 s floor keeps amount
            // above zero on a zero delta.
            float amount = 1f - Mathf.Exp(-24f * Mathf.Max(0.001f, Time.unscaledDeltaTime));
            camera.transform.position = Vector3.Lerp(
                camera.transform.position, target, amount);
            if (controller.camy != null)
            {
                Vector2 focus = new Vector2(target.x, target.y);
                // The pos, topos and frompos fields all get the same focus and isMoveTweening is
                // cleared, so the native camera state matches the position set above.
                controller.camy.pos = focus;
                controller.camy.topos = focus;
                controller.camy.frompos = focus;
                controller.camy.isMoveTweening = false;
            }
        }

        /// <summary>
        /// Opens the room UI from the hub portal. While portalCooldown is positive the call does
        /// nothing, and each accepted call sets it to 0.75.
        /// </summary>
        public void OpenRoomPortal()
        {
            if (portalCooldown > 0f)
                return;
            portalCooldown = 0.75f;
            roomError = "";
            // Inside an active room, the portal shows the Ready screen instead of the browser.
            if (roomActive)
            {
                screen = RoomScreen.Ready;
                SetPlayerResponsive(false);
                return;
            }
            // Without a display name the name screen comes first. Otherwise the browser opens on
            // tab 1 and a room search starts.
            if (string.IsNullOrEmpty(displayName))
                screen = RoomScreen.Name;
            else
            {
                screen = RoomScreen.Browser;
                tabTarget = tabPosition = 1f;
                RefreshRooms();
            }
            SetPlayerResponsive(false);
        }

        /// <summary>
        /// Stops music, leaves the room and unbinds Steam events before destroying the hub. Active
        /// is cleared last.
        /// </summary>
        public void Shutdown()
        {
            StopRoomMusic();
            LeaveRoom("Room system stopped.");
            UnbindSteamEvents();
            if (hub != null)
                hub.Destroy();
            Active = null;
        }

        /// <summary>
        /// Binds the Steam callbacks only once, and only when Steam is ready. steamEventsBound
        /// keeps handlers from being added twice.
        /// </summary>
        private void EnsureSteamEvents()
        {
            if (steamEventsBound || !SteamReady())
                return;
            SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoined;
            SteamMatchmaking.OnLobbyMemberLeave += OnLobbyMemberLeave;
            SteamMatchmaking.OnLobbyMemberDisconnected += OnLobbyMemberDisconnected;
            SteamMatchmaking.OnLobbyDataChanged += OnLobbyDataChanged;
            SteamMatchmaking.OnLobbyMemberDataChanged += OnLobbyMemberDataChanged;
            SteamNetworking.OnP2PSessionRequest += OnP2PSessionRequest;
            SteamNetworking.OnP2PConnectionFailed += OnP2PConnectionFailed;
            SteamNetworking.AllowP2PPacketRelay(true);
            steamEventsBound = true;
        }

        /// <summary>
        /// Removes exactly the handlers bound above. The flag lets EnsureSteamEvents bind them
        /// again later.
        /// </summary>
        private void UnbindSteamEvents()
        {
            if (!steamEventsBound)
                return;
            SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoined;
            SteamMatchmaking.OnLobbyMemberLeave -= OnLobbyMemberLeave;
            SteamMatchmaking.OnLobbyMemberDisconnected -= OnLobbyMemberDisconnected;
            SteamMatchmaking.OnLobbyDataChanged -= OnLobbyDataChanged;
            SteamMatchmaking.OnLobbyMemberDataChanged -= OnLobbyMemberDataChanged;
            SteamNetworking.OnP2PSessionRequest -= OnP2PSessionRequest;
            SteamNetworking.OnP2PConnectionFailed -= OnP2PConnectionFailed;
            steamEventsBound = false;
        }

        /// <summary>
        /// Any exception from querying SteamClient counts as not ready.
        /// </summary>
        private static bool SteamReady()
        {
            try { return SteamClient.IsValid && SteamClient.IsLoggedOn; }
            catch { return false; }
        }

        /// <summary>
        /// Starts an async lobby create from the draft settings. The result is picked up later by
        /// ProcessPendingTasks, which applies pendingCreateSettings to the lobby.
        /// </summary>
        private void CreateRoom()
        {
            if (!SteamReady())
            {
                roomError = "Steam is not ready. Launch ADOFAI through Steam.";
                return;
            }
            // Only one create or join may be in flight; extra calls are ignored without an error.
            if (pendingCreate != null || pendingJoin != null)
                return;
            ReadDraftNumericFields();
            currentRoomPassword = draftPassword ?? "";
            // The settings carry only the password hash; the plain text stays local in
            // currentRoomPassword.
            draftSettings.PasswordHash = HashPassword(draftPassword);
            draftSettings.IsPublicLobby = false;
            draftSettings.Normalize();
            roomError = "";
            status = "Creating room...";
            pendingCreateSettings = draftSettings.Clone();
            // Lobby capacity comes from MaxPlayers after Normalize has run on the draft.
            pendingCreate = SteamMatchmaking.CreateLobbyAsync(pendingCreateSettings.MaxPlayers);
        }

        /// <summary>
        /// Joins the first listed public lobby that is a real Steam lobby. If none is listed, it
        /// creates one with 100 slots and marks its settings as the public lobby.
        /// </summary>
        private void JoinPublicLobby()
        {
            for (int i = 0; i < roomListings.Count; i++)
            {
                if (roomListings[i].Settings != null &&
                    roomListings[i].Settings.IsPublicLobby &&
                    !roomListings[i].IsVirtualLobby)
                {
                    JoinRoom(roomListings[i].Lobby);
                    return;
                }
            }
            if (!SteamReady())
            {
                roomError = "Steam is not ready. Launch ADOFAI through Steam.";
                return;
            }
            if (pendingCreate != null || pendingJoin != null)
                return;
            pendingCreateSettings = new RoomSettings
            {
                Name = "Lobby", Description = "", MaxPlayers = 100,
                IsPublicLobby = true, Mode = RoomMode.Standard
            };
            status = "Opening the public Lobby...";
            roomError = "";
            pendingCreate = SteamMatchmaking.CreateLobbyAsync(100);
        }

        /// <summary>
        /// The placeholder Lobby entry goes through JoinPublicLobby. Real rooms with a password are
        /// joined only when the hash of the typed input matches the stored hash.
        /// </summary>
        private void JoinListing(RoomListing listing)
        {
            if (listing == null || listing.Settings == null)
                return;
            if (listing.IsVirtualLobby)
            {
                JoinPublicLobby();
                return;
            }
            // An empty stored hash means no password, so the check is skipped.
            if (listing.Settings.PasswordHash.Length > 0 &&
                !SlowEquals(HashPassword(listing.PasswordInput), listing.Settings.PasswordHash))
            {
                roomError = "That room password is incorrect.";
                return;
            }
            JoinRoom(listing.Lobby);
        }

        /// <summary>
        /// Starts an async join. ProcessPendingTasks later reads the room settings and host role
        /// from the joined lobby.
        /// </summary>
        private void JoinRoom(Lobby lobby)
        {
            if (!SteamReady() || pendingJoin != null || pendingCreate != null)
                return;
            roomError = "";
            status = "Joining " + lobby.GetData("ast_name") + "...";
            pendingJoin = SteamMatchmaking.JoinLobbyAsync(lobby.Id);
        }

        /// <summary>
        /// The placeholder Lobby entry is added before the Steam check, so the browser shows a
        /// Lobby row even when Steam isn't ready.
        /// </summary>
        private void RefreshRooms()
        {
            EnsurePublicLobbyListing();
            if (!SteamReady())
            {
                roomError = "Steam is not ready. Launch ADOFAI through Steam.";
                return;
            }
            if (pendingRefresh != null)
                return;
            refreshingRooms = true;
            roomError = "";
            // The search returns only lobbies tagged for this mod with the same protocol version
            // and at least one free slot, worldwide, up to 100 results.
            pendingRefresh = SteamMatchmaking.LobbyList
                .WithKeyValue("ast_mod", "see-together")
                .WithKeyValue("ast_protocol", ProtocolVersion.ToString())
                .WithSlotsAvailable(1)
                .FilterDistanceWorldwide()
                .WithMaxResults(100)
                .RequestAsync();
        }

        /// <summary>
        /// Inserts a placeholder public Lobby at the top only when no listing is already marked
        /// public.
        /// </summary>
        private void EnsurePublicLobbyListing()
        {
            for (int i = 0; i < roomListings.Count; i++)
            {
                if (roomListings[i].Settings != null && roomListings[i].Settings.IsPublicLobby)
                    return;
            }
            roomListings.Insert(0, new RoomListing
            {
                Settings = new RoomSettings { Name = "Lobby", Description = "", MaxPlayers = 100, IsPublicLobby = true },
                Members = 0, IsVirtualLobby = true
            });
        }

        /// <summary>
        /// Polls the three pending tasks once per call. Each task field is cleared before Result is
        /// read, so a failed task is reported once and doesn't block new requests.
        /// </summary>
        private void ProcessPendingTasks()
        {
            if (pendingCreate != null && pendingCreate.IsCompleted)
            {
                Task<Lobby?> task = pendingCreate;
                pendingCreate = null;
                try
                {
                    // Exceptions from the task come out of Result and land in the catch, which
                    // sets both roomError and status.
                    Lobby? result = task.Result;
                    if (!result.HasValue)
                        roomError = "Steam could not create the room.";
                    else
                    {
                        Lobby lobby = result.Value;
                        lobby.SetPublic();
                        lobby.SetJoinable(true);
                        // The settings saved when the create started win over the current draft,
                        // which the user may have changed while waiting.
                        RoomSettings requested = pendingCreateSettings ?? draftSettings.Clone();
                        requested.ApplyToLobby(lobby);
                        currentLobby = lobby;
                        settings = requested.Clone();
                        pendingCreateSettings = null;
                        isHost = true;
                        // A created lobby is a networked room with the local player as host.
                        isLocalRoom = false;
                        EnterRoom();
                    }
                }
                catch (Exception exc)
                {
                    roomError = "Room creation failed: " + RootMessage(exc);
                    status = roomError;
                }
            }
            if (pendingJoin != null && pendingJoin.IsCompleted)
            {
                Task<Lobby?> task = pendingJoin;
                pendingJoin = null;
                try
                {
                    Lobby? result = task.Result;
                    if (!result.HasValue)
                        roomError = "Steam could not join that room.";
                    else
                    {
                        Lobby lobby = result.Value;
                        currentLobby = lobby;
                        settings = RoomSettings.FromLobby(lobby);
                        currentRoomPassword = "";
                        // Joining makes this client host only when Steam reports it as the lobby
                        // owner.
                        isHost = (ulong)lobby.Owner.Id == (ulong)SteamClient.SteamId;
                        isLocalRoom = false;
                        EnterRoom();
                    }
                }
                catch (Exception exc)
                {
                    roomError = "Room join failed: " + RootMessage(exc);
                    status = roomError;
                }
            }
            if (pendingRefresh != null && pendingRefresh.IsCompleted)
            {
                Task<Lobby[]> task = pendingRefresh;
                pendingRefresh = null;
                refreshingRooms = false;
                // The list is cleared before Result is read. If the search throws, the catch
                // leaves the list empty, without the placeholder Lobby.
                roomListings.Clear();
                try
                {
                    Lobby[] lobbies = task.Result ?? new Lobby[0];
                    RoomListing publicLobby = null;
                    for (int i = 0; i < lobbies.Length; i++)
                    {
                        Lobby lobby = lobbies[i];
                        RoomSettings roomSettings = RoomSettings.FromLobby(lobby);
                        RoomListing listing = new RoomListing { Lobby = lobby, Settings = roomSettings, Members = lobby.MemberCount };
                        // Only the first public lobby is set aside for the top slot; any further
                        // public lobbies are listed with the other rooms.
                        if (roomSettings.IsPublicLobby && publicLobby == null)
                            publicLobby = listing;
                        else
                            roomListings.Add(listing);
                    }
                    // Rooms are sorted case-insensitively by name first, so the Lobby entry
                    // inserted next always stays at index 0.
                    roomListings.Sort(delegate(RoomListing left, RoomListing right) {
                        return string.Compare(left.Settings.Name, right.Settings.Name, StringComparison.OrdinalIgnoreCase);
                    });
                    roomListings.Insert(0, publicLobby ?? new RoomListing
                    {
                        Settings = new RoomSettings { Name = "Lobby", Description = "", MaxPlayers = 100, IsPublicLobby = true },
                        Members = 0, IsVirtualLobby = true
                    });
                    // The placeholder is not counted as a found room: three results with none
                    // public gives 4 entries and found=3. One public lobby among three results
                    // also gives found=3.
                    int found = publicLobby == null ? roomListings.Count - 1 : roomListings.Count;
                    status = found == 0 ? "No public rooms found." :
                        "Found " + found + " room" + (found == 1 ? "." : "s.");
                }
                catch (Exception exc)
                {
                    roomError = "Room search failed: " + RootMessage(exc);
                    status = roomError;
                }
            }
        }
    }
}
