/*
 * Mirrors the other player's two planets as ghosts, linking two game instances either through
 * Steam peer-to-peer packets on one channel or through two loopback UDP ports on one machine. Each
 * Tick drains incoming packets and repeats Hello until the peer answers. It sends a State of both
 * planets' transforms and layer poses about every 1/60 s, and a reliable Appearance with location
 * and skin data when its signature changes or every 2 s. Received States are kept as a
 * previous/current pair, given the latest appearance and interpolated in UpdateGhosts, which
 * chooses between ghosts, name labels and a hub portal marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RealtimeHub
{
    /// <summary>
    /// Only OnGUI is driven by Unity here; the link advances when its owner calls Tick each frame.
    /// Initialize must run first, because logger and ghosts are used without null checks on most
    /// paths, and Shutdown is the matching teardown.
    /// </summary>
    public sealed class RealtimeHubClient : MonoBehaviour
    {
        /// <summary>
        /// Steam P2P channel used for every send and every read; packets on any other channel are
        /// never read by this class, so both instances must agree on it.
        /// </summary>
        private const int Channel = 24731;
        /// <summary>
        /// Every packet starts with this value followed by ProtocolVersion. ParsePacket drops a
        /// packet if either differs, so an instance with another ProtocolVersion is ignored rather
        /// than misread.
        /// </summary>
        private const uint PacketMagic = 0x42554852;
        private const byte ProtocolVersion = 8;
        /// <summary>
        /// About 16.7 ms. It paces State sends, seeds remoteSnapshotInterval on every reset, and
        /// bounds the clamp applied to measured arrival gaps (0.65× to 2.5×, roughly 10.8 ms to
        /// 41.7 ms).
        /// </summary>
        private const float SendInterval = 1f / 60f;
        /// <summary>
        /// Appearance is checked every 0.1 s but only sent when its signature changed, or when 2 s
        /// have passed since the last send, so a peer that cleared its copy, for example after its
        /// own scene change, gets it again within about 2 s.
        /// </summary>
        private const float AppearanceCheckInterval = 0.1f;
        private const float AppearanceHeartbeatInterval = 2f;
        /// <summary>
        /// While not connected, Hello is re-sent whenever this much time has passed since the last
        /// one.
        /// </summary>
        private const float HelloInterval = 0.15f;
        /// <summary>
        /// After more than 5 s with no packet of any kind, Tick marks the link unconnected and
        /// restarts the Hello loop, and UpdateGhosts hides the ghosts.
        /// </summary>
        private const float PeerTimeout = 5f;
        /// <summary>
        /// Loopback ports for the two-window link: Player1 binds 24741 and sends to 24742, Player2
        /// the reverse, so both instances can run on one machine.
        /// </summary>
        private const int LocalPlayer1Port = 24741;
        private const int LocalPlayer2Port = 24742;
        /// <summary>
        /// Per-planet caps on sprite, line and particle layers. Capture stops at these counts,
        /// writers send at most this many behind a single-byte count, and readers throw on larger
        /// counts, so each must stay below 256.
        /// </summary>
        private const int MaxVisualLayers = 48;
        private const int MaxLineLayers = 16;
        private const int MaxParticleLayers = 48;
        /// <summary>
        /// Cap on names listed next to a hub portal; DrawPortalPresenceList draws at most this
        /// many.
        /// </summary>
        private const int MaxPortalPlayers = 20;
        /// <summary>
        /// Unity scene names compared against the active scene to classify where the local player
        /// is and to detect online-level launches.
        /// </summary>
        private const string HubScene = "scnLevelSelect";
        private const string GameScene = "scnGame";
        private const string CalibrationScene = "scnCalibration";
        private const string OnlineLevelsScene = "scnCLS";

        private UnityModManagerNet.UnityModManager.ModEntry.ModLogger logger;
        private bool steamEventsBound;
        private bool hosting;
        private bool connected;
        private ulong peerSteamId;
        /// <summary>
        /// Outgoing counter shared by Hello, State, Appearance and Disconnect. It is
        /// pre-incremented, so the first packet carries 1, and ClosePeer does not reset it. Because
        /// the types share it, each received stream shows gaps, which IsOlderSequence accepts.
        /// </summary>
        private uint sequence;
        /// <summary>
        /// Newest accepted State and Appearance numbers, kept apart so a State numbered 11 does not
        /// cause an unseen Appearance numbered 10 to be dropped. Zero means nothing accepted yet
        /// and lets any number through.
        /// </summary>
        private uint lastRemoteSequence;
        private uint lastRemoteAppearanceSequence;
        private float sendTimer;
        private float appearanceTimer;
        private float appearanceHeartbeatTimer;
        /// <summary>
        /// Unscaled time before which UpdateAppearanceSending neither captures nor sends;
        /// LogWorldTransition sets it 0.35 s after each scene change.
        /// </summary>
        private float appearanceReadyAt;
        private float helloTimer;
        /// <summary>
        /// Starts 100 s in the past so timeout and freshness checks treat the peer as silent until
        /// its first packet; StartLocalLink restores this value.
        /// </summary>
        private float lastReceiveTime = -100f;
        private string status = "Waiting for Steam.";
        /// <summary>
        /// The last two accepted States. UpdateGhosts blends from previous to current over
        /// remoteSnapshotInterval, and both are replaced with empty snapshots on reset or scene
        /// change.
        /// </summary>
        private RemoteSnapshot previousRemoteSnapshot;
        private RemoteSnapshot remoteSnapshot;
        private float remoteSnapshotReceivedAt;
        /// <summary>
        /// Smoothed estimate of the gap between State arrivals, used as the blend duration in
        /// UpdateGhosts; set back to SendInterval by ClosePeer and by the first State after the
        /// pair is cleared.
        /// </summary>
        private float remoteSnapshotInterval = SendInterval;
        private bool hasPreviousRemoteSnapshot;
        private GhostPair ghosts;
        private bool autoHostStarted;
        /// <summary>
        /// None selects Steam mode. Player1 or Player2 routes sending and receiving through
        /// localSocket, and LocalLinkMode, which most methods branch on, is derived from it.
        /// </summary>
        private LocalLinkRole localRole;
        private UdpClient localSocket;
        private IPEndPoint localPeerEndpoint;
        private bool receivedFirstRemoteState;
        /// <summary>
        /// Unscaled time, 6 s after StartLocalLink, before which CaptureRemoteMovementEvidence
        /// ignores States.
        /// </summary>
        private float localMovementBaselineAt;
        private bool hasRemoteMovementBaseline;
        private Vector3 remoteMovementBaseline;
        private bool remoteMovementScreenshotSaved;
        private string lastWorldDescription = "";
        private string activeSceneName = "";
        /// <summary>
        /// Decided when the game scene is entered, from the previous scene and GCS level fields,
        /// and read by CaptureLocation; entering the hub clears it.
        /// </summary>
        private bool playingOnlineLevel;
        /// <summary>
        /// Midpoint of the planets last seen in the hub. It is kept after leaving and sent with
        /// every location, so the peer can place a marker where this player left the hub.
        /// </summary>
        private Vector3 lastHubPortalPosition;
        private string lastLoggedRemoteLocationKey = "";
        private LocationState remoteLocation;
        private bool hasRemoteLocation;
        private PlanetAppearance remoteRedAppearance;
        private PlanetAppearance remoteBlueAppearance;
        private bool hasRemoteAppearance;
        /// <summary>
        /// Signatures are compared only within this process and never sent, so string hash codes
        /// only have to be stable for one session. lastAppearanceSignature decides outgoing sends;
        /// the other one only deduplicates log lines.
        /// </summary>
        private int lastAppearanceSignature;
        private int lastLoggedRemoteAppearanceSignature;
        private bool showPlayerNames;
        private bool showPortalPresence;
        private Vector3 localNamePosition;
        private Vector3 remoteNamePosition;
        private Vector3 portalPresencePosition;
        /// <summary>
        /// Names drawn beside the hub portal; SetPortalPresence fills it with at most one entry and
        /// ClearPortalPresence empties it.
        /// </summary>
        private readonly List<string> portalPresenceNames = new List<string>(MaxPortalPlayers);
        private GUIStyle playerNameStyle;
        private GUIStyle portalNameStyle;
        /// <summary>
        /// State for TrackRemoteReceiveRate: samples counted in the current window, the window
        /// start (zero means no window yet) and whether a stable rate was already logged for this
        /// link.
        /// </summary>
        private int remoteStateSamples;
        private float remoteRateWindowStartedAt;
        private bool stableRemoteRateReported;
        /// <summary>
        /// Last remote orbit direction logged, so only changes are written to the log.
        /// </summary>
        private bool hasRemoteDirection;
        private bool lastRemoteDirectionClockwise;
        /// <summary>
        /// Set by other code to hide the hub link status box drawn in OnGUI; player names and the
        /// portal list are drawn regardless.
        /// </summary>
        internal bool SuppressLegacyHubPanel { get; set; }

        /// <summary>
        /// Sent as the byte after the version. Values are part of the wire format and must match on
        /// both instances; an unknown value still refreshes lastReceiveTime in ParsePacket but is
        /// otherwise ignored.
        /// </summary>
        private enum PacketType : byte
        {
            Hello = 1,
            State = 2,
            Disconnect = 3,
            Appearance = 4,
        }

        public string Status
        {
            get { return status; }
        }

        public bool LocalLinkMode
        {
            get { return localRole != LocalLinkRole.None; }
        }

        public LocalLinkRole LocalRole
        {
            get { return localRole; }
        }

        public bool Connected
        {
            get { return connected; }
        }

        /// <summary>
        /// Anything other than Player1, including None in Steam mode, reads as Player 2, so this
        /// text only tells the roles apart while a local link is active.
        /// </summary>
        public string LocalRoleText
        {
            get { return localRole == LocalLinkRole.Player1 ? "Player 1" : "Player 2"; }
        }

        public string LocalSteamIdText
        {
            get
            {
                try
                {
                    // Any exception from the Steam client query is turned into the same not-ready
                    // text, so UI code can read this at any time.
                    return SteamClient.IsValid ? ((ulong)SteamClient.SteamId).ToString() : "Steam not ready";
                }
                catch
                {
                    return "Steam not ready";
                }
            }
        }

        /// <summary>
        /// Must run before Tick, Host, Join or StartLocalLink, since they log through logger and
        /// touch ghosts. Running in the background keeps Unity frames going while the window is not
        /// focused.
        /// </summary>
        public void Initialize(UnityModManagerNet.UnityModManager.ModEntry.ModLogger modLogger)
        {
            logger = modLogger;
            ghosts = new GhostPair();
            Application.runInBackground = true;
            logger.Log("Background updates enabled so remote motion continues while ADOFAI is unfocused.");
        }

        /// <summary>
        /// ClosePeer first drops any link and sets peerSteamId to zero; hosting then means the
        /// first Steam session request or first sender on the channel becomes the peer. Nothing is
        /// sent until that peer appears, because the Steam branch of Tick waits for a nonzero peer
        /// id.
        /// </summary>
        public void Host()
        {
            ClosePeer();
            if (!IsSteamReady())
            {
                status = "Steam is not ready. Launch through Steam.";
                return;
            }

            hosting = true;
            connected = false;
            status = "Hosting. Give Player 2 your Steam ID.";
            logger.Log("Hosting as Steam ID " + LocalSteamIdText + ".");
        }

        public void Join(string steamIdText)
        {
            ClosePeer();
            if (!IsSteamReady())
            {
                status = "Steam is not ready. Launch through Steam.";
                return;
            }

            ulong parsed;
            // Rejects text that is not a number, zero, and this account's own ID. Example: "abc"
            // or "0" leave the client idle with a prompt; a valid host ID sends Hello at once, and
            // Tick repeats it every 0.15 s.
            if (!ulong.TryParse(steamIdText, out parsed) || parsed == 0 || parsed == (ulong)SteamClient.SteamId)
            {
                status = "Enter Player 1's valid Steam ID.";
                return;
            }

            hosting = false;
            peerSteamId = parsed;
            connected = false;
            helloTimer = 0;
            status = "Connecting to " + parsed + "...";
            SendHello();
            logger.Log("Joining host Steam ID " + parsed + ".");
        }

        public void Disconnect(string reason)
        {
            // In local mode the reason is ignored and StopLocalLink's own status is shown.
            if (LocalLinkMode)
            {
                StopLocalLink();
                return;
            }

            // Disconnect must be sent before ClosePeer, since ClosePeer clears peerSteamId and
            // SendDisconnect would then have no target.
            SendDisconnect();
            ClosePeer();
            status = reason;
        }

        /// <summary>
        /// Ignored for None. Otherwise it sends Disconnect to the current peer, Steam or local,
        /// closes it, then binds the loopback port for this role. peerSteamId becomes 2 for Player1
        /// and 1 for Player2, the same id ReceiveLocalPackets passes as sender for packets from the
        /// other role.
        /// </summary>
        public void StartLocalLink(LocalLinkRole role)
        {
            if (role == LocalLinkRole.None)
                return;

            SendDisconnect();
            ClosePeer();
            try
            {
                int localPort = role == LocalLinkRole.Player1 ? LocalPlayer1Port : LocalPlayer2Port;
                int remotePort = role == LocalLinkRole.Player1 ? LocalPlayer2Port : LocalPlayer1Port;
                localSocket = new UdpClient(AddressFamily.InterNetwork);
                // Non-blocking, so a Receive with nothing queued throws a WouldBlock
                // SocketException instead of stalling the frame; ReceiveLocalPackets treats that
                // as an empty queue.
                localSocket.Client.Blocking = false;
                // Binding fails if another process already holds the port, which lands in the
                // catch below and leaves the client in Steam mode with role None.
                localSocket.Client.Bind(new IPEndPoint(IPAddress.Loopback, localPort));
                localPeerEndpoint = new IPEndPoint(IPAddress.Loopback, remotePort);
                localRole = role;
                autoHostStarted = true;
                hosting = role == LocalLinkRole.Player1;
                peerSteamId = role == LocalLinkRole.Player1 ? 2UL : 1UL;
                connected = false;
                receivedFirstRemoteState = false;
                helloTimer = 0;
                sendTimer = 0;
                appearanceTimer = 0;
                appearanceHeartbeatTimer = 0;
                lastAppearanceSignature = 0;
                lastReceiveTime = -100f;
                localMovementBaselineAt = Time.unscaledTime + 6f;
                hasRemoteMovementBaseline = false;
                remoteMovementScreenshotSaved = false;
                status = role == LocalLinkRole.Player1
                    ? "Local Player 1 waiting for Player 2."
                    : "Local Player 2 connecting to Player 1.";
                logger.Log("Local " + LocalRoleText + " listening on 127.0.0.1:" + localPort + ".");
                // The first Hello goes out immediately; Tick repeats it every 0.15 s until the
                // other window answers.
                SendHello();
            }
            catch (Exception exception)
            {
                ClosePeer();
                status = "Local link failed: " + exception.Message;
                logger.Error(status);
            }
        }

        public void StopLocalLink()
        {
            // After ClosePeer the role is None, so the next Tick runs the Steam path; with
            // peerSteamId zero and hosting false that path stays idle until Host or Join is
            // called.
            SendDisconnect();
            ClosePeer();
            status = "Local link stopped. Resuming online host.";
            autoHostStarted = false;
            logger.Log("Local two-instance link stopped.");
        }

        /// <summary>
        /// Receiving runs before the send and timeout steps so a packet that arrived this frame
        /// refreshes connected and lastReceiveTime before they are checked. The Steam branch is
        /// skipped while no peer id is known, but UpdateGhosts always runs so ghosts and labels are
        /// hidden when the link is idle.
        /// </summary>
        public void Tick(float deltaTime)
        {
            EnsureSteamEvents();
            LogWorldTransition();
            if (LocalLinkMode)
            {
                ReceiveLocalPackets();
                helloTimer -= deltaTime;
                // Hello repeats only while unconnected; once either a Hello or a State has been
                // received, connected stops the loop.
                if (!connected && helloTimer <= 0)
                    SendHello();
                sendTimer -= deltaTime;
                if (connected && sendTimer <= 0)
                {
                    // The timer is reset to the full interval instead of carrying the overshoot.
                    // At 144 fps, with 6.9 ms frames, it reaches zero every third frame, about 48
                    // States per second; below 60 fps one State is sent per frame.
                    sendTimer = SendInterval;
                    SendState();
                }
                UpdateAppearanceSending(deltaTime);
                // The timeout only flips connected; remote snapshots and appearance stay stored,
                // and UpdateGhosts hides them through its own freshness check.
                if (connected && Time.unscaledTime - lastReceiveTime > PeerTimeout)
                {
                    connected = false;
                    status = "Local peer timed out. Reconnecting...";
                    helloTimer = 0;
                }
                UpdateGhosts();
                return;
            }

            ReceivePackets();
            if (peerSteamId != 0)
            {
                helloTimer -= deltaTime;
                if (!connected && helloTimer <= 0)
                    SendHello();

                sendTimer -= deltaTime;
                if (connected && sendTimer <= 0)
                {
                    sendTimer = SendInterval;
                    SendState();
                }
                UpdateAppearanceSending(deltaTime);

                if (connected && Time.unscaledTime - lastReceiveTime > PeerTimeout)
                {
                    connected = false;
                    status = "Peer timed out. Reconnecting...";
                    helloTimer = 0;
                }
            }
            UpdateGhosts();
        }

        /// <summary>
        /// Returns early until connected and past appearanceReadyAt. The heartbeat timer counts
        /// down on every call, even between 0.1 s checks, so once 2 s pass the next check sends
        /// even with an unchanged signature. Hello handling and scene changes zero both timers,
        /// forcing a send on the next eligible call.
        /// </summary>
        private void UpdateAppearanceSending(float deltaTime)
        {
            if (!connected || Time.unscaledTime < appearanceReadyAt)
                return;

            appearanceTimer -= deltaTime;
            appearanceHeartbeatTimer -= deltaTime;
            if (appearanceTimer > 0)
                return;

            appearanceTimer = AppearanceCheckInterval;
            LocationState location = CaptureLocation();
            PlanetAppearance red;
            PlanetAppearance blue;
            bool hasAppearance = TryCaptureAppearances(scrController.instance, out red, out blue);
            // Location is part of the signature, so changing scenes sends a new packet even when
            // the planets look the same.
            int signature = ComputeAppearanceSignature(location, hasAppearance, red, blue);
            if (signature == lastAppearanceSignature && appearanceHeartbeatTimer > 0)
                return;

            lastAppearanceSignature = signature;
            appearanceHeartbeatTimer = AppearanceHeartbeatInterval;
            // Sent reliably, unlike State, and built from the same capture that produced the
            // signature.
            SendPacket(BuildAppearancePacket(location, hasAppearance, red, blue), P2PSend.Reliable);
        }

        private void OnGUI()
        {
            // Keep the detailed link panel out of normal play, but show Player names
            // while joined mid-level so both instances are easy to distinguish.
            if (IsHub() && !SuppressLegacyHubPanel)
            {
                string linkStatus = LocalLinkMode
                    ? connected ? "LOCAL " + LocalRoleText.ToUpperInvariant() + ": Connected" : "LOCAL " + LocalRoleText.ToUpperInvariant() + ": Waiting"
                    : connected ? "ONLINE: Connected to Player 2"
                    : hosting ? "ONLINE: Waiting for Player 2"
                    : "ONLINE: Disconnected";

                Rect panel = new Rect(12f, 28f, 360f, 32f);
                GUI.Box(panel, "");
                GUI.Label(new Rect(24f, 34f, 336f, 22f), linkStatus);
            }

            // showPlayerNames, showPortalPresence and the positions are set by UpdateGhosts during
            // Tick; OnGUI only draws the latest values.
            if (showPlayerNames)
            {
                DrawWorldLabel(localNamePosition, GetLocalPlayerName());
                DrawWorldLabel(remoteNamePosition, GetRemotePlayerName());
            }

            if (showPortalPresence)
                DrawPortalPresenceList(portalPresencePosition, portalPresenceNames);
        }

        /// <summary>
        /// Skips drawing without a main camera or when the point is behind it (screen z at most 0).
        /// GUI y grows downward, so y is flipped against Screen.height. Example: a point at screen
        /// (400, 300) on a 720-pixel-high screen draws a 120×24 label from (340, 408).
        /// </summary>
        private void DrawWorldLabel(Vector3 worldPosition, string label)
        {
            Camera camera = Camera.main;
            if (camera == null)
                return;
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            if (screen.z <= 0.0f)
                return;
            // The style is built once, on the first draw, from GUI.skin, which is read here inside
            // OnGUI.
            if (playerNameStyle == null)
            {
                playerNameStyle = new GUIStyle(GUI.skin.label);
                playerNameStyle.alignment = TextAnchor.MiddleCenter;
                playerNameStyle.fontStyle = FontStyle.Bold;
                playerNameStyle.fontSize = 14;
                playerNameStyle.normal.textColor = Color.white;
            }
            GUI.Label(new Rect(screen.x - 60f, Screen.height - screen.y - 12f, 120f, 24f), label, playerNameStyle);
        }

        /// <summary>
        /// Nothing is drawn without a camera, with no names, or behind the camera. The column's
        /// right edge sits 18 px left of the portal and is centred on it vertically; the box adds 4
        /// px on each side. Example: two names give a 38 px column starting 19 px above the
        /// portal's flipped y.
        /// </summary>
        private void DrawPortalPresenceList(Vector3 portalPosition, IList<string> playerNames)
        {
            Camera camera = Camera.main;
            if (camera == null || playerNames == null || playerNames.Count == 0)
                return;
            Vector3 screen = camera.WorldToScreenPoint(portalPosition);
            if (screen.z <= 0.0f)
                return;
            if (portalNameStyle == null)
            {
                portalNameStyle = new GUIStyle(GUI.skin.label);
                portalNameStyle.alignment = TextAnchor.MiddleRight;
                portalNameStyle.fontStyle = FontStyle.Bold;
                portalNameStyle.fontSize = 13;
                portalNameStyle.normal.textColor = Color.white;
            }

            const float lineHeight = 19f;
            int visibleCount = Mathf.Min(playerNames.Count, MaxPortalPlayers);
            float height = visibleCount * lineHeight;
            float left = screen.x - 18f;
            float top = Screen.height - screen.y - height * 0.5f;
            GUI.Box(new Rect(left - 150f - 4f, top - 4f, 158f, height + 8f), "");
            for (int i = 0; i < visibleCount; i++)
                GUI.Label(new Rect(left - 150f, top + i * lineHeight, 150f, lineHeight), playerNames[i], portalNameStyle);
        }

        /// <summary>
        /// Disconnect goes out before ClosePeer, as in Disconnect. The Steam handlers are then
        /// removed and steamEventsBound cleared, so a later EnsureSteamEvents binds them once again
        /// rather than twice.
        /// </summary>
        public void Shutdown()
        {
            SendDisconnect();
            ClosePeer();
            if (steamEventsBound)
            {
                SteamNetworking.OnP2PSessionRequest -= OnP2PSessionRequest;
                SteamNetworking.OnP2PConnectionFailed -= OnP2PConnectionFailed;
                steamEventsBound = false;
            }
            if (ghosts != null)
                ghosts.Destroy();
        }

        private bool IsSteamReady()
        {
            try
            {
                // Any exception from the Steam client counts as not ready, so callers can poll
                // this every frame.
                return SteamClient.IsValid && SteamClient.IsLoggedOn;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Called every Tick but binds only on the first tick Steam is ready; until then
        /// ReceivePackets returns at once. Packet relay through Steam is allowed so peers that
        /// cannot connect directly can still exchange packets.
        /// </summary>
        private void EnsureSteamEvents()
        {
            if (steamEventsBound || !IsSteamReady())
                return;

            SteamNetworking.OnP2PSessionRequest += OnP2PSessionRequest;
            SteamNetworking.OnP2PConnectionFailed += OnP2PConnectionFailed;
            SteamNetworking.AllowP2PPacketRelay(true);
            steamEventsBound = true;
            status = "Ready. Host or join a player.";
            logger.Log("Steam P2P relay ready for " + LocalSteamIdText + ".");
        }

        /// <summary>
        /// Ignored while a local link is active. A joining client accepts only the ID it joined; a
        /// host accepts anyone while it has no peer, or its current peer again. Example: hosting
        /// with peer 0, a request from X is accepted and X becomes the peer; a later request from Y
        /// is ignored. Hello is sent at once on acceptance.
        /// </summary>
        private void OnP2PSessionRequest(SteamId remote)
        {
            if (LocalLinkMode)
            {
                logger.Warning("Ignored P2P request while a local link is active.");
                return;
            }

            ulong remoteId = remote;
            if (!hosting && peerSteamId != remoteId)
            {
                logger.Warning("Ignored unexpected P2P request from " + remoteId + ".");
                return;
            }
            if (hosting && peerSteamId != 0 && peerSteamId != remoteId)
            {
                logger.Warning("Host already has a peer; ignored " + remoteId + ".");
                return;
            }
            if (SteamNetworking.AcceptP2PSessionWithUser(remote))
            {
                peerSteamId = remoteId;
                status = "Peer accepted. Connecting...";
                SendHello();
            }
        }

        /// <summary>
        /// Failures for other users are ignored. For the current peer the link only drops to
        /// unconnected, so the following Ticks resume sending Hello to the same ID.
        /// </summary>
        private void OnP2PConnectionFailed(SteamId remote, P2PSessionError error)
        {
            if (LocalLinkMode)
                return;
            if ((ulong)remote != peerSteamId) return;
            connected = false;
            status = "Steam P2P failed: " + error;
            logger.Error(status);
        }

        /// <summary>
        /// Does nothing until EnsureSteamEvents has bound the handlers. Drains every packet queued
        /// on the channel this frame; a host without a peer accepts the session with, and adopts,
        /// the first sender. Packets from other senders are still read, which takes them off the
        /// queue, and then skipped.
        /// </summary>
        private void ReceivePackets()
        {
            if (!steamEventsBound)
                return;

            uint size = 0;
            while (SteamNetworking.IsP2PPacketAvailable(out size, Channel))
            {
                byte[] buffer = new byte[size];
                uint read = 0;
                SteamId sender = default(SteamId);
                // A failed read ends draining for this frame instead of looping on the same
                // packet.
                if (!SteamNetworking.ReadP2PPacket(buffer, ref read, ref sender, Channel))
                    break;
                ulong senderId = sender;
                if (hosting && peerSteamId == 0)
                {
                    SteamNetworking.AcceptP2PSessionWithUser(sender);
                    peerSteamId = senderId;
                }
                if (senderId != peerSteamId) continue;
                ParsePacket(buffer, (int)read, senderId);
            }
        }

        /// <summary>
        /// Reads datagrams while the socket reports queued bytes, parsing only loopback packets
        /// from the other role's port and discarding the rest. Packets are tagged with the other
        /// role's id, 2 for Player1's peer and 1 for Player2's, matching peerSteamId.
        /// </summary>
        private void ReceiveLocalPackets()
        {
            if (localSocket == null || localPeerEndpoint == null)
                return;
            try
            {
                while (localSocket.Available > 0)
                {
                    IPEndPoint endpoint = new IPEndPoint(IPAddress.Loopback, 0);
                    byte[] buffer = localSocket.Receive(ref endpoint);
                    if (!IPAddress.IsLoopback(endpoint.Address) || endpoint.Port != localPeerEndpoint.Port)
                        continue;
                    ulong peerId = localRole == LocalLinkRole.Player1 ? 2UL : 1UL;
                    ParsePacket(buffer, buffer.Length, peerId);
                }
            }
            catch (SocketException exception)
            {
                // WouldBlock only means nothing was waiting. Any other socket error marks the link
                // unconnected, so the Hello loop in Tick starts again.
                if (exception.SocketErrorCode != SocketError.WouldBlock)
                {
                    connected = false;
                    status = "Local receive failed: " + exception.Message;
                }
            }
        }

        /// <summary>
        /// Header: 4-byte magic, version byte, type byte and 4-byte sequence, 10 bytes in all, then
        /// a body per type. Any packet that passes magic and version refreshes lastReceiveTime
        /// whatever its type or sequence. Read errors from short or corrupt bodies, and the
        /// InvalidDataException thrown for oversized layer counts, are caught at the bottom and
        /// logged; fields assigned before the error keep their new values.
        /// </summary>
        private void ParsePacket(byte[] buffer, int length, ulong senderId)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(buffer, 0, length, false))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (reader.ReadUInt32() != PacketMagic || reader.ReadByte() != ProtocolVersion)
                        return;

                    PacketType type = (PacketType)reader.ReadByte();
                    uint incomingSequence = reader.ReadUInt32();
                    lastReceiveTime = Time.unscaledTime;

                    if (type == PacketType.Hello)
                    {
                        // Only the Hello that flips this side to connected is answered, so the
                        // exchange settles after one reply each instead of echoing. Example: A
                        // sends, B connects and replies, A connects and replies, B is already
                        // connected and stays quiet. Zeroing the appearance timers makes the next
                        // eligible Tick send appearance to the new peer.
                        bool becameConnected = !connected;
                        connected = true;
                        status = LocalLinkMode ? "Local " + LocalRoleText + " connected." : "Connected to " + senderId + ".";
                        if (becameConnected)
                        {
                            logger.Log(LocalLinkMode
                                ? "Local " + LocalRoleText + " connected to the other ADOFAI window."
                                : "Steam peer " + senderId + " connected.");
                            SendHello();
                            appearanceTimer = 0;
                            appearanceHeartbeatTimer = 0;
                        }
                        return;
                    }

                    if (type == PacketType.Disconnect)
                    {
                        // In local mode the socket and role stay open and only the remote view is
                        // cleared, so the other window can reconnect with Hello.
                        if (LocalLinkMode)
                        {
                            connected = false;
                            previousRemoteSnapshot = new RemoteSnapshot();
                            remoteSnapshot = new RemoteSnapshot();
                            hasPreviousRemoteSnapshot = false;
                            lastRemoteSequence = 0;
                            lastRemoteAppearanceSequence = 0;
                            lastLoggedRemoteAppearanceSignature = 0;
                            lastLoggedRemoteLocationKey = "";
                            hasRemoteLocation = false;
                            remoteLocation = new LocationState();
                            hasRemoteAppearance = false;
                            remoteRedAppearance = new PlanetAppearance();
                            remoteBlueAppearance = new PlanetAppearance();
                            helloTimer = 0;
                            ghosts.Hide();
                            showPlayerNames = false;
                            ClearPortalPresence();
                            status = "Local peer disconnected. Waiting for reconnection.";
                            return;
                        }
                        // On Steam, ClosePeer also clears hosting; restoring it lets a host adopt
                        // the next first sender with peer id zero, while a client ends with no
                        // peer and an idle Steam branch.
                        bool wasHosting = hosting;
                        ClosePeer();
                        hosting = wasHosting;
                        status = "Peer disconnected.";
                        return;
                    }

                    if (type == PacketType.Appearance)
                    {
                        // Appearance packets use their own counter, so a duplicate or older one is
                        // dropped regardless of State traffic.
                        if (IsOlderSequence(incomingSequence, lastRemoteAppearanceSequence))
                            return;
                        lastRemoteAppearanceSequence = incomingSequence;
                        remoteLocation = ReadLocation(reader);
                        hasRemoteLocation = true;
                        // Kind plus Id, for example "Hub|hub"; the log line is written only when
                        // this key changes, not on every heartbeat.
                        string locationKey = remoteLocation.Kind + "|" + (remoteLocation.Id ?? "");
                        if (locationKey != lastLoggedRemoteLocationKey)
                        {
                            lastLoggedRemoteLocationKey = locationKey;
                            logger.Log("Remote presence changed: " + remoteLocation.Kind + " " + remoteLocation.Id + ".");
                        }

                        bool hasAppearance = reader.ReadBoolean();
                        if (hasAppearance)
                        {
                            remoteRedAppearance = ReadAppearance(reader);
                            remoteBlueAppearance = ReadAppearance(reader);
                            hasRemoteAppearance = true;
                            // Written into whichever stored snapshots are valid so the current
                            // display and the next interpolation use it at once, without waiting
                            // for another State.
                            if (remoteSnapshot.Valid)
                            {
                                remoteSnapshot.Red.Appearance = remoteRedAppearance;
                                remoteSnapshot.Blue.Appearance = remoteBlueAppearance;
                            }
                            if (previousRemoteSnapshot.Valid)
                            {
                                previousRemoteSnapshot.Red.Appearance = remoteRedAppearance;
                                previousRemoteSnapshot.Blue.Appearance = remoteBlueAppearance;
                            }
                            // Only structural changes are logged, so pure color changes produce no
                            // log line.
                            int structuralSignature = ComputeAppearanceStructureSignature(remoteRedAppearance, remoteBlueAppearance);
                            if (structuralSignature != lastLoggedRemoteAppearanceSignature)
                            {
                                lastLoggedRemoteAppearanceSignature = structuralSignature;
                                logger.Log("Remote appearance updated: sprites="
                                    + LayerCount(remoteRedAppearance.Layers) + "/" + LayerCount(remoteBlueAppearance.Layers)
                                    + ", particles=" + LayerCount(remoteRedAppearance.ParticleLayers) + "/" + LayerCount(remoteBlueAppearance.ParticleLayers)
                                    + ".");
                            }
                        }
                        else
                        {
                            // Without appearance data UpdateGhosts keeps the ghosts hidden;
                            // snapshots keep whatever appearance copy they already hold.
                            hasRemoteAppearance = false;
                            lastLoggedRemoteAppearanceSignature = 0;
                        }
                        return;
                    }

                    // From here on only State packets remain; one not newer than the last accepted
                    // State is dropped.
                    if (type != PacketType.State || IsOlderSequence(incomingSequence, lastRemoteSequence))
                        return;

                    // Body: InWorld flag, then red and blue transforms. Example: 3 sprite poses
                    // and no particle poses per planet make each transform 31 + 3 × 64 = 223
                    // bytes, so the whole packet is 10 + 1 + 446 = 457 bytes.
                    RemoteSnapshot incomingSnapshot = new RemoteSnapshot
                    {
                        Valid = true,
                        InWorld = reader.ReadBoolean(),
                        Red = ReadPlanetTransform(reader),
                        Blue = ReadPlanetTransform(reader)
                    };
                    // State carries no appearance; the latest received one is attached here so the
                    // snapshot is complete.
                    if (hasRemoteAppearance)
                    {
                        incomingSnapshot.Red.Appearance = remoteRedAppearance;
                        incomingSnapshot.Blue.Appearance = remoteBlueAppearance;
                    }
                    float receivedAt = Time.unscaledTime;
                    // The measured gap only counts when between 5 ms and 0.5 s; it is clamped to
                    // 0.65–2.5 send intervals and eased in with weight 0.35. Example: with the
                    // estimate at 16.67 ms and a 30 ms gap, the new estimate is 16.67 + 0.35 × (30
                    // − 16.67) ≈ 21.3 ms.
                    if (remoteSnapshot.Valid)
                    {
                        previousRemoteSnapshot = remoteSnapshot;
                        hasPreviousRemoteSnapshot = true;
                        float elapsed = receivedAt - remoteSnapshotReceivedAt;
                        if (elapsed > 0.005f && elapsed < 0.5f)
                            remoteSnapshotInterval = Mathf.Lerp(
                                remoteSnapshotInterval,
                                Mathf.Clamp(elapsed, SendInterval * 0.65f, SendInterval * 2.5f),
                                0.35f);
                    }
                    else
                    {
                        // For the first State after a reset, previous equals incoming, so the
                        // ghost starts exactly at the reported pose and the estimate restarts at
                        // one send interval.
                        previousRemoteSnapshot = incomingSnapshot;
                        hasPreviousRemoteSnapshot = true;
                        remoteSnapshotInterval = SendInterval;
                    }
                    lastRemoteSequence = incomingSequence;
                    remoteSnapshot = incomingSnapshot;
                    remoteSnapshotReceivedAt = receivedAt;
                    // Logged only when the red planet's reported direction changes, including the
                    // first State of a link.
                    if (!hasRemoteDirection || lastRemoteDirectionClockwise != incomingSnapshot.Red.OrbitIsClockwise)
                    {
                        hasRemoteDirection = true;
                        lastRemoteDirectionClockwise = incomingSnapshot.Red.OrbitIsClockwise;
                        logger.Log("Remote orbit direction: " + (lastRemoteDirectionClockwise ? "clockwise" : "counterclockwise") + ".");
                    }
                    // A State also completes the handshake, so the link becomes connected even if
                    // the peer's Hello was lost.
                    connected = true;
                    status = LocalLinkMode ? "Local " + LocalRoleText + " connected." : "Connected to " + senderId + ".";
                    if (!receivedFirstRemoteState)
                    {
                        receivedFirstRemoteState = true;
                        logger.Log((LocalLinkMode ? "Local" : "Steam") + " remote transform stream received at 60 Hz: inWorld="
                            + remoteSnapshot.InWorld + ".");
                    }
                    TrackRemoteReceiveRate(receivedAt);
                    // Both trackers only log or capture diagnostics and change nothing that is
                    // drawn or sent.
                    CaptureRemoteMovementEvidence();
                }
            }
            catch (Exception exception)
            {
                logger.Warning("Ignored malformed player packet: " + exception.Message);
            }
        }

        /// <summary>
        /// Compares with wrap-around by taking the signed 32-bit difference; equal counts as older,
        /// which drops duplicates. Examples: current 5, incoming 7 gives 2, newer; incoming 5 gives
        /// 0, dropped; current 4294967294, incoming 1 gives 3, newer across the wrap. A current of
        /// zero means nothing was accepted yet.
        /// </summary>
        private static bool IsOlderSequence(uint incoming, uint current)
        {
            if (current == 0)
                return false;
            int distance = unchecked((int)(incoming - current));
            return distance <= 0;
        }

        private static int LayerCount<T>(T[] layers)
        {
            return layers == null ? 0 : layers.Length;
        }

        // ---------------- Menu/world synchronization ----------------

        private void LogWorldTransition()
        {
            // Runs at the start of every Tick. The scene-change block runs once per new active
            // scene; the description log further down fires whenever scene, synchronized state or
            // floor count changes.
            string sceneName = SceneManager.GetActiveScene().name;
            if (sceneName != activeSceneName)
            {
                string previousScene = activeSceneName;
                activeSceneName = sceneName;
                // Registered custom levels and randomized levels enter through the same
                // game scene. If neither identifier is present, this is a store level.
                if (sceneName == GameScene)
                    playingOnlineLevel = previousScene == OnlineLevelsScene
                        || (!string.IsNullOrEmpty(GCS.customLevelId) && string.IsNullOrEmpty(GCS.internalLevelName));
                else if (sceneName == HubScene)
                    playingOnlineLevel = false;

                // Planet scale/color and other renderer objects are recreated across
                // menu and level boundaries. Clear the old pair so the new scene can
                // supply a fresh transform snapshot before the ghosts are shown again.
                appearanceTimer = 0;
                appearanceHeartbeatTimer = 0;
                appearanceReadyAt = Time.unscaledTime + 0.35f;
                hasRemoteAppearance = false;
                remoteRedAppearance = new PlanetAppearance();
                remoteBlueAppearance = new PlanetAppearance();
                // With both snapshots emptied, the next State is handled as a first snapshot,
                // which also resets remoteSnapshotInterval to one send interval.
                remoteSnapshot = new RemoteSnapshot();
                previousRemoteSnapshot = new RemoteSnapshot();
                hasPreviousRemoteSnapshot = false;
                if (ghosts != null)
                    ghosts.Destroy();
            }

            // Example description: "scnGame|True|120". floorCount is zero when no level manager or
            // floor list exists.
            bool synchronized = IsSynchronizedWorld();
            int floorCount = ADOBase.lm != null && ADOBase.lm.listFloors != null ? ADOBase.lm.listFloors.Count : 0;
            string description = sceneName + "|" + synchronized + "|" + floorCount;
            if (description == lastWorldDescription)
                return;

            lastWorldDescription = description;
            logger.Log("World state changed: scene=" + sceneName + ", synchronized=" + synchronized + ", floors=" + floorCount + ".");
        }

        /// <summary>
        /// Local mode only, with the remote in a world and at least 6 s after the link started. The
        /// first qualifying State records the remote red planet's position; once a later one places
        /// it 0.25 units or more away, one screenshot goes to the temp folder, and the flag blocks
        /// further captures until the link is restarted.
        /// </summary>
        private void CaptureRemoteMovementEvidence()
        {
            if (!LocalLinkMode || !remoteSnapshot.InWorld || Time.unscaledTime < localMovementBaselineAt)
                return;
            if (!hasRemoteMovementBaseline)
            {
                remoteMovementBaseline = remoteSnapshot.Red.Position;
                hasRemoteMovementBaseline = true;
                logger.Log("Local remote movement baseline recorded.");
                return;
            }
            if (remoteMovementScreenshotSaved || Vector3.Distance(remoteMovementBaseline, remoteSnapshot.Red.Position) < 0.25f)
                return;

            string role = localRole == LocalLinkRole.Player1 ? "player1" : "player2";
            string path = Path.Combine(Path.GetTempPath(), "adofai-see-together-" + role + "-remote-moved.png");
            ScreenCapture.CaptureScreenshot(path);
            remoteMovementScreenshotSaved = true;
            logger.Log("Remote player movement detected; screenshot: " + path);
        }

        /// <summary>
        /// Counts States in windows of at least 5 s and logs once per link when a window averages
        /// 55–65 per second. Example: 300 States over 5.0 s give 60.0 and are logged; 200 over 5.0
        /// s give 40.0 and only start a new window.
        /// </summary>
        private void TrackRemoteReceiveRate(float receivedAt)
        {
            if (remoteRateWindowStartedAt <= 0)
            {
                remoteRateWindowStartedAt = receivedAt;
                remoteStateSamples = 0;
            }

            remoteStateSamples++;
            float elapsed = receivedAt - remoteRateWindowStartedAt;
            if (elapsed < 5f)
                return;

            float packetsPerSecond = remoteStateSamples / Mathf.Max(0.01f, elapsed);
            if (!stableRemoteRateReported && packetsPerSecond >= 55f && packetsPerSecond <= 65f)
            {
                stableRemoteRateReported = true;
                logger.Log("Measured stable remote state receive rate: " + packetsPerSecond.ToString("0.0") + " packets/s.");
            }
            remoteStateSamples = 0;
            remoteRateWindowStartedAt = receivedAt;
        }

        /// <summary>
        /// Returns without arming the retry timer when there is no socket or no Steam peer;
        /// otherwise arms the 0.15 s retry and sends reliably.
        /// </summary>
        private void SendHello()
        {
            if (LocalLinkMode)
            {
                if (localSocket == null || localPeerEndpoint == null)
                    return;
            }
            else if (peerSteamId == 0 || !IsSteamReady())
            {
                return;
            }
            helloTimer = HelloInterval;
            SendPacket(BuildSimplePacket(PacketType.Hello), P2PSend.Reliable);
        }

        /// <summary>
        /// Requires the same target as SendHello but leaves timers untouched.
        /// </summary>
        private void SendDisconnect()
        {
            if ((LocalLinkMode && localSocket != null && localPeerEndpoint != null)
                || (!LocalLinkMode && peerSteamId != 0 && IsSteamReady()))
            {
                SendPacket(BuildSimplePacket(PacketType.Disconnect), P2PSend.Reliable);
            }
        }

        /// <summary>
        /// Header-only packet of 10 bytes. BinaryWriter writes little-endian, which BinaryReader
        /// reads back on the other side.
        /// </summary>
        private byte[] BuildSimplePacket(PacketType type)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(PacketMagic);
                writer.Write(ProtocolVersion);
                writer.Write((byte)type);
                writer.Write(++sequence);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Outside a synchronized world, or when capture fails, it sends inWorld false with empty
        /// planet states; the peer keeps receiving packets and stays connected while its ghosts are
        /// hidden.
        /// </summary>
        private void SendState()
        {
            scrController controller = scrController.instance;
            PlanetState red = default(PlanetState);
            PlanetState blue = default(PlanetState);
            bool inWorld = IsSynchronizedWorld() && TryCapturePlanetTransforms(controller, out red, out blue);
            if (!inWorld)
            {
                red = new PlanetState();
                blue = new PlanetState();
            }
            // Sent unreliably without delay; a lost State is superseded by the next one about 17
            // ms later.
            SendPacket(BuildStatePacket(inWorld, red, blue), P2PSend.UnreliableNoDelay);
        }

        /// <summary>
        /// Field order must match the State branch of ParsePacket and ReadPlanetTransform.
        /// </summary>
        private byte[] BuildStatePacket(bool inWorld, PlanetState red, PlanetState blue)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(PacketMagic);
                writer.Write(ProtocolVersion);
                writer.Write((byte)PacketType.State);
                writer.Write(++sequence);
                writer.Write(inWorld);
                WritePlanetTransform(writer, red);
                WritePlanetTransform(writer, blue);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Layout: header, location, hasAppearance flag, then red and blue appearances only when
        /// the flag is set; ParsePacket reads the same order.
        /// </summary>
        private byte[] BuildAppearancePacket(LocationState location, bool hasAppearance, PlanetAppearance red,
            PlanetAppearance blue)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(PacketMagic);
                writer.Write(ProtocolVersion);
                writer.Write((byte)PacketType.Appearance);
                writer.Write(++sequence);
                WriteLocation(writer, location);
                writer.Write(hasAppearance);
                if (hasAppearance)
                {
                    WriteAppearance(writer, red);
                    WriteAppearance(writer, blue);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The loopback path sends to the fixed peer port, the Steam path to peerSteamId on
        /// Channel. Any exception marks the link unconnected and shows the message, which restarts
        /// the Hello loop on the next Tick.
        /// </summary>
        private void SendPacket(byte[] payload, P2PSend sendType)
        {
            try
            {
                if (LocalLinkMode)
                    localSocket.Send(payload, payload.Length, localPeerEndpoint);
                else
                    SteamNetworking.SendP2PPacket(new SteamId { Value = peerSteamId }, payload, payload.Length, Channel, sendType);
            }
            catch (Exception exception)
            {
                connected = false;
                status = "Send failed: " + exception.Message;
            }
        }

        /// <summary>
        /// Runs every Tick as a chain of gates, each of which hides ghosts, names and the portal
        /// list: RoomSystemController reporting an active visual session, no local planets, an
        /// unconnected peer or one silent for over 5 s or with no location yet, a different
        /// location, or absent world, snapshot or appearance data. Past all gates it interpolates
        /// and draws.
        /// </summary>
        private void UpdateGhosts()
        {
            if (RoomSystemController.Active != null && RoomSystemController.Active.VisualSessionActive)
            {
                ghosts.Hide();
                showPlayerNames = false;
                ClearPortalPresence();
                return;
            }

            scrController controller = scrController.instance;
            if (controller == null || controller.planetRed == null || controller.planetBlue == null)
            {
                ghosts.Hide();
                showPlayerNames = false;
                ClearPortalPresence();
                return;
            }

            bool peerFresh = connected && hasRemoteLocation
                && Time.unscaledTime - lastReceiveTime <= PeerTimeout;
            if (!peerFresh)
            {
                ghosts.Hide();
                showPlayerNames = false;
                ClearPortalPresence();
                return;
            }

            LocationState local = CaptureLocation();
            // Both sides must allow shared play and report the same non-empty Id. Example: both in
            // the hub share "hub", both on one store level share "level:<name>"; online levels,
            // calibration, the browser and other scenes report SupportsTogether false.
            bool sameTogetherLocation = local.SupportsTogether && remoteLocation.SupportsTogether
                && !string.IsNullOrEmpty(local.Id) && local.Id == remoteLocation.Id;

            if (!sameTogetherLocation)
            {
                ghosts.Hide();
                showPlayerNames = false;
                // Only the hub shows where the other player went; any other mismatch draws
                // nothing.
                if (IsHub() && remoteLocation.Kind != PlayerLocationKind.Hub)
                {
                    // The remote is somewhere else; mark it at the hub portal position
                    // it last reported.
                    SetPortalPresence(remoteLocation.HubPortalPosition, GetRemotePlayerName());
                }
                else
                {
                    ClearPortalPresence();
                }
                return;
            }

            if (!IsSynchronizedWorld() || !remoteSnapshot.Valid || !remoteSnapshot.InWorld || !hasRemoteAppearance)
            {
                ghosts.Hide();
                showPlayerNames = false;
                ClearPortalPresence();
                return;
            }

            // Example: with a 20 ms estimate and the newest State 5 ms old, amount is 0.25, so the
            // ghost sits a quarter of the way from previous to newest; after 20 ms it holds at the
            // newest pose until the next State.
            RemoteSnapshot displayed = remoteSnapshot;
            if (hasPreviousRemoteSnapshot && previousRemoteSnapshot.Valid && previousRemoteSnapshot.InWorld)
            {
                float age = Time.unscaledTime - remoteSnapshotReceivedAt;
                float amount = Mathf.Clamp01(age / Mathf.Max(0.01f, remoteSnapshotInterval));
                displayed = InterpolateSnapshot(previousRemoteSnapshot, remoteSnapshot, amount);
            }

            ghosts.Apply(
                controller.planetRed,
                controller.planetBlue,
                displayed.Red,
                displayed.Blue);
            SetLocalNamePosition(controller.planetRed, controller.planetBlue);
            // Names float 0.7 units above each pair's midpoint. If the two labels come within 0.9
            // units, they are pushed 0.8 units apart sideways and 0.22 up; two pairs at the same
            // spot end up 1.6 units apart.
            remoteNamePosition = (displayed.Red.Position + displayed.Blue.Position) * 0.5f + Vector3.up * 0.7f;
            if (Vector3.Distance(localNamePosition, remoteNamePosition) < 0.9f)
            {
                localNamePosition += Vector3.left * 0.8f + Vector3.up * 0.22f;
                remoteNamePosition += Vector3.right * 0.8f + Vector3.up * 0.22f;
            }
            showPlayerNames = true;
            ClearPortalPresence();
        }

        /// <summary>
        /// Replaces the list with at most one name; an empty name leaves the marker hidden.
        /// </summary>
        private void SetPortalPresence(Vector3 portalPosition, string playerName)
        {
            portalPresencePosition = portalPosition;
            portalPresenceNames.Clear();
            if (!string.IsNullOrEmpty(playerName))
                portalPresenceNames.Add(playerName);
            showPortalPresence = portalPresenceNames.Count > 0;
        }

        private void ClearPortalPresence()
        {
            showPortalPresence = false;
            portalPresenceNames.Clear();
        }

        private void SetLocalNamePosition(scrPlanet red, scrPlanet blue)
        {
            // Uses the planets' own transforms, the same anchor whose position is sent in State,
            // so local and remote labels are placed alike.
            Transform redAnchor = GetPlanetVisualAnchor(red);
            Transform blueAnchor = GetPlanetVisualAnchor(blue);
            localNamePosition = (redAnchor.position + blueAnchor.position) * 0.5f + Vector3.up * 0.7f;
        }

        private string GetLocalPlayerName()
        {
            // Player 1 is the host or local Player1. The remote name is always the opposite of the
            // local one, so both windows agree on who is who.
            if (LocalLinkMode)
                return localRole == LocalLinkRole.Player1 ? "Player 1" : "Player 2";
            return hosting ? "Player 1" : "Player 2";
        }

        private string GetRemotePlayerName()
        {
            return GetLocalPlayerName() == "Player 1" ? "Player 2" : "Player 1";
        }

        /// <summary>
        /// Shared reset: closes the Steam session or the loopback socket, clears all remote state,
        /// timers and log dedup flags, and returns to Steam mode with no peer and hosting false.
        /// The outgoing sequence, status text, Steam event binding, lastReceiveTime and
        /// appearanceReadyAt are left alone; callers set status and hosting themselves.
        /// </summary>
        private void ClosePeer()
        {
            // Skipped in local mode, where peerSteamId holds 1 or 2 rather than a Steam account.
            if (!LocalLinkMode && peerSteamId != 0)
            {
                try
                {
                    if (SteamClient.IsValid)
                        SteamNetworking.CloseP2PSessionWithUser(new SteamId { Value = peerSteamId });
                }
                catch {}
            }
            if (localSocket != null)
            {
                // Close errors are ignored, and the fields below are cleared either way.
                try { localSocket.Close(); } catch {}
            }
            localSocket = null;
            localPeerEndpoint = null;
            localRole = LocalLinkRole.None;
            peerSteamId = 0;
            connected = false;
            hosting = false;
            receivedFirstRemoteState = false;
            hasRemoteMovementBaseline = false;
            remoteMovementScreenshotSaved = false;
            previousRemoteSnapshot = new RemoteSnapshot();
            remoteSnapshot = new RemoteSnapshot();
            hasPreviousRemoteSnapshot = false;
            remoteSnapshotReceivedAt = 0;
            remoteSnapshotInterval = SendInterval;
            lastRemoteSequence = 0;
            lastRemoteAppearanceSequence = 0;
            lastLoggedRemoteAppearanceSignature = 0;
            lastLoggedRemoteLocationKey = "";
            hasRemoteLocation = false;
            remoteLocation = new LocationState();
            hasRemoteAppearance = false;
            remoteRedAppearance = new PlanetAppearance();
            remoteBlueAppearance = new PlanetAppearance();
            appearanceTimer = 0;
            appearanceHeartbeatTimer = 0;
            lastAppearanceSignature = 0;
            remoteStateSamples = 0;
            remoteRateWindowStartedAt = 0;
            stableRemoteRateReported = false;
            hasRemoteDirection = false;
            lastRemoteDirectionClockwise = false;
            ghosts.Hide();
            showPlayerNames = false;
            ClearPortalPresence();
        }

        // ------------------------ where each player is ------------------------

        internal LocationState CaptureLocation()
        {
            // Classifies the current scene into the LocationState sent in every Appearance packet
            // and compared in UpdateGhosts. Checks run in order: hub, then the game scene or any
            // scene whose level manager is a game world with over one floor, then calibration, the
            // online browser, and a generic scene entry.
            string sceneName = SceneManager.GetActiveScene().name;
            scrController controller = scrController.instance;
            if (sceneName == HubScene)
            {
                // The hub position is refreshed only while both planets exist; otherwise the last
                // one is reported.
                if (controller != null && controller.planetRed != null && controller.planetBlue != null)
                {
                    Transform redTransform = controller.planetRed.planetRenderer != null
                        ? controller.planetRed.planetRenderer.transform : controller.planetRed.transform;
                    Transform blueTransform = controller.planetBlue.planetRenderer != null
                        ? controller.planetBlue.planetRenderer.transform : controller.planetBlue.transform;
                    lastHubPortalPosition = (redTransform.position + blueTransform.position) * 0.5f;
                }
                return new LocationState
                {
                    Kind = PlayerLocationKind.Hub,
                    Id = "hub",
                    DisplayName = "Main Hub",
                    HubPortalPosition = lastHubPortalPosition,
                    SupportsTogether = true,
                };
            }

            bool gameSceneReady = ADOBase.lm != null && ADOBase.lm.isgameworld
                && ADOBase.lm.listFloors != null && ADOBase.lm.listFloors.Count > 1;
            // Example: with no custom level id and an internal name of "World1/Stage_3", the Id
            // becomes "level:stage_3". A level with a custom id uses it under "online:" and is
            // never shared, since SupportsTogether is false for it.
            if (sceneName == GameScene || gameSceneReady)
            {
                // Use the same launch-selection state the hub passes to the game to
                // distinguish store levels from online/registered levels.
                bool onlineLevel = sceneName == GameScene && (playingOnlineLevel
                    || !string.IsNullOrEmpty(GCS.customLevelId));
                string rawId = onlineLevel ? GCS.customLevelId : "";
                // The first non-empty candidate wins, in this order; if all are empty the result
                // is "unknown".
                rawId = FirstNonEmpty(
                    rawId,
                    GCS.internalLevelName,
                    (controller != null ? controller.levelName : ""),
                    ADOBase.currentLevel,
                    scnGame.instance != null ? scnGame.instance.levelPath : "",
                    sceneName);
                string normalized = NormalizeLocationId(rawId);
                return new LocationState
                {
                    Kind = onlineLevel ? PlayerLocationKind.OnlineLevel : PlayerLocationKind.Level,
                    Id = (onlineLevel ? "online:" : "level:") + normalized,
                    DisplayName = string.IsNullOrEmpty(normalized) ? "a level" : normalized,
                    HubPortalPosition = lastHubPortalPosition,
                    SupportsTogether = !onlineLevel && !string.IsNullOrEmpty(normalized) && normalized != "unknown",
                };
            }

            if (sceneName == CalibrationScene)
                return new LocationState { Kind = PlayerLocationKind.Calibration, Id = "calibration",
                    DisplayName = "Calibration", HubPortalPosition = lastHubPortalPosition, SupportsTogether = false };

            if (sceneName == OnlineLevelsScene)
                return new LocationState { Kind = PlayerLocationKind.OnlineBrowser, Id = "online-browser",
                    DisplayName = "Online Levels", HubPortalPosition = lastHubPortalPosition, SupportsTogether = false };

            return new LocationState { Kind = PlayerLocationKind.Other, Id = "scene:" + sceneName,
                DisplayName = sceneName, HubPortalPosition = lastHubPortalPosition, SupportsTogether = false };
        }

        /// <summary>
        /// Falls back to "unknown", which NormalizeLocationId keeps as "unknown" and
        /// CaptureLocation then treats as not shareable.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrEmpty(values[i]))
                    return values[i];
            }
            return "unknown";
        }

        /// <summary>
        /// Reduces a path or name to a lower-case file stem. Example: "C:\Levels\Song\Main.Level"
        /// becomes "main". A trailing slash keeps the whole text, as in "abc/", and a leading dot
        /// is not treated as an extension, so ".cfg" stays ".cfg".
        /// </summary>
        private static string NormalizeLocationId(string value)
        {
            string normalized = (value ?? "").Trim();
            if (normalized.Length == 0)
                return "unknown";

            normalized = normalized.Replace('\\', '/');
            int slash = normalized.LastIndexOf('/');
            if (slash >= 0 && slash + 1 < normalized.Length)
                normalized = normalized.Substring(slash + 1);

            int extension = normalized.LastIndexOf('.');
            if (extension > 0)
                normalized = normalized.Substring(0, extension);

            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Field order must match ReadLocation. Strings carry BinaryWriter's length prefix, Kind
        /// goes as one byte and SupportsTogether as one bool.
        /// </summary>
        private static void WriteLocation(BinaryWriter writer, LocationState location)
        {
            writer.Write((byte)location.Kind);
            writer.Write(location.Id ?? "");
            writer.Write(location.DisplayName ?? "");
            writer.Write(location.HubPortalPosition.x);
            writer.Write(location.HubPortalPosition.y);
            writer.Write(location.HubPortalPosition.z);
            writer.Write(location.SupportsTogether);
        }

        /// <summary>
        /// Mirror of WriteLocation; the result drives both the shared-location test and the hub
        /// portal marker in UpdateGhosts.
        /// </summary>
        private static LocationState ReadLocation(BinaryReader reader)
        {
            return new LocationState
            {
                Kind = (PlayerLocationKind)reader.ReadByte(),
                Id = reader.ReadString(),
                DisplayName = reader.ReadString(),
                HubPortalPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                SupportsTogether = reader.ReadBoolean(),
            };
        }

        /// <summary>
        /// Multiply-by-31 hashing inside unchecked, so overflow wraps. Location Id, Kind and the
        /// hasAppearance flag are mixed in first, so a scene change alone changes the signature;
        /// poses are left out, as they travel in every State packet.
        /// </summary>
        private static int ComputeAppearanceSignature(
            LocationState location,
            bool hasAppearance,
            PlanetAppearance red,
            PlanetAppearance blue)
        {
            int hash = 17;
            hash = unchecked(hash * 31 + (location.Id ?? "").GetHashCode());
            hash = unchecked(hash * 31 + (byte)location.Kind);
            hash = unchecked(hash * 31 + (hasAppearance ? 1 : 0));
            if (!hasAppearance)
                return hash;
            hash = HashAppearance(hash, red);
            return HashAppearance(hash, blue);
        }

        // Hashes only the structural parts (paths, sprites, materials) of both
        // appearances, ignoring colors and poses.
        private static int ComputeAppearanceStructureSignature(PlanetAppearance red, PlanetAppearance blue)
        {
            int hash = 17;
            hash = HashAppearanceStructure(hash, red);
            return HashAppearanceStructure(hash, blue);
        }

        /// <summary>
        /// Null layer arrays hash the same as empty ones.
        /// </summary>
        private static int HashAppearanceStructure(int hash, PlanetAppearance appearance)
        {
            hash = unchecked(hash * 31 + (appearance.BodyPath ?? "").GetHashCode());
            var layers = appearance.Layers ?? new VisualLayerState[0];
            for (int i = 0; i < layers.Length; i++)
            {
                hash = unchecked(hash * 31 + (layers[i].Path ?? "").GetHashCode());
                hash = unchecked(hash * 31 + (layers[i].SpriteName ?? "").GetHashCode());
                hash = unchecked(hash * 31 + (layers[i].MaterialName ?? "").GetHashCode());
            }
            var particles = appearance.ParticleLayers ?? new ParticleLayerState[0];
            for (int i = 0; i < particles.Length; i++)
            {
                hash = unchecked(hash * 31 + (particles[i].Path ?? "").GetHashCode());
                hash = unchecked(hash * 31 + (particles[i].MaterialName ?? "").GetHashCode());
            }
            return hash;
        }

        /// <summary>
        /// Only the fields below feed the hash. A change limited to others, such as layer offsets,
        /// flips or sorting, line colors or widths, or particle lifetimes and sizes, leaves the
        /// signature unchanged and reaches the peer with the next 2 s heartbeat.
        /// </summary>
        private static int HashAppearance(int hash, PlanetAppearance appearance)
        {
            hash = unchecked(hash * 31 + appearance.PlanetColor.GetHashCode());
            hash = unchecked(hash * 31 + appearance.TrailColor.GetHashCode());
            hash = unchecked(hash * 31 + (appearance.BodyPath ?? "").GetHashCode());
            hash = unchecked(hash * 31 + appearance.GlitterColor.GetHashCode());
            hash = unchecked(hash * 31 + (appearance.GlitterEnabled ? 1 : 0));
            hash = unchecked(hash * 31 + (appearance.GalaxyRingEnabled ? 1 : 0));
            hash = unchecked(hash * 31 + appearance.SkinMode);
            hash = unchecked(hash * 31 + appearance.YinYangVariant);
            VisualLayerState[] layers = appearance.Layers ?? new VisualLayerState[0];
            for (int i = 0; i < layers.Length; i++)
            {
                hash = unchecked(hash * 31 + (layers[i].Path ?? "").GetHashCode());
                hash = unchecked(hash * 31 + (layers[i].SpriteName ?? "").GetHashCode());
                hash = unchecked(hash * 31 + (layers[i].TextureName ?? "").GetHashCode());
                hash = unchecked(hash * 31 + (layers[i].MaterialName ?? "").GetHashCode());
                hash = unchecked(hash * 31 + layers[i].MaterialColor.GetHashCode());
            }
            LineLayerState[] lines = appearance.LineLayers ?? new LineLayerState[0];
            for (int i = 0; i < lines.Length; i++)
                hash = unchecked(hash * 31 + (lines[i].Path ?? "").GetHashCode());
            ParticleLayerState[] particles = appearance.ParticleLayers ?? new ParticleLayerState[0];
            for (int i = 0; i < particles.Length; i++)
            {
                hash = unchecked(hash * 31 + (particles[i].Path ?? "").GetHashCode());
                hash = unchecked(hash * 31 + (particles[i].MaterialName ?? "").GetHashCode());
                hash = unchecked(hash * 31 + particles[i].ColorMin.GetHashCode());
                hash = unchecked(hash * 31 + particles[i].ColorMax.GetHashCode());
                hash = unchecked(hash * 31 + particles[i].RateOverTimeMin.GetHashCode());
                hash = unchecked(hash * 31 + particles[i].RateOverTimeMax.GetHashCode());
            }
            return hash;
        }

        /// <summary>
        /// The scene name alone is not enough: the level-select instance and both planets must
        /// exist, so it is false in the hub scene until those objects exist.
        /// </summary>
        internal static bool IsHub()
        {
            return SceneManager.GetActiveScene().name == HubScene
                && LevelSelectBase.instance != null
                && scrController.instance != null
                && scrController.instance.planetRed != null
                && scrController.instance.planetBlue != null;
        }

        /// <summary>
        /// Requires both planets. Then true in the hub, in the game scene once scnGame has an
        /// instance, or in any other scene whose level manager is a game world with more than one
        /// floor.
        /// </summary>
        internal static bool IsSynchronizedWorld()
        {
            scrController controller = scrController.instance;
            if (controller == null || controller.planetRed == null || controller.planetBlue == null)
                return false;

            if (IsHub())
                return true;

            string sceneName = SceneManager.GetActiveScene().name;
            if (sceneName == GameScene)
                return scnGame.instance != null;

            return ADOBase.lm != null && ADOBase.lm.isgameworld
                && ADOBase.lm.listFloors != null && ADOBase.lm.listFloors.Count > 1;
        }

        internal static bool TryCapturePlanetTransforms(scrController controller, out PlanetState red, out PlanetState blue)
        {
            red = new PlanetState();
            blue = new PlanetState();
            if (controller == null || controller.planetRed == null || controller.planetBlue == null)
                return false;

            // Direction defaults to clockwise when the controller has no planetary system.
            bool orbitIsClockwise = controller.planetarySystem == null || controller.planetarySystem.isCW;
            red = CapturePlanetTransform(controller.planetRed, orbitIsClockwise, true);
            blue = CapturePlanetTransform(controller.planetBlue, orbitIsClockwise, false);
            return true;
        }

        /// <summary>
        /// Layer paths are taken under the planet renderer's transform, the same root
        /// CaptureAppearance walks, while positions, rotations and scales are measured against the
        /// planet's own transform.
        /// </summary>
        private static PlanetState CapturePlanetTransform(scrPlanet planet, bool orbitIsClockwise, bool isRed)
        {
            Transform pathRoot = planet.planetRenderer != null ? planet.planetRenderer.transform : planet.transform;
            Transform poseRoot = GetPlanetVisualAnchor(planet);
            return new PlanetState
            {
                Position = poseRoot.position,
                RotationZ = poseRoot.eulerAngles.z,
                Scale = poseRoot.lossyScale,
                OrbitIsClockwise = orbitIsClockwise,
                SpritePoses = CaptureSpritePoses(pathRoot, poseRoot),
                ParticlePoses = CaptureParticlePoses(pathRoot, poseRoot, isRed),
            };
        }

        internal static Transform GetPlanetVisualAnchor(scrPlanet planet)
        {
            // Null planets give a null anchor; callers check the planets first.
            return planet != null ? planet.transform : null;
        }

        /// <summary>
        /// Keeps only enabled sprite renderers with a sprite on active objects, at most 48, so the
        /// list never exceeds what WritePoses sends. Each pose records the offset from the pose
        /// root, the renderer tint and the material's _Color, or white when the material has none.
        /// </summary>
        private static LayerPose[] CaptureSpritePoses(Transform pathRoot, Transform poseRoot)
        {
            SpriteRenderer[] renderers = pathRoot.GetComponentsInChildren<SpriteRenderer>(true);
            List<LayerPose> poses = new List<LayerPose>(Mathf.Min(renderers.Length, MaxVisualLayers));
            Vector3 rootScale = poseRoot.lossyScale;
            for (int i = 0; i < renderers.Length && poses.Count < MaxVisualLayers; i++)
            {
                SpriteRenderer renderer = renderers[i];
                if (renderer == null || renderer.sprite == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                LayerPose pose = CapturePose(poseRoot, rootScale, renderer.transform);
                pose.PathId = VisualPath.Id(VisualPath.ForComponent(pathRoot, renderer));
                pose.Color = renderer.color;
                Material material = renderer.sharedMaterial;
                pose.MaterialColor = material != null && material.HasProperty("_Color")
                    ? material.color : Color.white;
                poses.Add(pose);
            }
            return poses.ToArray();
        }

        /// <summary>
        /// Same keep rules as CaptureParticleLayers: a system needs an enabled renderer and an
        /// active object of its own; one whose path matches an enabled palette attachment is kept
        /// even when a parent is inactive or it is neither playing nor emitting. Particle tint is
        /// recorded as white; only the material color varies.
        /// </summary>
        private static LayerPose[] CaptureParticlePoses(Transform pathRoot, Transform poseRoot, bool isRed)
        {
            ParticleSystem[] systems = pathRoot.GetComponentsInChildren<ParticleSystem>(true);
            List<LayerPose> poses = new List<LayerPose>(Mathf.Min(systems.Length, MaxParticleLayers));
            Vector3 rootScale = poseRoot.lossyScale;
            for (int i = 0; i < systems.Length && poses.Count < MaxParticleLayers; i++)
            {
                ParticleSystem system = systems[i];
                ParticleSystemRenderer renderer = system != null ? system.GetComponent<ParticleSystemRenderer>() : null;
                string path = system != null ? VisualPath.ForComponent(pathRoot, system) : "";
                bool expectedMod = IsExpectedModParticle(path, isRed);
                if (system == null || renderer == null || !renderer.enabled || !system.gameObject.activeSelf || (!system.gameObject.activeInHierarchy && !expectedMod)
                    || (!system.isPlaying && !system.isEmitting && !expectedMod))
                    continue;
                LayerPose pose = CapturePose(poseRoot, rootScale, system.transform);
                pose.PathId = VisualPath.Id(path);
                pose.Color = Color.white;
                pose.MaterialColor = renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_Color")
                    ? renderer.sharedMaterial.color : Color.white;
                poses.Add(pose);
            }
            return poses.ToArray();
        }

        /// <summary>
        /// Example: a root rotated 350° and a child at 10° give a relative rotation of 20°; a root
        /// lossy scale of 2 and child scale of 1 give 0.5 per axis.
        /// </summary>
        private static LayerPose CapturePose(Transform root, Vector3 rootScale, Transform target)
        {
            Vector3 scale = target.lossyScale;
            return new LayerPose
            {
                RelativePosition = root.InverseTransformPoint(target.position),
                RelativeRotationZ = Mathf.DeltaAngle(root.eulerAngles.z, target.eulerAngles.z),
                RelativeScale = new Vector3(SafeDivide(scale.x, rootScale.x), SafeDivide(scale.y, rootScale.y), SafeDivide(scale.z, rootScale.z)),
            };
        }

        // ------------------------ appearance synchronization ------------------------

        internal static bool TryCaptureAppearances(scrController controller, out PlanetAppearance red, out PlanetAppearance blue)
        {
            // Both planet renderers are required; otherwise it returns false with default
            // appearances, and the packet then carries hasAppearance false.
            red = new PlanetAppearance();
            blue = new PlanetAppearance();
            if (controller == null || controller.planetRed == null || controller.planetBlue == null
                || controller.planetRed.planetRenderer == null || controller.planetBlue.planetRenderer == null)
                return false;

            red = CaptureAppearance(controller.planetRed.planetRenderer, true);
            blue = CaptureAppearance(controller.planetBlue.planetRenderer, false);
            return true;
        }

        private static PlanetAppearance CaptureAppearance(PlanetRenderer renderer, bool isRed)
        {
            // Defaults to white colors, empty layer arrays and the palette flags from PlayerPrefs,
            // with skin mode clamped to 0–3 and variant to 0–2, so a null renderer still yields a
            // complete appearance.
            PlanetAppearance appearance = new PlanetAppearance
            {
                PlanetColor = Color.white,
                TrailColor = Color.white,
                GlitterColor = Color.white,
                // Read the palette mod's persisted preferences directly.
                GlitterEnabled = PlayerPrefs.GetInt("LightVoidPalette.GlitterMode." + (isRed ? "Red" : "Blue"), 0) == 1,
                GalaxyRingEnabled = PlayerPrefs.GetInt("LightVoidPalette.GalaxyRingMode." + (isRed ? "Red" : "Blue"), 0) == 1,
                SkinMode = Mathf.Clamp(PlayerPrefs.GetInt("LightVoidPalette.SkinMode." + (isRed ? "Red" : "Blue"), 0), 0, 3),
                YinYangVariant = Mathf.Clamp(PlayerPrefs.GetInt("LightVoidPalette.YinYangVariant." + (isRed ? "Red" : "Blue"), 0), 0, 2),
                Layers = new VisualLayerState[0],
                LineLayers = new LineLayerState[0],
                ParticleLayers = new ParticleLayerState[0],
                BodyPath = "",
            };
            if (renderer == null)
                return appearance;
            SpriteRenderer body = renderer.sprite != null ? renderer.sprite.meshRenderer : null;

            try
            {
                // If GetPlanetColor throws, the body sprite's color is used, or white without a
                // body; planet, trail and glitter colors are all forced fully opaque.
                appearance.PlanetColor = Opaque(renderer.GetPlanetColor());
            }
            catch
            {
                appearance.PlanetColor = body != null ? Opaque(body.color) : Color.white;
            }
            appearance.BodyPath = body != null ? VisualPath.ForComponent(renderer.transform, body) : "";

            try
            {
                // Trail color falls back first to the planet color, then to the body sprite color,
                // and otherwise keeps the white default.
                appearance.TrailColor = Opaque(renderer.GetTailColor());
            }
            catch
            {
                try { appearance.TrailColor = Opaque(renderer.GetPlanetColor()); }
                catch { if (body != null) appearance.TrailColor = Opaque(body.color); }
            }

            // A stored glitter color wins; otherwise glitter follows the trail color.
            // With glitter enabled the trail takes the glitter color.
            string storedGlitterColor = PlayerPrefs.GetString("LightVoidPalette.GlitterColor." + (isRed ? "Red" : "Blue"), "");
            Color parsedGlitterColor;
            // TryParseHtmlString accepts values such as "#FF0000", giving opaque red here; an
            // empty or unparsable value falls to the trail color.
            if (!string.IsNullOrEmpty(storedGlitterColor)
                && ColorUtility.TryParseHtmlString(storedGlitterColor, out parsedGlitterColor))
                appearance.GlitterColor = Opaque(parsedGlitterColor);
            else
                appearance.GlitterColor = appearance.TrailColor;
            if (appearance.GlitterEnabled) appearance.TrailColor = appearance.GlitterColor;

            appearance.Layers = CaptureVisualLayers(renderer.transform);
            appearance.LineLayers = CaptureLineLayers(renderer.transform);
            appearance.ParticleLayers = CaptureParticleLayers(renderer.transform, isRed);
            return appearance;
        }

        /// <summary>
        /// Walks every sprite renderer under the root, inactive ones included, keeps enabled ones
        /// with a sprite on active objects, skips orbit guides and stops at 48 kept layers. Each
        /// entry records sprite identity, material, pose relative to the root, tint, flips and
        /// sorting.
        /// </summary>
        private static VisualLayerState[] CaptureVisualLayers(Transform root)
        {
            if (root == null)
                return new VisualLayerState[0];
            SpriteRenderer[] renderers = root.GetComponentsInChildren<SpriteRenderer>(true);
            List<VisualLayerState> layers = new List<VisualLayerState>(Mathf.Min(renderers.Length, MaxVisualLayers));
            Vector3 rootScale = root.lossyScale;
            for (int i = 0; i < renderers.Length && layers.Count < MaxVisualLayers; i++)
            {
                SpriteRenderer renderer = renderers[i];
                if (renderer == null || renderer.sprite == null || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy)
                    continue;
                string path = VisualPath.ForComponent(root, renderer);
                // Orbit guide rings are not mirrored.
                if (IsOrbitGuide(path, renderer.gameObject.name)) continue;
                Vector3 scale = renderer.transform.lossyScale;
                Material material = renderer.sharedMaterial;
                layers.Add(new VisualLayerState
                {
                    Path = path,
                    SpriteName = renderer.sprite.name ?? "",
                    TextureName = renderer.sprite.texture != null ? renderer.sprite.texture.name ?? "" : "",
                    SpriteRect = renderer.sprite.rect,
                    SpritePivot = renderer.sprite.pivot,
                    MaterialName = material != null ? material.name ?? "" : "",
                    MaterialColor = material != null && material.HasProperty("_Color") ? material.color : Color.white,
                    RelativePosition = root.InverseTransformPoint(renderer.transform.position),
                    RelativeRotationZ = Mathf.DeltaAngle(root.eulerAngles.z, renderer.transform.eulerAngles.z),
                    RelativeScale = new Vector3(SafeDivide(scale.x, rootScale.x),
                        SafeDivide(scale.y, rootScale.y), SafeDivide(scale.z, rootScale.z)),
                    Color = renderer.color,
                    FlipX = renderer.flipX,
                    FlipY = renderer.flipY,
                    SortingLayerId = renderer.sortingLayerID,
                    SortingOrder = renderer.sortingOrder,
                });
            }
            return layers.ToArray();
        }

        /// <summary>
        /// Same walk for line renderers, capped at 16, recording pose, colors, widths and sorting.
        /// </summary>
        private static LineLayerState[] CaptureLineLayers(Transform root)
        {
            if (root == null)
                return new LineLayerState[0];
            LineRenderer[] renderers = root.GetComponentsInChildren<LineRenderer>(true);
            List<LineLayerState> layers = new List<LineLayerState>(Mathf.Min(renderers.Length, MaxLineLayers));
            Vector3 rootScale = root.lossyScale;
            for (int i = 0; i < renderers.Length && layers.Count < MaxLineLayers; i++)
            {
                LineRenderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                string path = VisualPath.ForComponent(root, renderer);
                if (IsOrbitGuide(path, renderer.gameObject.name)) continue;
                Vector3 scale = renderer.transform.lossyScale;
                layers.Add(new LineLayerState
                {
                    Path = path,
                    RelativePosition = root.InverseTransformPoint(renderer.transform.position),
                    RelativeRotationZ = Mathf.DeltaAngle(root.eulerAngles.z, renderer.transform.eulerAngles.z),
                    RelativeScale = new Vector3(SafeDivide(scale.x, rootScale.x),
                        SafeDivide(scale.y, rootScale.y), SafeDivide(scale.z, rootScale.z)),
                    StartColor = renderer.startColor,
                    EndColor = renderer.endColor,
                    StartWidth = renderer.startWidth,
                    EndWidth = renderer.endWidth,
                    SortingLayerId = renderer.sortingLayerID,
                    SortingOrder = renderer.sortingOrder,
                });
            }
            return layers.ToArray();
        }

        /// <summary>
        /// Case-insensitive: an object named "RING" is a guide by name, while "OrbitRing" counts
        /// only if its path contains "/Ring[".
        /// </summary>
        private static bool IsOrbitGuide(string path, string objectName)
        {
            string name = objectName ?? "";
            if (string.Equals(name, "Ring", StringComparison.OrdinalIgnoreCase))
                return true;
            string pathText = path ?? "";
            return pathText.IndexOf("/Ring[", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses the same keep rules as CaptureParticlePoses and stops at 48. Only constantMin and
        /// constantMax of each curve and gradient are captured, so curve shapes are not sent, and
        /// the shape radius is recorded as zero when the shape module is off.
        /// </summary>
        private static ParticleLayerState[] CaptureParticleLayers(Transform root, bool isRed)
        {
            if (root == null)
                return new ParticleLayerState[0];
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            List<ParticleLayerState> layers = new List<ParticleLayerState>(Mathf.Min(systems.Length, MaxParticleLayers));
            Vector3 rootScale = root.lossyScale;
            for (int i = 0; i < systems.Length && layers.Count < MaxParticleLayers; i++)
            {
                ParticleSystem system = systems[i];
                ParticleSystemRenderer renderer = system != null ? system.GetComponent<ParticleSystemRenderer>() : null;
                string path = system != null ? VisualPath.ForComponent(root, system) : "";
                bool expectedMod = IsExpectedModParticle(path, isRed);
                if (system == null || renderer == null || !renderer.enabled || !system.gameObject.activeSelf || (!system.gameObject.activeInHierarchy && !expectedMod)
                    || (!system.isPlaying && !system.isEmitting && !expectedMod))
                    continue;
                ParticleSystem.MainModule main = system.main;
                ParticleSystem.MinMaxGradient color = main.startColor;
                ParticleSystem.EmissionModule emission = system.emission;
                ParticleSystem.ShapeModule shape = system.shape;
                ParticleSystem.MinMaxCurve lifetime = main.startLifetime;
                ParticleSystem.MinMaxCurve speed = main.startSpeed;
                ParticleSystem.MinMaxCurve size = main.startSize;
                ParticleSystem.MinMaxCurve overTime = emission.rateOverTime;
                ParticleSystem.MinMaxCurve overDistance = emission.rateOverDistance;
                Vector3 scale = system.transform.lossyScale;
                layers.Add(new ParticleLayerState
                {
                    Path = path,
                    ObjectName = system.gameObject.name ?? "",
                    MaterialName = renderer.sharedMaterial != null ? renderer.sharedMaterial.name ?? "" : "",
                    RelativePosition = root.InverseTransformPoint(system.transform.position),
                    RelativeRotationZ = Mathf.DeltaAngle(root.eulerAngles.z, system.transform.eulerAngles.z),
                    RelativeScale = new Vector3(SafeDivide(scale.x, rootScale.x), SafeDivide(scale.y, rootScale.y), SafeDivide(scale.z, rootScale.z)),
                    ColorMin = color.colorMin,
                    ColorMax = color.colorMax,
                    Loop = main.loop,
                    MaxParticles = main.maxParticles,
                    SimulationSpace = (int)main.simulationSpace,
                    StartLifetimeMin = lifetime.constantMin,
                    StartLifetimeMax = lifetime.constantMax,
                    StartSpeedMin = speed.constantMin,
                    StartSpeedMax = speed.constantMax,
                    StartSizeMin = size.constantMin,
                    StartSizeMax = size.constantMax,
                    EmissionEnabled = emission.enabled,
                    RateOverTimeMin = overTime.constantMin,
                    RateOverTimeMax = overTime.constantMax,
                    RateOverDistanceMin = overDistance.constantMin,
                    RateOverDistanceMax = overDistance.constantMax,
                    ShapeEnabled = shape.enabled,
                    ShapeRadius = shape.enabled ? shape.radius : 0f,
                    SortingLayerId = renderer.sortingLayerID,
                    SortingOrder = renderer.sortingOrder,
                });
            }
            return layers.ToArray();
        }

        private static bool IsExpectedModParticle(string path, bool isRed)
        {
            // Reads the glitter and galaxy-ring preferences on every call, once per particle
            // system, and reports true when the matching one is on and the path contains its
            // attachment name.
            string planet = isRed ? "Red" : "Blue";
            bool glitter = PlayerPrefs.GetInt(
                "LightVoidPalette.GlitterMode." + planet, 0) == 1;
            bool ring = PlayerPrefs.GetInt(
                "LightVoidPalette.GalaxyRingMode." + planet, 0) == 1;
            string value = path ?? "";
            return (glitter && value.IndexOf(
                "LightVoidPalette_PlanetGlitter", StringComparison.Ordinal) >= 0)
                || (ring && value.IndexOf(
                "LightVoidPalette_GalaxyRingAttachment", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Guards against zero scales: with a divisor under 0.0001 in magnitude the value is
        /// returned undivided. Example: 3 / 2 gives 1.5, 3 / 0 gives 3.
        /// </summary>
        private static float SafeDivide(float value, float divisor)
        {
            return Mathf.Abs(divisor) < 0.0001f ? value : value / divisor;
        }

        /// <summary>
        /// Color is a struct, so only the returned copy is changed.
        /// </summary>
        private static Color Opaque(Color color)
        {
            color.a = 1f;
            return color;
        }

        internal static RemoteSnapshot InterpolateSnapshot(RemoteSnapshot previous, RemoteSnapshot current, float amount)
        {
            // Valid and InWorld come from current; only the planet states are blended.
            return new RemoteSnapshot
            {
                Valid = current.Valid,
                InWorld = current.InWorld,
                Red = InterpolatePlanetState(previous.Red, current.Red, amount),
                Blue = InterpolatePlanetState(previous.Blue, current.Blue, amount),
            };
        }

        // Renders the ghosts slightly behind the newest packet to hide arrival jitter.
        private static PlanetState InterpolatePlanetState(PlanetState previous, PlanetState current, float amount)
        {
            // LerpAngle takes the short way round: from 350° to 10° at 0.5 gives 360°, the same
            // heading as 0°, not 180°. Direction comes from current.
            return new PlanetState
            {
                Position = Vector3.Lerp(previous.Position, current.Position, amount),
                RotationZ = Mathf.LerpAngle(previous.RotationZ, current.RotationZ, amount),
                Scale = Vector3.Lerp(previous.Scale, current.Scale, amount),
                OrbitIsClockwise = current.OrbitIsClockwise,
                Appearance = InterpolateAppearance(previous.Appearance, current.Appearance, amount),
                SpritePoses = InterpolatePoses(previous.SpritePoses, current.SpritePoses, amount),
                ParticlePoses = InterpolatePoses(previous.ParticlePoses, current.ParticlePoses, amount),
            };
        }

        /// <summary>
        /// Poses are matched by PathId, not index, and output order follows current. A pose with no
        /// match starts at its current values, so it appears without motion; poses absent from
        /// current are dropped.
        /// </summary>
        private static LayerPose[] InterpolatePoses(LayerPose[] previous, LayerPose[] current, float amount)
        {
            LayerPose[] nextPoses = current ?? new LayerPose[0];
            LayerPose[] oldPoses = previous ?? new LayerPose[0];
            LayerPose[] poses = new LayerPose[nextPoses.Length];
            for (int i = 0; i < nextPoses.Length; i++)
            {
                LayerPose next = nextPoses[i];
                LayerPose oldPose;
                if (!TryFindPose(oldPoses, next.PathId, out oldPose)) oldPose = next;
                poses[i] = new LayerPose
                {
                    PathId = next.PathId,
                    RelativePosition = Vector3.Lerp(oldPose.RelativePosition, next.RelativePosition, amount),
                    RelativeRotationZ = Mathf.LerpAngle(oldPose.RelativeRotationZ, next.RelativeRotationZ, amount),
                    RelativeScale = Vector3.Lerp(oldPose.RelativeScale, next.RelativeScale, amount),
                    Color = Color.Lerp(oldPose.Color, next.Color, amount),
                    MaterialColor = Color.Lerp(oldPose.MaterialColor, next.MaterialColor, amount),
                };
            }
            return poses;
        }

        /// <summary>
        /// Linear search returning the first match; duplicate ids always resolve to the earliest
        /// pose.
        /// </summary>
        private static bool TryFindPose(LayerPose[] poses, uint pathId, out LayerPose pose)
        {
            if (poses != null)
            {
                for (int i = 0; i < poses.Length; i++)
                {
                    if (poses[i].PathId == pathId) { pose = poses[i]; return true; }
                }
            }
            pose = new LayerPose();
            return false;
        }

        /// <summary>
        /// Each appearance packet is copied into both stored snapshots, so the two appearances
        /// reaching here are normally equal and these blends mostly return current values. Sprite
        /// layers are matched by index only when HasSameSprite reports the same sprite.
        /// </summary>
        private static PlanetAppearance InterpolateAppearance(PlanetAppearance previous, PlanetAppearance current, float amount)
        {
            PlanetAppearance result = current;
            result.PlanetColor = Color.Lerp(previous.PlanetColor, current.PlanetColor, amount);
            result.TrailColor = Color.Lerp(previous.TrailColor, current.TrailColor, amount);
            result.GlitterColor = Color.Lerp(previous.GlitterColor, current.GlitterColor, amount);
            VisualLayerState[] nextLayers = current.Layers ?? new VisualLayerState[0];
            VisualLayerState[] oldLayers = previous.Layers ?? new VisualLayerState[0];
            VisualLayerState[] layers = new VisualLayerState[nextLayers.Length];
            for (int i = 0; i < nextLayers.Length; i++)
            {
                VisualLayerState next = nextLayers[i];
                VisualLayerState old = next;
                // Only interpolate identical identity. A reordered transient layer is
                // displayed at the newest pose rather than corresponding to an old index.
                if (i < oldLayers.Length && oldLayers[i].HasSameSprite(next)) old = oldLayers[i];
                next.RelativePosition = Vector3.Lerp(old.RelativePosition, next.RelativePosition, amount);
                next.RelativeRotationZ = Mathf.LerpAngle(old.RelativeRotationZ, next.RelativeRotationZ, amount);
                next.RelativeScale = Vector3.Lerp(old.RelativeScale, next.RelativeScale, amount);
                next.Color = Color.Lerp(old.Color, next.Color, amount);
                layers[i] = next;
            }
            result.Layers = layers;
            // Lines and particles are taken from current unchanged.
            result.LineLayers = current.LineLayers;
            result.ParticleLayers = current.ParticleLayers;
            return result;
        }

        /// <summary>
        /// Fixed part is 29 bytes: position, rotation, scale and the direction flag, followed by
        /// sprite and particle pose lists. Order must match ReadPlanetTransform.
        /// </summary>
        internal static void WritePlanetTransform(BinaryWriter writer, PlanetState state)
        {
            writer.Write(state.Position.x);
            writer.Write(state.Position.y);
            writer.Write(state.Position.z);
            writer.Write(state.RotationZ);
            writer.Write(state.Scale.x);
            writer.Write(state.Scale.y);
            writer.Write(state.Scale.z);
            writer.Write(state.OrbitIsClockwise);
            WritePoses(writer, state.SpritePoses, MaxVisualLayers);
            WritePoses(writer, state.ParticlePoses, MaxParticleLayers);
        }

        internal static PlanetState ReadPlanetTransform(BinaryReader reader)
        {
            PlanetState state = new PlanetState
            {
                Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                RotationZ = reader.ReadSingle(),
                Scale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                OrbitIsClockwise = reader.ReadBoolean(),
            };
            // Pose counts above their caps throw, and ParsePacket then drops the State as
            // malformed.
            state.SpritePoses = ReadPoses(reader, MaxVisualLayers);
            state.ParticlePoses = ReadPoses(reader, MaxParticleLayers);
            return state;
        }

        /// <summary>
        /// Each pose takes 64 bytes: 4 for PathId, 12 position, 4 rotation, 12 scale and 16 for
        /// each of two colors. Poses beyond the cap are not sent, and the count fits in one byte
        /// because every cap is below 256.
        /// </summary>
        private static void WritePoses(BinaryWriter writer, LayerPose[] poses, int maximum)
        {
            int count = Mathf.Min(poses == null ? 0 : poses.Length, maximum);
            writer.Write((byte)count);
            for (int i = 0; i < count; i++)
            {
                LayerPose pose = poses[i];
                writer.Write(pose.PathId);
                writer.Write(pose.RelativePosition.x);
                writer.Write(pose.RelativePosition.y);
                writer.Write(pose.RelativePosition.z);
                writer.Write(pose.RelativeRotationZ);
                writer.Write(pose.RelativeScale.x);
                writer.Write(pose.RelativeScale.y);
                writer.Write(pose.RelativeScale.z);
                WriteColor(writer, pose.Color);
                WriteColor(writer, pose.MaterialColor);
            }
        }

        private static LayerPose[] ReadPoses(BinaryReader reader, int maximum)
        {
            int count = reader.ReadByte();
            if (count > maximum) throw new InvalidDataException("Too many remote layer poses.");
            LayerPose[] poses = new LayerPose[count];
            for (int i = 0; i < count; i++)
            {
                poses[i] = new LayerPose
                {
                    PathId = reader.ReadUInt32(),
                    RelativePosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    RelativeRotationZ = reader.ReadSingle(),
                    RelativeScale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Color = ReadColor(reader),
                    MaterialColor = ReadColor(reader),
                };
            }
            return poses;
        }

        /// <summary>
        /// Order must match ReadAppearance. Skin mode and variant are clamped before the byte cast,
        /// so out-of-range values are sent as the nearest bound; each layer list is capped and
        /// prefixed with a one-byte count.
        /// </summary>
        internal static void WriteAppearance(BinaryWriter writer, PlanetAppearance appearance)
        {
            WriteColor(writer, appearance.PlanetColor);
            WriteColor(writer, appearance.TrailColor);
            writer.Write(appearance.BodyPath ?? "");
            writer.Write(appearance.GlitterEnabled);
            WriteColor(writer, appearance.GlitterColor);
            writer.Write(appearance.GalaxyRingEnabled);
            writer.Write((byte)Mathf.Clamp(appearance.SkinMode, 0, 3));
            writer.Write((byte)Mathf.Clamp(appearance.YinYangVariant, 0, 2));
            VisualLayerState[] layers = appearance.Layers ?? new VisualLayerState[0];
            int count = Mathf.Min(layers.Length, MaxVisualLayers);
            writer.Write((byte)count);
            for (int index = 0; index < count; index++)
            {
                VisualLayerState layer = layers[index];
                writer.Write(layer.Path ?? "");
                writer.Write(layer.SpriteName ?? "");
                writer.Write(layer.TextureName ?? "");
                writer.Write(layer.SpriteRect.x);
                writer.Write(layer.SpriteRect.y);
                writer.Write(layer.SpriteRect.width);
                writer.Write(layer.SpriteRect.height);
                writer.Write(layer.SpritePivot.x);
                writer.Write(layer.SpritePivot.y);
                writer.Write(layer.MaterialName ?? "");
                WriteColor(writer, layer.MaterialColor);
                writer.Write(layer.RelativePosition.x);
                writer.Write(layer.RelativePosition.y);
                writer.Write(layer.RelativePosition.z);
                writer.Write(layer.RelativeRotationZ);
                writer.Write(layer.RelativeScale.x);
                writer.Write(layer.RelativeScale.y);
                writer.Write(layer.RelativeScale.z);
                WriteColor(writer, layer.Color);
                writer.Write(layer.FlipX);
                writer.Write(layer.FlipY);
                writer.Write(layer.SortingLayerId);
                writer.Write(layer.SortingOrder);
            }
            LineLayerState[] lines = appearance.LineLayers ?? new LineLayerState[0];
            int lineCount = Mathf.Min(lines.Length, MaxLineLayers);
            writer.Write((byte)lineCount);
            for (int index = 0; index < lineCount; index++)
            {
                LineLayerState layer = lines[index];
                writer.Write(layer.Path ?? "");
                writer.Write(layer.RelativePosition.x);
                writer.Write(layer.RelativePosition.y);
                writer.Write(layer.RelativePosition.z);
                writer.Write(layer.RelativeRotationZ);
                writer.Write(layer.RelativeScale.x);
                writer.Write(layer.RelativeScale.y);
                writer.Write(layer.RelativeScale.z);
                WriteColor(writer, layer.StartColor);
                WriteColor(writer, layer.EndColor);
                writer.Write(layer.StartWidth);
                writer.Write(layer.EndWidth);
                writer.Write(layer.SortingLayerId);
                writer.Write(layer.SortingOrder);
            }
            ParticleLayerState[] particles = appearance.ParticleLayers ?? new ParticleLayerState[0];
            int particleCount = Mathf.Min(particles.Length, MaxParticleLayers);
            writer.Write((byte)particleCount);
            for (int index = 0; index < particleCount; index++)
            {
                ParticleLayerState layer = particles[index];
                writer.Write(layer.Path ?? "");
                writer.Write(layer.ObjectName ?? "");
                writer.Write(layer.MaterialName ?? "");
                writer.Write(layer.RelativePosition.x);
                writer.Write(layer.RelativePosition.y);
                writer.Write(layer.RelativePosition.z);
                writer.Write(layer.RelativeRotationZ);
                writer.Write(layer.RelativeScale.x);
                writer.Write(layer.RelativeScale.y);
                writer.Write(layer.RelativeScale.z);
                WriteColor(writer, layer.ColorMin);
                WriteColor(writer, layer.ColorMax);
                writer.Write(layer.Loop);
                writer.Write(layer.MaxParticles);
                writer.Write(layer.SimulationSpace);
                writer.Write(layer.StartLifetimeMin);
                writer.Write(layer.StartLifetimeMax);
                writer.Write(layer.StartSpeedMin);
                writer.Write(layer.StartSpeedMax);
                writer.Write(layer.StartSizeMin);
                writer.Write(layer.StartSizeMax);
                writer.Write(layer.EmissionEnabled);
                writer.Write(layer.RateOverTimeMin);
                writer.Write(layer.RateOverTimeMax);
                writer.Write(layer.RateOverDistanceMin);
                writer.Write(layer.RateOverDistanceMax);
                writer.Write(layer.ShapeEnabled);
                writer.Write(layer.ShapeRadius);
                writer.Write(layer.SortingLayerId);
                writer.Write(layer.SortingOrder);
            }
        }

        /// <summary>
        /// Mirror of WriteAppearance. Each of the three layer counts is checked against its cap
        /// before allocation; a larger one throws and ParsePacket logs the packet as malformed.
        /// </summary>
        internal static PlanetAppearance ReadAppearance(BinaryReader reader)
        {
            PlanetAppearance appearance = new PlanetAppearance
            {
                PlanetColor = ReadColor(reader),
                TrailColor = ReadColor(reader),
                BodyPath = reader.ReadString(),
                GlitterEnabled = reader.ReadBoolean(),
                GlitterColor = ReadColor(reader),
                GalaxyRingEnabled = reader.ReadBoolean(),
                SkinMode = reader.ReadByte(),
                YinYangVariant = reader.ReadByte(),
            };
            int count = reader.ReadByte();
            if (count > MaxVisualLayers)
                throw new InvalidDataException("Too many remote sprite layers.");
            appearance.Layers = new VisualLayerState[count];
            for (int index = 0; index < count; index++)
            {
                appearance.Layers[index] = new VisualLayerState
                {
                    Path = reader.ReadString(),
                    SpriteName = reader.ReadString(),
                    TextureName = reader.ReadString(),
                    SpriteRect = new Rect(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    SpritePivot = new Vector2(reader.ReadSingle(), reader.ReadSingle()),
                    MaterialName = reader.ReadString(),
                    MaterialColor = ReadColor(reader),
                    RelativePosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    RelativeRotationZ = reader.ReadSingle(),
                    RelativeScale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Color = ReadColor(reader),
                    FlipX = reader.ReadBoolean(),
                    FlipY = reader.ReadBoolean(),
                    SortingLayerId = reader.ReadInt32(),
                    SortingOrder = reader.ReadInt32(),
                };
            }
            int lineCount = reader.ReadByte();
            if (lineCount > MaxLineLayers) throw new InvalidDataException("Too many remote line layers.");
            appearance.LineLayers = new LineLayerState[lineCount];
            for (int index = 0; index < lineCount; index++)
            {
                appearance.LineLayers[index] = new LineLayerState
                {
                    Path = reader.ReadString(),
                    RelativePosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    RelativeRotationZ = reader.ReadSingle(),
                    RelativeScale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    StartColor = ReadColor(reader),
                    EndColor = ReadColor(reader),
                    StartWidth = reader.ReadSingle(),
                    EndWidth = reader.ReadSingle(),
                    SortingLayerId = reader.ReadInt32(),
                    SortingOrder = reader.ReadInt32(),
                };
            }
            int particleCount = reader.ReadByte();
            if (particleCount > MaxParticleLayers)
                throw new InvalidDataException("Too many remote particle layers.");
            appearance.ParticleLayers = new ParticleLayerState[particleCount];
            for (int index = 0; index < particleCount; index++)
            {
                appearance.ParticleLayers[index] = new ParticleLayerState
                {
                    Path = reader.ReadString(),
                    ObjectName = reader.ReadString(),
                    MaterialName = reader.ReadString(),
                    RelativePosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    RelativeRotationZ = reader.ReadSingle(),
                    RelativeScale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    ColorMin = ReadColor(reader),
                    ColorMax = ReadColor(reader),
                    Loop = reader.ReadBoolean(),
                    MaxParticles = reader.ReadInt32(),
                    SimulationSpace = reader.ReadInt32(),
                    StartLifetimeMin = reader.ReadSingle(),
                    StartLifetimeMax = reader.ReadSingle(),
                    StartSpeedMin = reader.ReadSingle(),
                    StartSpeedMax = reader.ReadSingle(),
                    StartSizeMin = reader.ReadSingle(),
                    StartSizeMax = reader.ReadSingle(),
                    EmissionEnabled = reader.ReadBoolean(),
                    RateOverTimeMin = reader.ReadSingle(),
                    RateOverTimeMax = reader.ReadSingle(),
                    RateOverDistanceMin = reader.ReadSingle(),
                    RateOverDistanceMax = reader.ReadSingle(),
                    ShapeEnabled = reader.ReadBoolean(),
                    ShapeRadius = reader.ReadSingle(),
                    SortingLayerId = reader.ReadInt32(),
                    SortingOrder = reader.ReadInt32(),
                };
            }
            return appearance;
        }

        private static void WriteColor(BinaryWriter writer, Color color)
        {
            // Each color is four floats in r, g, b, a order, 16 bytes; ReadColor reads them back
            // in the same order.
            writer.Write(color.r);
            writer.Write(color.g);
            writer.Write(color.b);
            writer.Write(color.a);
        }

        private static Color ReadColor(BinaryReader reader)
        {
            return new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }
}
