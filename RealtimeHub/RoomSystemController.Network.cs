/*
 * Runs the network side of a room: entering, starting, ending and leaving sessions, keeping a peer
 * list in step with the lobby, and moving binary packets over Steam P2P or over a loopback UDP
 * socket for a three-player local test. Each outgoing packet starts with the header from
 * BeginPacket and goes out through SendPacket. A host sends to every peer; a member sends only to
 * the host. Incoming packets are filtered by sender in ReceiveSteamPackets or ReceiveLocalPackets
 * and decoded in ProcessPacket. As host, ProcessPacket also relays most packet types, so members
 * see each other only through the host. Flags such as roomActive, isHost, sessionStarted and the
 * round flags are shared, and each lifecycle method resets them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace RealtimeHub
{
    public sealed partial class RoomSystemController : MonoBehaviour
    {
        /// <summary>
        /// Follows the InnerException chain to the innermost exception and returns its message. For
        /// a wrapper around a wrapper around an I/O error, the I/O error's message is returned.
        /// </summary>
        private static string RootMessage(Exception ex)
        {
            Exception root = ex;
            while (root.InnerException != null) root = root.InnerException;
            return root.Message;
        }
        private void EnterRoom()
        {
            // roomActive must be set before SendHello below, because SendPacket drops everything
            // while it is false.
            roomActive = true;
            sessionStarted = false;
            EnableHighRefresh();
            screen = RoomScreen.Ready;
            // The setup screen edits a copy of the settings, and the text fields start from the
            // current numbers.
            draftSettings = settings.Clone();
            maxPlayersText = settings.MaxPlayers.ToString();
            roundMinutesText = settings.RoundMinutes.ToString();
            randomTaggersText = settings.RandomTaggers.ToString();
            scores.Clear();
            tagAssignments.Clear();
            tagSpawnIndexes.Clear();
            localScoreClaims.Clear();
            tagRoundRunning = false;
            tagRoundPreparing = false;
            roundReturnScheduled = false;
            localEliminated = false;
            SetLocalMemberName();
            // Peers are filled in before SendHello because a host's SendPacket only reaches ids
            // already in peers.
            RefreshLobbyMembers();
            SendHello();
            // With both timers at zero, the next UpdateAppearanceSending sends at once, even if
            // nothing has changed.
            appearanceTimer = 0;
            appearanceHeartbeatTimer = 0;
            sendTimer = 0;
            status = "In room: " + settings.Name;
            SetPlayerResponsive(false);
            pendingStationTeleport = false;
            logger.Log("Entered " + settings.Name + " as " + (isHost ? "host" : "member") + ".");
        }
        private void StartRoomSession() { StartRoomSession(true); }
        private void StartRoomSession(bool broadcast)
        {
            // While the station is not built yet, pendingStationTeleport is set and the session
            // stays unstarted.
            if (!roomActive) return;
            if (hub == null || !hub.EnsureBuilt() || hub.StationSpawnFloor == null)
            {
                roomError = "The room station is still loading. Try again in a moment.";
                pendingStationTeleport = true;
                return;
            }

            sessionStarted = true;
            roundReturnScheduled = false;
            pendingStationTeleport = false;
            // Only the host broadcasts SessionStart. Members reach this method with broadcast
            // false from ProcessPacket, so the start is not sent on again.
            if (broadcast && isHost)
                SendPacket(BuildSimplePacket(RoomPacketType.SessionStart), P2PSend.Reliable);
            // Public lobbies send players to the station spawn; other rooms use the island spawn.
            scrFloor destination = settings.IsPublicLobby
                ? hub.StationSpawnFloor : hub.IslandSpawnFloor;
            Vector3 destinationPosition = settings.IsPublicLobby
                ? hub.StationSpawn : hub.IslandSpawn;
            TeleportLocal(destination, destinationPosition);
            // In Tag mode the host first gets the TagSetup screen. Everyone else goes straight to
            // Closed, and only then does the player respond to input.
            screen = settings.Mode == RoomMode.Tag && isHost
                ? RoomScreen.TagSetup : RoomScreen.Closed;
            SetPlayerResponsive(screen == RoomScreen.Closed);
            UpdateStationBoard();
        }
        private void ReturnRoomAfterMatch(bool broadcast)
        {
            if (!roomActive) return;
            // This mirrors StartRoomSession: the host broadcasts SessionEnd, and members apply it
            // with broadcast false. The room stays active and goes back to the Ready screen.
            if (broadcast && isHost) SendPacket(BuildSimplePacket(RoomPacketType.SessionEnd), P2PSend.Reliable);
            sessionStarted = false;
            tagRoundRunning = false;
            tagRoundPreparing = false;
            roundReturnScheduled = false;
            localEliminated = false;
            localFrozenUntil = 0;
            localGraceUntil = 0;
            screen = RoomScreen.Ready;
            SetPlayerResponsive(false);
            status = "Match ended. The room is ready for another round.";
            UpdateStationBoard();
        }
        private void LeaveRoom(string nextStatus)
        {
            // The Leave packet is sent only while the room is active. With no room active, this
            // method only resets state, which is why StartLocalRoom calls it first.
            if (roomActive) {
                logger.Log("Leaving room: " + nextStatus);
                SendPacket(BuildSimplePacket(RoomPacketType.Leave), P2PSend.Reliable);
            }
            if (currentLobby.HasValue) {
                // Any exception from leaving the Steam lobby is swallowed so that the local
                // teardown below always runs.
                try { currentLobby.Value.Leave(); } catch {}
            }
            CloseAllPeerSessions();
            CloseLocalSocket();
            currentLobby = null;
            roomActive = false;
            sessionStarted = false;
            pendingStationTeleport = false;
            isHost = false;
            isLocalRoom = false;
            localRole = LocalLinkRole.None;
            tagRoundRunning = false;
            tagRoundPreparing = false;
            roundReturnScheduled = false;
            localEliminated = false;
            // The password and its reveal flag are cleared so they do not carry over to the next
            // room.
            currentRoomPassword = "";
            revealRoomPassword = false;
            screen = RoomScreen.Closed;
            status = nextStatus;
            SetPlayerResponsive(true);
            RestoreRefreshRate();
            UpdateStationBoard();
        }

        public void StartLocalRoom(LocalLinkRole role)
        {
            // None is ignored; any other role first tears down the current room.
            if (role == LocalLinkRole.None) return;

            LeaveRoom("Starting local room test...");
            try
            {
                // Player1 binds the host port, Player2 the join port, and any other role the third
                // port. The source port of a packet later identifies its sender through
                // LocalIdForPort.
                int port = role == LocalLinkRole.Player1
                    ? LocalHostPort
                    : (role == LocalLinkRole.Player2 ? LocalJoinPort : LocalJoin3Port);
                localSocket = new UdpClient(AddressFamily.InterNetwork);
                // A non-blocking socket lets ReceiveLocalPackets drain it each frame without
                // stalling; an empty socket raises WouldBlock instead.
                localSocket.Client.Blocking = false;
                localSocket.Client.Bind(new IPEndPoint(IPAddress.Loopback, port));
                localPeerEndpoints.Clear();
                // This gives the same star layout as Steam rooms: the host sends to both joiners,
                // and each joiner sends only to the host.
                if (role == LocalLinkRole.Player1) {
                    localPeerEndpoints.Add(new IPEndPoint(IPAddress.Loopback, LocalJoinPort));
                    localPeerEndpoints.Add(new IPEndPoint(IPAddress.Loopback, LocalJoin3Port));
                } else {
                    localPeerEndpoints.Add(new IPEndPoint(IPAddress.Loopback, LocalHostPort));
                }
                localRole = role;
                isLocalRoom = true;
                isHost = role == LocalLinkRole.Player1;
                roomActive = true;
                // Local rooms start the session at once and skip the Ready screen.
                sessionStarted = true;
                EnableHighRefresh();
                settings = new RoomSettings { Name = "Local Test Room", MaxPlayers = 3 };
                displayName = LocalRoleName(role);
                screen = RoomScreen.Closed;
                status = isHost ? "Local room host waiting for Players 2 and 3."
                    : displayName + " connecting.";
                // While any automatic evidence run is active, the player stays unresponsive.
                SetPlayerResponsive(!automaticMotionEvidence && !automaticTagEvidence &&
                                    !automaticAllModesEvidence);
                logger.Log("Local room " + displayName + " listening on 127.0.0.1:" +
                           port + " at 120 Hz.");
                SendHello();
                if (hub != null && hub.EnsureBuilt()) {
                    TeleportLocal(hub.StationSpawnFloor, hub.StationSpawn);
                    pendingStationTeleport = false;
                } else {
                    pendingStationTeleport = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure during setup, such as a port already bound, closes the partial room
                // through LeaveRoom.
                logger.Error("Local room startup failed: " + ex);
                LeaveRoom("Local room failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns "Player" for None or any value outside the three roles.
        /// </summary>
        private static string LocalRoleName(LocalLinkRole role)
        {
            if (role == LocalLinkRole.Player1) return "Player 1";
            if (role == LocalLinkRole.Player2) return "Player 2";
            if (role == LocalLinkRole.Player3) return "Player 3";
            return "Player";
        }

        /// <summary>
        /// Turns a loopback source port into the role value that local rooms use as a peer id. An
        /// unknown port gives 0, which ReceiveLocalPackets never accepts.
        /// </summary>
        private static ulong LocalIdForPort(int port)
        {
            if (port == LocalHostPort) return (ulong)LocalLinkRole.Player1;
            if (port == LocalJoinPort) return (ulong)LocalLinkRole.Player2;
            if (port == LocalJoin3Port) return (ulong)LocalLinkRole.Player3;
            return 0UL;
        }

        private void ApplyLocalTestColors()
        {
            // This only applies in a local room with a role and a live controller.
            if (!isLocalRoom || localRole == LocalLinkRole.None ||
                scrController.instance == null) return;
            scrPlanet redPlanet = scrController.instance.planetRed;
            scrPlanet bluePlanet = scrController.instance.planetBlue;
            PlanetRenderer red = redPlanet != null ? redPlanet.planetRenderer : null;
            PlanetRenderer blue = bluePlanet != null ? bluePlanet.planetRenderer : null;
            if (red == null || blue == null) return;
            Color redColor;
            Color blueColor;
            // Each role gets its own planet and tail colors, so the three windows can be told
            // apart.
            if (localRole == LocalLinkRole.Player1) {
                redColor = new Color(1f, 0.22f, 0.16f, 1f);
                blueColor = new Color(0.12f, 0.78f, 1f, 1f);
            } else if (localRole == LocalLinkRole.Player2) {
                redColor = new Color(1f, 0.72f, 0.08f, 1f);
                blueColor = new Color(1f, 0.18f, 0.72f, 1f);
            } else {
                redColor = new Color(0.22f, 1f, 0.30f, 1f);
                blueColor = new Color(0.56f, 0.30f, 1f, 1f);
            }
            States state = scrController.instance.currentState;
            // The colors are skipped when the same renderers already got them in the same
            // controller state. New renderers or a state change apply them again.
            if (red == testColoredRed && blue == testColoredBlue &&
                hasTestColoredState && testColoredState == state) return;
            try {
                red.SetPlanetColor(redColor);
                red.SetTailColor(redColor);
                blue.SetPlanetColor(blueColor);
                blue.SetTailColor(blueColor);
                testColoredRed = red;
                testColoredBlue = blue;
                testColoredState = state;
                hasTestColoredState = true;
                // Zeroing the timers and the stored hash makes the next UpdateAppearanceSending
                // send the new colors at once instead of waiting for a heartbeat.
                appearanceTimer = 0; appearanceHeartbeatTimer = 0;
                lastAppearanceHash = 0;
                logger.Log("Applied local evidence colors for " + LocalRoleName(localRole) + ".");
            } catch (Exception ex) {
                logger.Warning("Could not apply local evidence colors: " + ex.Message);
            }
        }

        private void KeepLocalEvidenceUnpaused()
        {
            // This acts for a local room with an automatic evidence flag, or for the automatic UI
            // test in any room.
            bool localEvidenceActive = isLocalRoom && (automaticMotionEvidence ||
                                               automaticTagEvidence ||
                                               automaticAllModesEvidence);
            if (!localEvidenceActive && !automaticUiTest) return;
            if ((!automaticMotionEvidence && !automaticTagEvidence &&
                 !automaticUiTest && !automaticAllModesEvidence) ||
                Time.unscaledTime < nextEvidenceUnpauseAt) return;
            // Checks are throttled to every 0.25 s of unscaled time, so they keep running while
            // the game is paused.
            nextEvidenceUnpauseAt = Time.unscaledTime + 0.25f;
            // FindObjectsOfTypeAll also returns inactive and asset objects, so only menus active
            // in the hierarchy are unpaused.
            foreach (PauseMenu menu in Resources.FindObjectsOfTypeAll<PauseMenu>()) {
                if (menu != null && menu.gameObject.activeInHierarchy &&
                    PauseMenuUnpause != null) PauseMenuUnpause.Invoke(menu, null);
            }
        }

        private void EnableHighRefresh()
        {
            // The previous settings are saved only on the first call. Repeated calls therefore
            // never overwrite the originals with the raised values.
            if (!highRefreshEnabled) {
                previousTargetFrameRate = Application.targetFrameRate;
                previousVSyncCount = QualitySettings.vSyncCount;
                highRefreshEnabled = true;
            }
            // vSync is turned off because Unity ignores targetFrameRate while vSyncCount is
            // non-zero.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 180;
        }

        private void RestoreRefreshRate()
        {
            // This does nothing unless EnableHighRefresh ran, so LeaveRoom can call it every time.
            if (!highRefreshEnabled) return;
            Application.targetFrameRate = previousTargetFrameRate;
            QualitySettings.vSyncCount = previousVSyncCount;
            highRefreshEnabled = false;
        }
        private void SetLocalMemberName()
        {
            // Writes this player's per-member lobby data. The "ast_name" key is read back by
            // RefreshLobbyMembers and OnLobbyMemberDataChanged on other clients.
            if (!currentLobby.HasValue) return;
            currentLobby.Value.SetMemberData("ast_name", displayName);
            currentLobby.Value.SetMemberData("ast_version", "0.13.3");
        }
        private ulong LocalId
        {
            // Local rooms use the role value as the id. Steam rooms use the Steam id, or 0 when
            // Steam is not ready.
            get { return isLocalRoom ? (ulong)localRole : (SteamReady() ? (ulong)SteamClient.SteamId : 0UL); }
        }
        private ulong HostId
        {
            get
            {
                // In a local room the host is always Player1; in a Steam room it is the lobby
                // owner, or 0 with no lobby.
                if (isLocalRoom) return (ulong)LocalLinkRole.Player1;
                return currentLobby.HasValue ? (ulong)currentLobby.Value.Owner.Id : 0UL;
            }
        }
        private void RefreshLobbyMembers()
        {
            // Makes peers match the lobby's member list, skipping the local player. A name a
            // member advertises in lobby data wins over the Steam name.
            if (!roomActive || isLocalRoom || !currentLobby.HasValue) return;
            Lobby lobby = currentLobby.Value;
            HashSet<ulong> present = new HashSet<ulong>();
            foreach (Friend member in lobby.Members) {
                ulong id = (ulong)member.Id;
                present.Add(id);
                if (id == LocalId) continue;
                RoomPeer peer = EnsurePeer(id);
                string advertised = CleanName(lobby.GetMemberData(member, "ast_name"));
                peer.Name = string.IsNullOrEmpty(advertised) ? member.Name : advertised;
            }
            // Ids to remove are collected first because removing from a Dictionary while
            // enumerating it throws.
            List<ulong> removed = new List<ulong>();
            foreach (KeyValuePair<ulong, RoomPeer> item in peers)
                if (!present.Contains(item.Key)) removed.Add(item.Key);
            for (int i = 0; i < removed.Count; i++) RemovePeer(removed[i]);
        }
        /// <summary>
        /// Creates a peer only once per id, starting with a score of 0 and no tagger role. An
        /// existing tag assignment is kept.
        /// </summary>
        private RoomPeer EnsurePeer(ulong id)
        {
            RoomPeer peer;
            if (!peers.TryGetValue(id, out peer)) {
                peer = new RoomPeer { Id = id, Name = isLocalRoom ? LocalRoleName((LocalLinkRole)id) : "Player" };
                peers.Add(id, peer);
                scores[id] = 0;
                if (!tagAssignments.ContainsKey(id)) tagAssignments[id] = false;
                UpdateStationBoard();
            }
            return peer;
        }
        private void RemovePeer(ulong id)
        {
            RoomPeer peer;
            if (peers.TryGetValue(id, out peer)) {
                // Scores and tag entries are removed even when no peer existed, and the Steam P2P
                // session is closed with its errors swallowed.
                peer.Destroy();
                peers.Remove(id);
            }
            scores.Remove(id);
            tagAssignments.Remove(id);
            if (!isLocalRoom && SteamReady()) {
                try { SteamNetworking.CloseP2PSessionWithUser(new SteamId { Value = id }); } catch {}
            }
            UpdateStationBoard();
        }
        private bool IsLobbyMember(ulong id)
        {
            // In a local room, any id between the Player1 and Player3 values counts as a member.
            if (isLocalRoom) return id >= (ulong)LocalLinkRole.Player1 &&
                                  id <= (ulong)LocalLinkRole.Player3;
            if (!currentLobby.HasValue) return false;
            // In a Steam room this is a linear scan of the current lobby's members.
            foreach (Friend member in currentLobby.Value.Members)
                if ((ulong)member.Id == id) return true;
            return false;
        }
        private void OnLobbyMemberJoined(Lobby lobby, Friend member)
        {
            // Events from other lobbies and about the local player are ignored. The host resends
            // the rules so the newcomer gets them.
            if (!CurrentLobbyMatches(lobby) || (ulong)member.Id == (ulong)SteamClient.SteamId) return;
            EnsurePeer((ulong)member.Id).Name = member.Name;
            if (isHost) SendRules();
        }
        private void OnLobbyMemberLeave(Lobby lobby, Friend member)
        {
            if (CurrentLobbyMatches(lobby)) RemovePeer((ulong)member.Id);
        }
        private void OnLobbyMemberDisconnected(Lobby lobby, Friend member)
        {
            // A disconnect is handled like a leave.
            OnLobbyMemberLeave(lobby, member);
        }
        private void OnLobbyDataChanged(Lobby lobby)
        {
            if (!CurrentLobbyMatches(lobby)) return;
            // Host status is worked out again on each change because lobby ownership can move.
            // Non-hosts take their settings from the lobby data.
            isHost = (ulong)lobby.Owner.Id == (ulong)SteamClient.SteamId;
            if (!isHost) settings = RoomSettings.FromLobby(lobby);
            UpdateStationBoard();
        }
        private void OnLobbyMemberDataChanged(Lobby lobby, Friend member)
        {
            if (!CurrentLobbyMatches(lobby) || (ulong)member.Id == (ulong)SteamClient.SteamId) return;
            RoomPeer peer = EnsurePeer((ulong)member.Id);
            string advertised = CleanName(lobby.GetMemberData(member, "ast_name"));
            peer.Name = string.IsNullOrEmpty(advertised) ? member.Name : advertised;
            UpdateStationBoard();
        }
        private bool CurrentLobbyMatches(Lobby lobby)
        {
            // Lobbies are compared by numeric id, not by struct equality.
            return currentLobby.HasValue && currentLobby.Value.Id.Value == lobby.Id.Value;
        }
        private void OnP2PSessionRequest(SteamId remote)
        {
            ulong id = (ulong)remote;
            // Sessions are accepted only from members of the current lobby, and only in an active
            // Steam room. A Hello follows so the requester learns this player's name.
            if (!roomActive || isLocalRoom || !IsLobbyMember(id)) return;
            SteamNetworking.AcceptP2PSessionWithUser(remote);
            EnsurePeer(id);
            SendHello();
        }
        private void OnP2PConnectionFailed(SteamId remote, P2PSessionError error)
        {
            ulong id = (ulong)remote;
            if (roomActive && peers.ContainsKey(id)) status = "Connection to " + peers[id].Name + " failed: " + error;
        }
        private void ReceiveSteamPackets()
        {
            // Drains every queued packet each call, with the buffer sized from the reported packet
            // size. A failed read ends the loop for this frame.
            if (!steamEventsBound) return;
            uint size;
            while (SteamNetworking.IsP2PPacketAvailable(out size, Channel)) {
                byte[] data = new byte[size];
                uint read = 0;
                SteamId remote = default(SteamId);
                if (!SteamNetworking.ReadP2PPacket(data, ref read, ref remote, Channel)) break;
                ulong sender = (ulong)remote;
                // Members accept packets only from the host, since all traffic between members is
                // relayed through it.
                if (!IsLobbyMember(sender) || (!isHost && sender != HostId)) continue;
                ProcessPacket(data, (int)read, sender, isHost);
            }
        }
        private void ReceiveLocalPackets()
        {
            // The sender is identified by source port, not by the packet header; ProcessPacket
            // compares the two when this player is host.
            if (localSocket == null || localPeerEndpoints.Count == 0) return;
            try {
                while (localSocket != null && localSocket.Available > 0) {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Loopback, 0);
                    byte[] data = localSocket.Receive(ref remote);
                    if (!IPAddress.IsLoopback(remote.Address)) continue;
                    ulong sender = LocalIdForPort(remote.Port);
                    bool allowed = isHost ? (sender == (ulong)LocalLinkRole.Player2 || sender == (ulong)LocalLinkRole.Player3) : sender == HostId;
                    if (allowed) ProcessPacket(data, data.Length, sender, isHost);
                }
            } catch (SocketException ex) {
                // WouldBlock just means the non-blocking socket is empty, so it is not reported.
                if (ex.SocketErrorCode != SocketError.WouldBlock)
                    status = "Local room receive failed: " + ex.Message;
            }
        }
        /// <summary>
        /// Parses the header, checks it against the transport-level sender, then dispatches on the
        /// packet type. A packet that is too short throws when read past its end, and the catch at
        /// the bottom logs and drops it.
        /// </summary>
        private void ProcessPacket(byte[] payload, int length, ulong actualSender, bool receivedAsHost)
        {
            try {
                using (MemoryStream stream = new MemoryStream(payload, 0, length, false))
                using (BinaryReader reader = new BinaryReader(stream)) {
                    // The header is uint32 magic, byte version, byte type, uint32 sequence and
                    // uint64 sender id: 4+1+1+4+8 = 18 bytes. Packets with a wrong magic or
                    // version are dropped.
                    if (reader.ReadUInt32() != PacketMagic || reader.ReadByte() != ProtocolVersion) return;
                    RoomPacketType type = (RoomPacketType)reader.ReadByte();
                    uint incomingSequence = reader.ReadUInt32();
                    ulong senderId = reader.ReadUInt64();
                    // A host needs the header id to match the real sender. A member accepts any
                    // header id from the host, because relayed packets keep their original sender
                    // id.
                    if (receivedAsHost && senderId != actualSender) return;
                    if (!receivedAsHost && actualSender != HostId) return;
                    // The local player's own packets are dropped if they come back.
                    if (senderId == LocalId) return;
                    RoomPeer peer = EnsurePeer(senderId);
                    peer.LastReceiveTime = Time.unscaledTime;
                    if (type == RoomPacketType.Hello) {
                        // Names use the same length-prefixed string encoding as SendHello, and an
                        // empty name falls back to "Player".
                        peer.Name = CleanName(reader.ReadString());
                        if (string.IsNullOrEmpty(peer.Name)) peer.Name = "Player";
                        if (isHost) SendRules();
                    } else if (type == RoomPacketType.Leave) {
                        RemovePeer(senderId);
                    } else if (type == RoomPacketType.State) {
                        ReadStatePacket(reader, peer, incomingSequence);
                    } else if (type == RoomPacketType.Appearance) {
                        ReadAppearancePacket(reader, peer, incomingSequence);
                    } else if (type == RoomPacketType.Rules) {
                        if (!isHost && senderId == HostId) ReadRules(reader);
                    } else if (type == RoomPacketType.Death) {
                        if (settings.DeathLink) ApplyRemoteDeath(peer.Name);
                    } else if (type == RoomPacketType.FollowLevel) {
                        string levelId = reader.ReadString();
                        if (!isHost && senderId == HostId && settings.FollowHostLevel)
                            FollowHostIntoLevel(levelId);
                    } else if (type == RoomPacketType.ScoreClaim) {
                        string levelId = reader.ReadString();
                        if (isHost && settings.Mode == RoomMode.Competitive)
                            AwardCompetitiveScore(senderId, levelId);
                    } else if (type == RoomPacketType.TagState) {
                        ReadTagState(reader);
                    } else if (type == RoomPacketType.SessionStart) {
                        if (!isHost && senderId == HostId) StartRoomSession(false);
                    } else if (type == RoomPacketType.SessionEnd) {
                        if (!isHost && senderId == HostId) ReturnRoomAfterMatch(false);
                    } else if (type == RoomPacketType.KickMember) {
                        // Only the host can remove members. When the removed id is the local
                        // player, the method returns early, so there is no relay and no board
                        // update.
                        if (senderId == HostId) {
                            ulong removedId = reader.ReadUInt64();
                            if (removedId == LocalId) {
                                LeaveRoom("The host removed you from the room.");
                                screen = RoomScreen.Browser;
                                SetPlayerResponsive(false);
                                RefreshRooms();
                                return;
                            } else RemovePeer(removedId);
                        }
                    } else if (type == RoomPacketType.TransferHost) {
                        if (senderId == HostId) {
                            ulong nextHost = reader.ReadUInt64();
                            ApplyHostTransfer(nextHost);
                        }
                    }

                    // A Steam host relays every type except the host-only control packets, sending
                    // State unreliable and the rest reliable. A local host relays everything
                    // except Rules and TagState.
                    if (isHost && !isLocalRoom && type != RoomPacketType.Rules &&
                        type != RoomPacketType.TagState && type != RoomPacketType.SessionStart &&
                        type != RoomPacketType.SessionEnd && type != RoomPacketType.KickMember &&
                        type != RoomPacketType.TransferHost) RelayPacket(payload, length, actualSender,
                        type == RoomPacketType.State ? P2PSend.UnreliableNoDelay : P2PSend.Reliable);
                    else if (isHost && isLocalRoom && type != RoomPacketType.Rules &&
                        type != RoomPacketType.TagState) RelayLocalPacket(payload, length, actualSender);
                    UpdateStationBoard();
                }
            } catch (Exception ex) {
                logger.Warning("Ignored malformed room packet: " + ex.Message);
            }
        }
        /// <summary>
        /// State packets come newest first. Stale or duplicate sequences are dropped, and the new
        /// snapshot moves the current one into PreviousSnapshot.
        /// </summary>
        private void ReadStatePacket(BinaryReader reader, RoomPeer peer, uint incomingSequence)
        {
            if (IsOlderSequence(incomingSequence, peer.LastStateSequence)) return;
            RemoteSnapshot next = new RemoteSnapshot {
                Valid = true, InWorld = reader.ReadBoolean(),
                Red = RealtimeHubClient.ReadPlanetTransform(reader),
                Blue = RealtimeHubClient.ReadPlanetTransform(reader)
            };
            // State packets carry no appearance, so the last appearance received is copied onto
            // the transforms.
            if (peer.HasAppearance) {
                next.Red.Appearance = peer.RedAppearance;
                next.Blue.Appearance = peer.BlueAppearance;
            }
            float now = Time.unscaledTime;
            if (peer.Snapshot.Valid) {
                peer.PreviousSnapshot = peer.Snapshot;
                peer.HasPreviousSnapshot = true;
                float observed = now - peer.SnapshotReceivedAt;
                // The snapshot interval is smoothed toward each observed gap between 5 and 500 ms.
                // For example, 0.016 with an observed 0.024 becomes 0.016 + 0.3 × 0.008 = 0.0184.
                if (observed > 0.005f && observed < 0.5f)
                    peer.SnapshotInterval = Mathf.Lerp(peer.SnapshotInterval, observed, 0.3f);
            } else {
                // On the first snapshot, both ends of the pair are the same snapshot.
                peer.PreviousSnapshot = next;
                peer.HasPreviousSnapshot = true;
            }
            peer.LastStateSequence = incomingSequence;
            peer.Snapshot = next;
            peer.SnapshotReceivedAt = now;
            peer.StateSamples++;
            if (peer.StateRateWindowStartedAt <= 0) peer.StateRateWindowStartedAt = now;
            float elapsed = now - peer.StateRateWindowStartedAt;
            // The rate is counted over windows of at least 2 s, so 240 samples in 2.0 s gives 120
            // Hz. It is logged at most three times per peer.
            if (elapsed >= 2f) {
                float rate = peer.StateSamples / elapsed;
                if (peer.StateRateReports < 3) {
                    logger.Log("Measured room transform stream: " + Mathf.RoundToInt(rate) +
                               " Hz from " + peer.Name + ".");
                    peer.StateRateReports++;
                }
                if (!peer.StableRateReported && rate >= 100f) {
                    peer.StableRateReported = true;
                }
                peer.StateSamples = 0;
                peer.StateRateWindowStartedAt = now;
            }
        }
        private void ReadAppearancePacket(BinaryReader reader, RoomPeer peer, uint incomingSequence)
        {
            // Appearance uses its own last-sequence field. A newer State packet therefore does not
            // make an appearance packet look stale.
            if (IsOlderSequence(incomingSequence, peer.LastAppearanceSequence)) return;
            peer.LastAppearanceSequence = incomingSequence;
            peer.Location = ReadLocation(reader);
            peer.HasLocation = true;
            peer.HasAppearance = reader.ReadBoolean();
            if (peer.HasAppearance) {
                peer.RedAppearance = RealtimeHubClient.ReadAppearance(reader);
                peer.BlueAppearance = RealtimeHubClient.ReadAppearance(reader);
                // The new appearance is also written into both stored snapshots, so it shows
                // before the next State packet.
                if (peer.Snapshot.Valid) {
                    peer.Snapshot.Red.Appearance = peer.RedAppearance;
                    peer.Snapshot.Blue.Appearance = peer.BlueAppearance;
                }
                if (peer.PreviousSnapshot.Valid) {
                    peer.PreviousSnapshot.Red.Appearance = peer.RedAppearance;
                    peer.PreviousSnapshot.Blue.Appearance = peer.BlueAppearance;
                }
            }
        }
        /// <summary>
        /// A current value of 0 means nothing has arrived yet; BeginPacket pre-increments, so real
        /// sequences start at 1. The signed difference handles wraparound: current 4294967290 and
        /// incoming 5 give 11, which counts as newer, while an equal value gives 0 and counts as
        /// older.
        /// </summary>
        private static bool IsOlderSequence(uint incoming, uint current)
        {
            return current != 0 && unchecked((int)(incoming - current)) <= 0;
        }
        private void SendHello()
        {
            using (MemoryStream stream = BeginPacket(RoomPacketType.Hello))
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                // A null display name goes out as "Player".
                writer.Write(displayName ?? "Player");
                SendPacket(stream.ToArray(), P2PSend.Reliable);
            }
        }
        private void SendState()
        {
            PlanetState red = default(PlanetState), blue = default(PlanetState);
            bool inWorld = RealtimeHubClient.IsSynchronizedWorld() &&
                           RealtimeHubClient.TryCapturePlanetTransforms(scrController.instance, out red, out blue);
            // Outside the world, default transforms are written with inWorld false. Steam rooms
            // cap each pose array at 8 entries, while local loopback sends all of them.
            if (inWorld && !isLocalRoom) {
                red.SpritePoses = LimitPoses(red.SpritePoses, 8);
                red.ParticlePoses = LimitPoses(red.ParticlePoses, 8);
                blue.SpritePoses = LimitPoses(blue.SpritePoses, 8);
                blue.ParticlePoses = LimitPoses(blue.ParticlePoses, 8);
            }
            using (MemoryStream stream = BeginPacket(RoomPacketType.State))
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                writer.Write(inWorld);
                RealtimeHubClient.WritePlanetTransform(writer, red);
                RealtimeHubClient.WritePlanetTransform(writer, blue);
                SendPacket(stream.ToArray(), P2PSend.UnreliableNoDelay);
            }
        }
        /// <summary>
        /// Returns the same array when it is null or already short enough; otherwise it copies the
        /// first entries. For example, 12 poses become the first 8.
        /// </summary>
        private static LayerPose[] LimitPoses(LayerPose[] source, int maximum)
        {
            if (source == null || source.Length <= maximum) return source;
            LayerPose[] limited = new LayerPose[maximum];
            Array.Copy(source, limited, maximum);
            return limited;
        }
        private void UpdateAppearanceSending(float deltaTime)
        {
            // Nothing is sent before appearanceReadyAt. After that, a packet is built every
            // AppearanceInterval.
            if (Time.unscaledTime < appearanceReadyAt) return;
            appearanceTimer -= deltaTime;
            appearanceHeartbeatTimer -= deltaTime;
            if (appearanceTimer > 0) return;
            appearanceTimer = AppearanceInterval;
            LocationState location = visualSource.CaptureLocation();
            PlanetAppearance red = default(PlanetAppearance), blue = default(PlanetAppearance);
            bool hasAppearance = RealtimeHubClient.TryCaptureAppearances(
                scrController.instance, out red, out blue);
            byte[] packet = BuildAppearancePacket(location, hasAppearance, red, blue);
            // The hash skips the 18-byte header, because its sequence changes on every build even
            // when the content does not.
            int hash = HashBytes(packet, 18);
            string locationKey = location.Kind + "|" + location.Id;
            // A packet is sent only when the appearance or the location changed, or when the
            // heartbeat ran out.
            if (hash == lastAppearanceHash && locationKey == lastLocationKey &&
                appearanceHeartbeatTimer > 0) return;
            lastAppearanceHash = hash;
            lastLocationKey = locationKey;
            appearanceHeartbeatTimer = AppearanceHeartbeat;
            SendPacket(packet, P2PSend.Reliable);
            // A host with FollowHostLevel announces each new level id once, and repeats are
            // suppressed through lastHostLevel.
            if (isHost && settings.FollowHostLevel &&
                location.Kind == PlayerLocationKind.Level &&
                !string.IsNullOrEmpty(location.Id) && location.Id != lastHostLevel) {
                lastHostLevel = location.Id;
                SendFollowLevel(location.Id);
            }
        }

        private byte[] BuildAppearancePacket(LocationState location,
            bool hasAppearance, PlanetAppearance red, PlanetAppearance blue)
        {
            using (MemoryStream stream = BeginPacket(RoomPacketType.Appearance))
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                WriteLocation(writer, location);
                writer.Write(hasAppearance);
                if (hasAppearance) {
                    RealtimeHubClient.WriteAppearance(writer, red);
                    RealtimeHubClient.WriteAppearance(writer, blue);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Computes a 17/31 polynomial hash whose overflow wraps. For example, bytes [1, 2] with
        /// skip 0 give 17×31+1 = 528, then 528×31+2 = 16370.
        /// </summary>
        private static int HashBytes(byte[] bytes, int skip)
        {
            unchecked {
                int hash = 17;
                for (int i = Mathf.Clamp(skip, 0, bytes.Length); i < bytes.Length; i++)
                    hash = hash * 31 + bytes[i];
                return hash;
            }
        }

        /// <summary>
        /// The stream is returned positioned after the header so that callers can append with their
        /// own writer. This writer is only flushed, not disposed, because disposing a BinaryWriter
        /// closes its stream.
        /// </summary>
        private MemoryStream BeginPacket(RoomPacketType type)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(PacketMagic);
            writer.Write(ProtocolVersion);
            writer.Write((byte)type);
            // The sequence is pre-incremented, so the first packet is 1 and never the 0 that
            // IsOlderSequence treats as "nothing received".
            writer.Write(++sequence);
            writer.Write(LocalId);
            writer.Flush();
            return stream;
        }
        private byte[] BuildSimplePacket(RoomPacketType type)
        {
            using (MemoryStream stream = BeginPacket(type)) return stream.ToArray();
        }
        private void SendPacket(byte[] payload, P2PSend sendType)
        {
            // Local rooms send to every loopback endpoint. In Steam rooms the host sends to every
            // peer, while a member sends only to the host, and only when a host id is known.
            if (!roomActive) return;
            try {
                if (isLocalRoom) {
                    if (localSocket != null)
                        for (int i = 0; i < localPeerEndpoints.Count; i++)
                            localSocket.Send(payload, payload.Length, localPeerEndpoints[i]);
                    return;
                }
                if (!SteamReady()) return;
                if (isHost) {
                    foreach (KeyValuePair<ulong, RoomPeer> item in peers)
                        SteamNetworking.SendP2PPacket(new SteamId { Value = item.Key },
                                                      payload, payload.Length, Channel, sendType);
                } else if (HostId != 0) {
                    SteamNetworking.SendP2PPacket(new SteamId { Value = HostId },
                                                  payload, payload.Length, Channel, sendType);
                }
            } catch (Exception ex) { status = "Room send failed: " + ex.Message; }
        }
        /// <summary>
        /// The original bytes are forwarded unchanged, so receivers see the first sender's header
        /// id and sequence. The sender itself is skipped.
        /// </summary>
        private void RelayPacket(byte[] payload, int length, ulong actualSender, P2PSend sendType)
        {
            foreach (KeyValuePair<ulong, RoomPeer> item in peers) {
                if (item.Key == actualSender) continue;
                SteamNetworking.SendP2PPacket(new SteamId { Value = item.Key },
                                              payload, length, Channel, sendType);
            }
        }
        private void RelayLocalPacket(byte[] payload, int length, ulong actualSender)
        {
            if (localSocket == null) return;
            for (int i = 0; i < localPeerEndpoints.Count; i++) {
                IPEndPoint endpoint = localPeerEndpoints[i];
                // Each endpoint maps to a peer id by its port, so the packet never goes back to
                // the player who sent it.
                if (LocalIdForPort(endpoint.Port) != actualSender)
                    localSocket.Send(payload, length, endpoint);
            }
        }
        /// <summary>
        /// The field order here must match ReadLocation exactly. Null strings are written as empty,
        /// so they read back as "".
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
        private static LocationState ReadLocation(BinaryReader reader)
        {
            return new LocationState {
                Kind = (PlayerLocationKind)reader.ReadByte(), Id = reader.ReadString(),
                DisplayName = reader.ReadString(),
                HubPortalPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                SupportsTogether = reader.ReadBoolean()
            };
        }
    }
}
