/*
 * Runs one multiplayer room session for the game and updates it every frame. Initialize runs once:
 * it restores the saved display name and reads command-line flags and the app bundle identifier,
 * which may start a local room on its own. Tick does nothing until Initialize has run. Each Tick
 * advances timers, finishes pending Steam tasks, handles queued kick and host-transfer requests,
 * steps the automated test sequences and updates the lobby music. While a room is active, it also
 * receives packets over local UDP or Steam, sends state at a capped rate and updates peers, ghosts
 * and room rules. Room music plays only in the level-select scene while a room screen is open; it
 * pauses the conductor's songs while playing and resumes them when it stops.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityModManagerNet;

namespace RealtimeHub
{
    public sealed partial class RoomSystemController : MonoBehaviour
    {
        const int Channel = 24732;
        const uint PacketMagic = 0x52545341;
        const byte ProtocolVersion = 12;
        /// <summary>
        /// Both send intervals are 1/120 s, about 8.3 ms. Tick's catch-up loop sends at most three
        /// state packets per frame at this spacing.
        /// </summary>
        const float OnlineSendInterval = 1f / 120f;
        const float LocalSendInterval = 1f / 120f;
        const float AppearanceInterval = .1f;
        const float AppearanceHeartbeat = 2f;
        const float PeerTimeout = 8f;
        const float TagPreparationSeconds = 5f;
        const int LocalHostPort = 24751;
        const int LocalJoinPort = 24752;
        const int LocalJoin3Port = 24753;
        /// <summary>
        /// PlayerPrefs keys. The stored name is read back only when the remember flag is stored as
        /// 1.
        /// </summary>
        const string ProfileNameKey = "AdofaiSeeTogether.DisplayName";
        const string RememberNameKey = "AdofaiSeeTogether.RememberName";
        /// <summary>
        /// Set by Initialize to the instance that ran it. Because each instance initializes only
        /// once, this points at the most recently initialized controller.
        /// </summary>
        internal static RoomSystemController Active;
        RealtimeHubClient visualSource;
        UnityModManager.ModEntry.ModLogger logger;
        bool initialized;
        bool steamEventsBound;
        bool roomActive;
        bool sessionStarted;
        bool isHost;
        bool isLocalRoom;
        LocalLinkRole localRole;
        UdpClient localSocket;
        readonly List<IPEndPoint> localPeerEndpoints = new List<IPEndPoint>();
        Lobby? currentLobby;
        Task<Lobby?> pendingCreate;
        Task<Lobby?> pendingJoin;
        Task<Lobby[]> pendingRefresh;
        RoomSettings pendingCreateSettings;
        bool rememberName;
        uint sequence;
        float sendTimer;
        float appearanceTimer;
        float appearanceHeartbeatTimer;
        float appearanceReadyAt;
        int lastAppearanceHash;
        float portalCooldown;
        RoomScreen screen = RoomScreen.Closed;
        RoomScreen settingsReturnScreen = RoomScreen.Browser;
        string displayName = "";
        string status = "Enter the See Together portal to browse rooms.";
        string roomError = "";
        Vector2 createScroll;
        Vector2 joinScroll;
        Vector2 tagScroll;
        bool refreshingRooms;
        bool revealRoomPassword;
        ulong requestedKickId;
        ulong requestedTransferId;
        string lastLocationKey = "";
        string lastHostLevel = "";
        float tabTarget = 1f;
        float tabPosition = 1f;
        RoomHubBuilder hub;
        bool suppressDeathBroadcast;
        float suppressDeathUntil;
        readonly List<RoomListing> roomListings = new List<RoomListing>();
        /// <summary>
        /// Per-member tables keyed by the same 64-bit ids that Tick passes to KickMember and
        /// TransferHostTo.
        /// </summary>
        readonly Dictionary<ulong, RoomPeer> peers = new Dictionary<ulong, RoomPeer>();
        readonly Dictionary<ulong, int> scores = new Dictionary<ulong, int>();
        readonly Dictionary<ulong, bool> tagAssignments = new Dictionary<ulong, bool>();
        readonly Dictionary<ulong, int> tagSpawnIndexes = new Dictionary<ulong, int>();
        readonly HashSet<string> localScoreClaims = new HashSet<string>();
        RoomSettings draftSettings = new RoomSettings();
        RoomSettings settings = new RoomSettings();
        string maxPlayersText = "8";
        string roundMinutesText = "3";
        string randomTaggersText = "1";
        string draftPassword = "";
        string currentRoomPassword = "";
        bool tagRoundRunning;
        bool tagRoundPreparing;
        float tagRoundStartsAt;
        float tagRoundEndsAt;
        string sceneName = "";
        string tagAnnouncement = "";
        float roundReturnAt;
        bool roundReturnScheduled;
        float localFrozenUntil;
        float localGraceUntil;
        bool localEliminated;
        bool hasObservedControllerState;
        States observedControllerState;
        scrFloor lastSafeFloor;
        scrFloor lastPortalFloor;
        bool levelWinReported;
        bool pendingStationTeleport;
        bool highRefreshEnabled;
        int previousTargetFrameRate;
        int previousVSyncCount;
        GUIStyle titleStyle;
        GUIStyle subtitleStyle;
        GUIStyle centeredStyle;
        GUIStyle nameStyle;
        GUIStyle portalListStyle;
        GUIStyle firstPlaceStyle;
        GUIStyle secondPlaceStyle;
        GUIStyle thirdPlaceStyle;
        GUIStyle cardStyle;
        GUIStyle fieldStyle;
        GUIStyle mutedStyle;
        GUIStyle buttonTextStyle;
        GUIStyle sectionStyle;
        GUIStyle dangerStyle;
        GUIStyle nowPlayingMetaStyle;
        GUIStyle nowPlayingTitleStyle;
        Texture2D glassCardTexture;
        Texture2D glassFieldTexture;
        Texture2D glassFieldFocusTexture;
        Texture2D circleTexture;
        Texture2D serverBackdropTexture;
        bool serverCursorCaptured;
        bool previousCursorVisible;
        CursorLockMode previousCursorLockMode;
        /// <summary>
        /// The UI test's current stage and the unscaled time when that stage may next run. A time
        /// of zero means stage 0 has not been scheduled yet.
        /// </summary>
        bool automaticUiTest;
        int automaticUiTestStage;
        float automaticUiTestAt;
        bool automaticMotionEvidence;
        int automaticMotionEvidenceCount;
        float automaticMotionEvidenceAt;
        bool automaticLevelEvidenceEntered;
        bool automaticLevelMotionStarted;
        bool automaticLevelStartInputSent;
        bool automaticLevelGameplayEntered;
        bool automaticLevelLoadedCaptured;
        bool automaticLevelStartCaptured;
        bool automaticLevelControlCaptured;
        bool automaticGeometryLogged;
        float automaticLevelMotionStartedAt;
        Vector3 automaticLevelRedBase;
        Vector3 automaticLevelBlueBase;
        bool automaticTagEvidence;
        bool automaticTagStarted;
        bool automaticTagCountdownCaptured;
        bool automaticTagRunningCaptured;
        int automaticTagFlowStage;
        float automaticTagFlowAt;
        bool automaticAllModesEvidence;
        int automaticAllModesStage;
        float automaticAllModesAt;
        bool automaticCompetitiveClaimSent;
        float automaticModeCaptureAt;
        readonly HashSet<string> automaticModeCaptures = new HashSet<string>();
        string automaticModeView = "";
        float nextEvidenceUnpauseAt;
        AudioSource roomMusicSource;
        /// <summary>
        /// Music catalogue. Clips are de-duplicated by instance id and by lowercased name. Official
        /// world ids wait in a queue and are recorded as attempted once they are dequeued.
        /// </summary>
        readonly List<AudioClip> roomMusicClips = new List<AudioClip>();
        readonly HashSet<int> roomMusicClipIds = new HashSet<int>();
        readonly HashSet<string> roomMusicClipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Queue<string> pendingOfficialMusic = new Queue<string>();
        readonly HashSet<string> attemptedOfficialMusic = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly List<AudioSource> pausedGameMusic = new List<AudioSource>();
        float nextMusicDiscoveryAt;
        float nextOfficialMusicLoadAt;
        /// <summary>
        /// Index of the last clip played, used to avoid repeating it. It stays -1 until the first
        /// pick.
        /// </summary>
        int lastMusicIndex = -1;
        bool roomMusicActive;
        float nextMusicAttemptAt;
        bool roomMusicCatalogLogged;
        PlanetRenderer testColoredRed;
        PlanetRenderer testColoredBlue;
        bool hasTestColoredState;
        States testColoredState;
        States remoteVisualState;
        bool hasRemoteVisualState;
        float remoteVisualReadyAt;

        public string Status { get { return status; } }
        internal bool VisualSessionActive { get { return roomActive; } }

        /// <summary>
        /// Called once to wire in the client and logger. Sets up the name, the hub builder and the
        /// automation flags, and may start a local room before the first Tick.
        /// </summary>
        public void Initialize(RealtimeHubClient source, UnityModManager.ModEntry.ModLogger modLogger)
        {
            // A second call returns here, so Active, the logger and any auto-started local room
            // keep their first values.
            if (initialized)
                return;
            initialized = true;
            Active = this;
            visualSource = source;
            logger = modLogger;
            visualSource.SuppressLegacyHubPanel = true;
            // Without the remember flag the name starts empty. CleanName runs either way, so a
            // stored name is normalized too.
            rememberName = PlayerPrefs.GetInt(RememberNameKey, 0) == 1;
            displayName = rememberName ? PlayerPrefs.GetString(ProfileNameKey, "") : "";
            displayName = CleanName(displayName);
            hub = new RoomHubBuilder(logger);
            string[] args = Environment.GetCommandLineArgs();
            string bundleId = Application.identifier ?? "";
            // Bundle identifiers are compared case-insensitively. A build whose identifier matches
            // one of the three local-player ids starts as that role, unless the UI test flag is
            // present.
            bool localPlayer1 = string.Equals(bundleId,
                "com.adofai.see-together.local-player1", StringComparison.OrdinalIgnoreCase);
            bool localPlayer2 = string.Equals(bundleId,
                "com.adofai.see-together.local-player2", StringComparison.OrdinalIgnoreCase);
            bool localPlayer3 = string.Equals(bundleId,
                "com.adofai.see-together.local-player3", StringComparison.OrdinalIgnoreCase);
            automaticUiTest = Array.IndexOf(args, "--ast-room-ui-test") >= 0;
            automaticTagEvidence = Array.IndexOf(args, "--ast-room-tag-test") >= 0;
            automaticAllModesEvidence = Array.IndexOf(args, "--ast-all-modes-test") >= 0;
            // Motion evidence is turned off when the tag or all-modes test flag is present, so
            // those runs do not also drive the motion sequence.
            automaticMotionEvidence = Array.IndexOf(args, "--ast-room-evidence") >= 0
                && !automaticTagEvidence && !automaticAllModesEvidence;
            // Checks run in this order, so if several role flags are given, Player1 wins over
            // Player2, and Player2 over Player3. At most one StartLocalRoom call happens here.
            if (Array.IndexOf(args, "--ast-room-local-host") >= 0
                || (localPlayer1 && !automaticUiTest))
                StartLocalRoom(LocalLinkRole.Player1);
            else if (Array.IndexOf(args, "--ast-room-local-join") >= 0
                || (localPlayer2 && !automaticUiTest))
                StartLocalRoom(LocalLinkRole.Player2);
            else if (Array.IndexOf(args, "--ast-room-local-join3") >= 0
                || (localPlayer3 && !automaticUiTest))
                StartLocalRoom(LocalLinkRole.Player3);
            logger.Log("Room system initialized with Steam lobby discovery and rooms up to 100 players.");
        }

        /// <summary>
        /// Per-frame driver. Work that does not need a room runs first; networking, pacing,
        /// timeouts, ghosts and rules run only while roomActive is set.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (!initialized)
                return;
            // Clamped so the cooldown never goes negative however long the frame was.
            portalCooldown = Mathf.Max(0, portalCooldown - deltaTime);
            EnsureSteamEvents();
            ProcessPendingTasks();
            if (requestedKickId != 0)
            {
                // The request is copied and cleared before acting, so each queued id is handled
                // once. A new request made during the call waits for the next frame.
                ulong steamId = requestedKickId;
                requestedKickId = 0;
                KickMember(steamId);
            }
            if (requestedTransferId != 0)
            {
                ulong steamId = requestedTransferId;
                requestedTransferId = 0;
                TransferHostTo(steamId);
            }
            UpdateSceneObjects();
            ApplyLocalTestColors();
            KeepLocalEvidenceUnpaused();
            // The tab slides at 4.5 units per second, so a full move between 0 and 1 takes about
            // 0.22 s.
            tabPosition = Mathf.MoveTowards(tabPosition, tabTarget, deltaTime * 4.5f);
            RunAutomaticUiTest();
            RunAutomaticMotionEvidence();
            RunAutomaticTagEvidence();
            RunAutomaticAllModesEvidence();
            UpdateRoomMusic();
            PollGameEvents();
            // Only the host performs the scheduled post-match return. This check runs before the
            // roomActive test below.
            if (roundReturnScheduled && Time.unscaledTime >= roundReturnAt && isHost)
                ReturnRoomAfterMatch(true);
            // With no room, ghosts are hidden every frame and all send and receive work is
            // skipped.
            if (!roomActive)
            {
                HideAllGhosts();
                return;
            }
            // Local rooms poll the UDP socket. Steam rooms read Steam packets and also refresh the
            // lobby member list.
            if (isLocalRoom)
                ReceiveLocalPackets();
            else
            {
                ReceiveSteamPackets();
                RefreshLobbyMembers();
            }

            // Send pacing. The clamp drops any backlog beyond two intervals, and the loop sends at
            // most three packets. For example, starting at 0 with a 50 ms frame, the timer reaches
            // -50 ms and is clamped to -16.7 ms; sends then leave it at -8.3, 0 and 8.3 ms, which
            // is three sends.
            sendTimer -= deltaTime;
            float interval = isLocalRoom ? LocalSendInterval : OnlineSendInterval;
            sendTimer = Mathf.Max(sendTimer, -interval * 2f);
            for (int i = 0; sendTimer <= 0 && i < 3; i += 1)
            {
                SendState();
                sendTimer += interval;
            }
            // Runs after this frame's state sends, then drops silent peers before ghosts and rules
            // are updated.
            UpdateAppearanceSending(deltaTime);
            RemoveTimedOutPeers();
            UpdateGhosts();
            UpdateRoomRules();
        }
        /// <summary>
        /// Timed screenshot sequence that runs only in the level-select scene once the portal
        /// exists. Stage 0 waits 8 s and opens the Name screen. After that, stages run 3 s apart,
        /// alternating between setting up a screen and capturing it. Stage 17 checks that the
        /// physical portal reopened the UI. Stage 19 finishes and stops the test.
        /// </summary>
        void RunAutomaticUiTest()
        {
            if (!automaticUiTest || SceneManager.GetActiveScene().name != "scnLevelSelect"
                || hub == null || !hub.PortalBuilt)
                return;
            if (automaticUiTestStage == 0)
            {
                // The first eligible call only schedules stage 0. An unscheduled time is zero.
                if (automaticUiTestAt <= 0)
                {
                    automaticUiTestAt = Time.unscaledTime + 8f;
                    return;
                }
                if (Time.unscaledTime < automaticUiTestAt)
                    return;
                screen = RoomScreen.Name;
                SetPlayerResponsive(false);
                automaticUiTestAt = Time.unscaledTime + 2f;
                automaticUiTestStage = 1;
                return;
            }
            else if (Time.unscaledTime < automaticUiTestAt)
                return;

            if (automaticUiTestStage == 1)
                CaptureUiEvidence("name");
            else if (automaticUiTestStage == 2)
            {
                if (string.IsNullOrEmpty(displayName))
                    displayName = "Player 1";
                screen = RoomScreen.Browser;
                tabTarget = 1f;
                tabPosition = 1f;
                RefreshRooms();
            }
            else if (automaticUiTestStage == 3)
                CaptureUiEvidence("servers-default");
            else if (automaticUiTestStage == 4)
            {
                tabTarget = 0f;
                tabPosition = 0f;
            }
            else if (automaticUiTestStage == 5)
                CaptureUiEvidence("create");
            else if (automaticUiTestStage == 6)
            {
                draftSettings.Mode = RoomMode.Tag;
                draftSettings.TagMode = TagMode.Infection;
                draftSettings.Name = "Infection Night";
                draftSettings.Description = "";
                draftSettings.MaxPlayers = 20;
                maxPlayersText = "20";
                roundMinutesText = "3";
                randomTaggersText = "1";
                // A large vertical scroll offset moves the create form to its end for the
                // following capture.
                createScroll = new Vector2(0f, 10000f);
            }
            else if (automaticUiTestStage == 7)
                CaptureUiEvidence("infection-create");
            else if (automaticUiTestStage == 8)
            {
                screen = RoomScreen.Browser;
                tabTarget = 1f;
                tabPosition = 1f;
                PrepareAutomaticInfectionListing();
            }
            else if (automaticUiTestStage == 9)
                CaptureUiEvidence("infection-join");
            else if (automaticUiTestStage == 10)
            {
                StartLocalRoom(LocalLinkRole.Player1);
                settings = draftSettings.Clone();
                sessionStarted = false;
                screen = RoomScreen.Ready;
                SetPlayerResponsive(false);
            }
            else if (automaticUiTestStage == 11)
                CaptureUiEvidence("infection-room-created");
            else if (automaticUiTestStage == 12)
            {
                settingsReturnScreen = RoomScreen.Ready;
                screen = RoomScreen.Settings;
            }
            else if (automaticUiTestStage == 13)
                CaptureUiEvidence("settings");
            else if (automaticUiTestStage == 14)
            {
                screen = RoomScreen.TagSetup;
                SetPlayerResponsive(false);
            }
            else if (automaticUiTestStage == 15)
                CaptureUiEvidence("infection-tag-setup-solo");
            else if (automaticUiTestStage == 16)
            {
                // Leaves the room, closes the UI, and clears the portal cooldown and last portal
                // floor before teleporting onto the portal floor. Stage 17 then expects the screen
                // to have reopened.
                LeaveRoom("Automatic portal re-entry test.");
                screen = RoomScreen.Name;
                CloseScreen();
                portalCooldown = 0f;
                lastPortalFloor = null;
                if (hub.PortalFloor != null)
                    TeleportLocal(hub.PortalFloor, hub.PortalFloor.transform.position);
            }
            else if (automaticUiTestStage == 17)
            {
                CaptureUiEvidence("reentered");
                if (screen == RoomScreen.Closed)
                {
                    // Failure only stops the test. The stage counter below still advances.
                    logger.Error("Automatic physical portal re-entry test failed.");
                    automaticUiTest = false;
                }
            }
            else if (automaticUiTestStage == 18)
                CloseScreen();
            else if (automaticUiTestStage == 19)
            {
                CaptureUiEvidence("portal-world");
                automaticUiTest = false;
                logger.Log("Automatic room UI, physical portal re-entry, and portal layout test completed.");
                return;
            }

            // Every stage except 19 ends here and schedules the next one 3 s later.
            automaticUiTestStage++;
            automaticUiTestAt = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Saves a PNG named after the stage in the system temp directory. Unity writes the capture
        /// at the end of the frame, not during this call.
        /// </summary>
        void CaptureUiEvidence(string name)
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "adofai-see-together-ui-" + name + ".png");
            ScreenCapture.CaptureScreenshot(path);
            logger.Log("Automatic room UI screenshot: " + path);
        }

        /// <summary>
        /// Replaces the room list with the public lobby listing plus one virtual infection-tag
        /// lobby. The lobby is built from a clone, so forcing its mode and normalizing it leave
        /// draftSettings unchanged.
        /// </summary>
        void PrepareAutomaticInfectionListing()
        {
            roomListings.Clear();
            EnsurePublicLobbyListing();
            var lobby = draftSettings.Clone();
            lobby.Mode = RoomMode.Tag;
            lobby.TagMode = TagMode.Infection;
            lobby.Normalize();
            roomListings.Add(new RoomListing { Settings = lobby, Members = 1, IsVirtualLobby = true });
            refreshingRooms = false;
            roomError = "";
            status = "Found 2 rooms.";
        }

        /// <summary>
        /// Keeps lobby music running while ShouldPlayRoomMusic holds. Each call loads at most one
        /// queued official track, rescans for clips every 10 s, and starts a new random clip when
        /// nothing is playing.
        /// </summary>
        void UpdateRoomMusic()
        {
            bool active = ShouldPlayRoomMusic();
            if (!active)
            {
                StopRoomMusic();
                return;
            }
            if (roomMusicSource == null)
            {
                // The source is created lazily and kept for later. It does not loop, so a finished
                // track stops and the block below picks another.
                roomMusicSource = gameObject.AddComponent<AudioSource>();
                roomMusicSource.playOnAwake = false;
                roomMusicSource.loop = false;
                roomMusicSource.volume = 0.72f;
                roomMusicSource.spatialBlend = 0f;
            }
            // On the transition into active music, the game's songs are paused, discovery is
            // forced this frame and the official world list is queued once.
            if (!roomMusicActive)
            {
                roomMusicActive = true;
                PauseGameMusic();
                nextMusicDiscoveryAt = 0f;
                QueueOfficialMusic();
            }
            LoadNextOfficialTrack();
            if (Time.unscaledTime >= nextMusicDiscoveryAt)
            {
                DiscoverRoomMusic();
                nextMusicDiscoveryAt = Time.unscaledTime + 10f;
            }
            if (!roomMusicSource.isPlaying && roomMusicClips.Count > 0
                && Time.unscaledTime >= nextMusicAttemptAt)
            {
                // Random.Range with integers excludes its maximum, so the pick spans count-1
                // slots, and skipping past lastMusicIndex avoids repeating it. For example, with 4
                // clips and last 2, raw picks 0, 1 and 2 become 0, 1 and 3.
                int index = roomMusicClips.Count == 1 ? 0
                    : UnityEngine.Random.Range(0, roomMusicClips.Count - 1);
                if (roomMusicClips.Count > 1 && index >= lastMusicIndex)
                    index++;
                lastMusicIndex = index;
                roomMusicSource.clip = roomMusicClips[index];
                roomMusicSource.Play();
                // Waits 2 s before another start attempt, so a clip that fails to play is not
                // retried every frame.
                nextMusicAttemptAt = Time.unscaledTime + 2f;
                logger.Log("Room music: " + roomMusicSource.clip.name + ".");
            }
        }

        /// <summary>
        /// Music plays only in the level-select scene, and only while some room screen is open.
        /// </summary>
        bool ShouldPlayRoomMusic()
        {
            if (SceneManager.GetActiveScene().name != "scnLevelSelect")
                return false;
            return screen != RoomScreen.Closed;
        }

        /// <summary>
        /// Gathers candidate clips from three places: every clip under Resources, all loaded
        /// AudioClip objects including hidden ones, and the audio manager's library.
        /// AddRoomMusicClip filters and de-duplicates them. Errors from the audio manager are
        /// ignored.
        /// </summary>
        void DiscoverRoomMusic()
        {
            try
            {
                AudioClip[] loadedClips = Resources.LoadAll<AudioClip>("");
                foreach (AudioClip clip in loadedClips)
                    AddRoomMusicClip(clip);
            }
            catch (Exception ex)
            {
                logger.Warning("Could not load the packaged ADOFAI soundtrack: " + ex.Message);
            }
            var loaded = Resources.FindObjectsOfTypeAll<AudioClip>();
            foreach (var clip in loaded)
                AddRoomMusicClip(clip);
            try
            {
                var manager = AudioManager.Instance;
                if (manager != null && manager.audioLib != null)
                {
                    foreach (var pair in manager.audioLib)
                        AddRoomMusicClip(pair.Value);
                }
            }
            catch { }
            // The catalogue is logged once, when clips first exist, listing at most the first 80
            // names.
            if (!roomMusicCatalogLogged && roomMusicClips.Count > 0)
            {
                roomMusicCatalogLogged = true;
                StringBuilder names = new StringBuilder();
                int count = Mathf.Min(roomMusicClips.Count, 80);
                for (int i = 0; i < count; i += 1)
                {
                    if (names.Length > 0)
                        names.Append(", ");
                    names.Append(roomMusicClips[i].name);
                }
                logger.Log("Loaded ADOFAI room music catalog (" + roomMusicClips.Count + "): " + names + ".");
            }
        }

        /// <summary>
        /// Queues each world id except empty ones and "1EX", skipping worlds already attempted.
        /// Duplicate queue entries are harmless because LoadNextOfficialTrack drops any world
        /// already attempted.
        /// </summary>
        void QueueOfficialMusic()
        {
            try
            {
                foreach (string world in WorldData.allWorlds)
                {
                    if (string.IsNullOrEmpty(world) || string.Equals(world, "1EX", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!attemptedOfficialMusic.Contains(world))
                        pendingOfficialMusic.Enqueue(world);
                }
                logger.Log("Queued " + pendingOfficialMusic.Count + " installed ADOFAI level tracks.");
            }
            catch (Exception ex)
            {
                logger.Warning("Could not queue the installed ADOFAI soundtrack: " + ex.Message);
            }
        }

        void LoadNextOfficialTrack()
        {
            if (pendingOfficialMusic.Count == 0 || Time.unscaledTime < nextOfficialMusicLoadAt)
                return;
            // Loads at most one track every 0.12 s. The time is set before dequeuing, so failed
            // loads are spaced out too.
            nextOfficialMusicLoadAt = Time.unscaledTime + .12f;
            string world = pendingOfficialMusic.Dequeue();
            // A world is marked attempted before loading, so a world that fails is never retried.
            if (!attemptedOfficialMusic.Add(world))
                return;
            try
            {
                var manager = AudioManager.Instance;
                if (manager == null)
                    return;
                // The clip is requested under the world id plus "-X"; for example, world "3"
                // becomes "3-X".
                string name = world + "-X";
                AudioClip clip = manager.FindOrLoadAudioClip(name, name, false);
                if (clip != null)
                {
                    AddRoomMusicClip(clip);
                    logger.Log("Loaded installed ADOFAI track " + world + " (" + clip.name + ").");
                }
            }
            catch (Exception ex)
            {
                logger.Log("ADOFAI track " + world + " was unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts a clip only if it is at least 45 s long, its lowercased name contains none of
        /// the excluded terms, and neither its instance id nor its name was seen before. For
        /// example, a 50 s clip named "Sfx_Hit" is rejected by "sfx".
        /// </summary>
        void AddRoomMusicClip(AudioClip clip)
        {
            if (clip == null || clip.length < 45f)
                return;
            string lower = (clip.name ?? "").ToLowerInvariant();
            string[] excluded = { "sfx", "hitsound", "hit_", "countdown", "calibration",
                "tutorial", "ambience", "ambient", "cursed", "_spooky", "_rabbit", "_vhs",
                "flashback", "somethingiswrong", "theresmoreoffbeats",
                "everytimeyougoupordown", "_cut" };
            foreach (string term in excluded)
                if (lower.Contains(term))
                    return;
            // The instance id is recorded even when the name turns out to be a duplicate.
            if (!roomMusicClipIds.Add(clip.GetInstanceID())
                || !roomMusicClipNames.Add(lower))
                return;
            roomMusicClips.Add(clip);
        }

        /// <summary>
        /// Shows a loading label while tracks are still queued and nothing is assigned. Otherwise
        /// it shows the clip name with underscores turned to spaces, in upper case, so "some_track"
        /// becomes "SOME TRACK".
        /// </summary>
        string CurrentRoomTrackName()
        {
            if (roomMusicSource == null || roomMusicSource.clip == null)
                return pendingOfficialMusic.Count > 0 ? "LOADING ADOFAI SOUNDTRACK" : "ADOFAI SOUNDTRACK";
            string name = roomMusicSource.clip.name ?? "ADOFAI SOUNDTRACK";
            return name.Replace('_', ' ').ToUpperInvariant();
        }

        /// <summary>
        /// Stopping the source and clearing the retry timer lets the next UpdateRoomMusic pick a
        /// different clip at once.
        /// </summary>
        void SkipRoomTrack()
        {
            if (roomMusicSource != null)
                roomMusicSource.Stop();
            nextMusicAttemptAt = 0f;
        }

        /// <summary>
        /// Pauses the conductor's three song sources and records which ones it paused. It also
        /// routes room music through the main song's mixer group. UpdateRoomMusic creates
        /// roomMusicSource before calling this.
        /// </summary>
        void PauseGameMusic()
        {
            pausedGameMusic.Clear();
            var conductor = scrConductor.instance;
            if (conductor == null)
                return;
            PauseGameMusicSource(conductor.song);
            PauseGameMusicSource(conductor.song2);
            PauseGameMusicSource(conductor.song3);
            if (roomMusicSource != null && conductor.song != null)
                roomMusicSource.outputAudioMixerGroup = conductor.song.outputAudioMixerGroup;
        }

        /// <summary>
        /// Only sources that were playing are paused and recorded, so StopRoomMusic resumes nothing
        /// that was already silent.
        /// </summary>
        void PauseGameMusicSource(AudioSource source)
        {
            if (source != null && source != roomMusicSource && source.isPlaying)
            {
                source.Pause();
                pausedGameMusic.Add(source);
            }
        }

        /// <summary>
        /// Safe to call every frame: it does nothing unless music is active. It stops room music,
        /// clears the clip so the track label resets, and resumes each recorded game source that
        /// still exists.
        /// </summary>
        void StopRoomMusic()
        {
            if (!roomMusicActive)
                return;
            roomMusicActive = false;
            nextMusicAttemptAt = 0f;
            if (roomMusicSource != null)
            {
                roomMusicSource.Stop();
                roomMusicSource.clip = null;
            }
            for (int i = 0; i < pausedGameMusic.Count; i += 1)
            {
                var source = pausedGameMusic[i];
                if (source != null)
                    source.UnPause();
            }
            pausedGameMusic.Clear();
        }
    }
}
