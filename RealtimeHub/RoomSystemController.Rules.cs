/*
 * Runs the room's gameplay rules each frame for a networked Unity game session. It times out and
 * draws remote peers as interpolated ghost planets, resets per-peer state on scene changes, and
 * watches controller state changes to broadcast deaths and level wins. It also enforces tile
 * occupancy, tracks competitive scores and runs tag rounds (prepare, start, tag, finish). The host
 * alone awards scores and decides tags, then sends Rules and TagState packets whose binary layout
 * ReadRules and the write methods share. The peers, scores and tagAssignments dictionaries and the
 * Time.unscaledTime deadlines are shared by every method here.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;
using Steamworks.Data;
using UnityModManagerNet;

namespace RealtimeHub
{
	public sealed partial class RoomSystemController : MonoBehaviour
	{
		/// <summary>
		/// Only hides stale peers and keeps their entries. A LastReceiveTime of 0 means nothing has
		/// been received yet, so such peers are skipped here.
		/// </summary>
		private void RemoveTimedOutPeers()
		{
			float now = Time.unscaledTime;
			foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
			{
				RoomPeer peer = pair.Value;
				if (peer.LastReceiveTime > 0f && now - peer.LastReceiveTime > PeerTimeout)
					peer.Hide();
			}
		}

		/// <summary>
		/// For Steam rooms it also closes each peer's P2P session. Exceptions from that call are
		/// swallowed so one failure cannot stop the remaining peers from being torn down.
		/// </summary>
		private void CloseAllPeerSessions()
		{
			foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
			{
				pair.Value.Destroy();
				if (!isLocalRoom && SteamReady())
				{
					try { SteamNetworking.CloseP2PSessionWithUser((SteamId)pair.Key); } catch { }
				}
			}
			// Clearing waits until after the loop because changing a Dictionary while enumerating
			// it throws.
			peers.Clear();
			scores.Clear();
			tagAssignments.Clear();
		}

		/// <summary>
		/// Close errors are ignored and the field is nulled either way, so calling this twice does
		/// no harm.
		/// </summary>
		private void CloseLocalSocket()
		{
			if (localSocket != null)
			{
				try { localSocket.Close(); } catch { }
			}
			localSocket = null;
			localPeerEndpoints.Clear();
		}

		private void HideAllGhosts()
		{
			foreach (KeyValuePair<ulong, RoomPeer> pair in peers) pair.Value.Hide();
		}
		/// <summary>
		/// When the active scene name changes, appearance and location tracking restart and every
		/// peer's snapshots and ghost are dropped. Remote ghosts then stay hidden until fresh
		/// snapshots and appearance data arrive.
		/// </summary>
		private void UpdateSceneObjects()
		{
			string currentScene = SceneManager.GetActiveScene().name;
			if (currentScene != sceneName)
			{
				sceneName = currentScene;
				appearanceTimer = 0f;
				appearanceHeartbeatTimer = 0f;
				// Appearance is not considered ready until 0.35 s after the scene switch.
				appearanceReadyAt = Time.unscaledTime + 0.35f;
				lastAppearanceHash = 0;
				lastLocationKey = "";
				testColoredRed = null;
				testColoredBlue = null;
				hasTestColoredState = false;
				foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
				{
					pair.Value.HasAppearance = false;
					pair.Value.Snapshot = default(RemoteSnapshot);
					pair.Value.PreviousSnapshot = default(RemoteSnapshot);
					pair.Value.HasPreviousSnapshot = false;
					pair.Value.Ghost.Destroy();
				}
				if (currentScene == "scnLevelSelect") hub.ResetForScene();
			}
			// Everything below runs only in the level-select scene.
			if (currentScene != "scnLevelSelect") return;
			hub.EnsurePortalBuilt();
			// Because of the short-circuit, hub.EnsureBuilt is not called at all while no room is
			// active.
			bool hubReady = roomActive && hub.EnsureBuilt();
			// The pending teleport is retried every frame until the station floor exists, and the
			// flag is cleared only once it has happened.
			if (hubReady && roomActive && sessionStarted && pendingStationTeleport && hub.StationSpawnFloor != null)
			{
				TeleportLocal(hub.StationSpawnFloor, hub.StationSpawn);
				pendingStationTeleport = false;
			}
			UpdateStationBoard();
		}

		/// <summary>
		/// Shows a peer's ghost only if all of these hold: a packet arrived within PeerTimeout,
		/// both sides report the same non-empty location Id that supports being together, the
		/// snapshot is valid and in-world, and appearance data has arrived. Otherwise the ghost is
		/// hidden.
		/// </summary>
		private void UpdateGhosts()
		{
			scrController c = scrController.instance;
			if (c == null || c.planetRed == null || c.planetBlue == null)
			{
				HideAllGhosts();
				return;
			}

			if (!RemoteVisualsReady(c))
			{
				HideAllGhosts();
				return;
			}

			LocationState localLocation = visualSource.CaptureLocation();
			foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
			{
				RoomPeer peer = pair.Value;
				bool tooStale = peer.LastReceiveTime <= 0f || Time.unscaledTime - peer.LastReceiveTime > PeerTimeout;
				bool sameWorld = peer.HasLocation && localLocation.SupportsTogether && peer.Location.SupportsTogether && !string.IsNullOrEmpty(localLocation.Id) && localLocation.Id == peer.Location.Id;
				if (tooStale || !sameWorld || !peer.Snapshot.Valid || !peer.Snapshot.InWorld || !peer.HasAppearance)
				{
					peer.Hide();
					continue;
				}

				RemoteSnapshot visualSnapshot = peer.Snapshot;
				if (peer.HasPreviousSnapshot && peer.PreviousSnapshot.Valid && peer.PreviousSnapshot.InWorld)
				{
					// Example: with a SnapshotInterval of 0.1 s and 0.05 s since receipt, progress
					// is 0.5. After 0.1 s it clamps to 1, which shows the latest snapshot.
					// Max(0.01) keeps a zero interval from dividing by zero.
					float progress = Mathf.Clamp01((Time.unscaledTime - peer.SnapshotReceivedAt) / Mathf.Max(0.01f, peer.SnapshotInterval));
					visualSnapshot = RealtimeHubClient.InterpolateSnapshot(peer.PreviousSnapshot, peer.Snapshot, progress);
				}
				peer.Ghost.Apply(c.planetRed, c.planetBlue, visualSnapshot.Red, visualSnapshot.Blue);
			}
		}

		/// <summary>
		/// In the hub this always returns true. Elsewhere it returns true only once PlayerControl
		/// has held for 0.35 s. The first frame of a new state records that state and returns
		/// false, and any other state resets the tracking.
		/// </summary>
		private bool RemoteVisualsReady(scrController controller)
		{
			if (RealtimeHubClient.IsHub())
			{
				hasRemoteVisualState = false;
				return true;
			}
			if (controller == null || controller.currentState != States.PlayerControl)
			{
				hasRemoteVisualState = false;
				return false;
			}
			if (!hasRemoteVisualState || remoteVisualState != controller.currentState)
			{
				hasRemoteVisualState = true;
				remoteVisualState = controller.currentState;
				remoteVisualReadyAt = Time.unscaledTime + 0.35f;
				return false;
			}
			return Time.unscaledTime >= remoteVisualReadyAt;
		}

		/// <summary>
		/// Runs the host's preparation-to-start switch, ends death-broadcast suppression, sets
		/// whether the local player can move, and checks for tags and the round timeout.
		/// </summary>
		private void UpdateRoomRules()
		{
			if (isHost && tagRoundPreparing && Time.unscaledTime >= tagRoundStartsAt) BeginTagRound();
			if (suppressDeathBroadcast && Time.unscaledTime >= suppressDeathUntil) suppressDeathBroadcast = false;

			scrController c = scrController.instance;
			if (c != null && c.playerOne != null)
			{
				// An eliminated player in a running round is unfrozen but kept in the cage.
				bool frozen = Time.unscaledTime < localFrozenUntil;
				if (localEliminated && tagRoundRunning)
				{
					frozen = false;
					KeepLocalInsideCage();
				}
				// These checks come after the elimination override, so an open room screen or the
				// preparation phase still freezes everyone.
				if (screen != RoomScreen.Closed) frozen = true;
				if (tagRoundPreparing) frozen = true;
				c.playerOne.responsive = !frozen;
			}

			if (isHost && settings.Mode == RoomMode.Tag && tagRoundRunning) TickTagHost();
			// This check is not limited to the host. FinishTagRound itself broadcasts only when
			// isHost is set.
			if (tagRoundRunning && Time.unscaledTime >= tagRoundEndsAt) FinishTagRound("Time is up.");
		}

		/// <summary>
		/// Detects changes in controller state instead of reading the current state. The first
		/// observation only records a baseline, so a death or win that is already showing fires no
		/// event.
		/// </summary>
		private void PollGameEvents()
		{
			scrController c = scrController.instance;
			if (c == null || c.playerOne == null)
			{
				hasObservedControllerState = false;
				lastSafeFloor = null;
				lastPortalFloor = null;
				levelWinReported = false;
				return;
			}

			States controllerState = c.currentState;
			if (!hasObservedControllerState)
			{
				observedControllerState = controllerState;
				hasObservedControllerState = true;
			}
			else if (controllerState != observedControllerState)
			{
				// Fires only when the state moves from a non-death state into a death state, not
				// on every frame spent dead.
				if (IsDeathState(controllerState) && !IsDeathState(observedControllerState)) NotifyLocalDeath();
				if (controllerState == States.Won && observedControllerState != States.Won && !levelWinReported)
				{
					levelWinReported = true;
					NotifyLevelBeat();
				}
				observedControllerState = controllerState;
			}
			// Re-arms the win report once the state leaves Won or the world is not synchronized,
			// so the next win is reported again.
			if (controllerState != States.Won || !RealtimeHubClient.IsSynchronizedWorld()) levelWinReported = false;

			scrFloor floor = c.currFloor;

			if (RealtimeHubClient.IsHub() && floor != null)
			{
				SeeTogetherPortalTile portal = floor.GetComponent<SeeTogetherPortalTile>();
				SeeTogetherRoomSettingsTile room = floor.GetComponent<SeeTogetherRoomSettingsTile>();
				// A portal tile counts only while its component is enabled. A room-settings tile
				// counts regardless.
				if ((portal != null && portal.enabled) || room != null)
				{
					// Remembering the floor opens the portal once per arrival instead of every
					// frame spent standing on it.
					if (lastPortalFloor != floor)
					{
						lastPortalFloor = floor;
						OpenRoomPortal();
					}
				}
				else
				{
					lastPortalFloor = null;
				}
			}

			if (!settings.TileOccupancy || floor == null)
			{
				// The safe floor is still tracked with occupancy off, so turning the rule on later
				// has a fallback floor.
				lastSafeFloor = floor;
				return;
			}

			if (IsFloorOccupied(floor))
			{
				// Nothing moves if there is no earlier safe floor, or if the occupied floor is the
				// safe floor itself.
				if (lastSafeFloor != null && lastSafeFloor != floor)
				{
					TeleportLocal(lastSafeFloor, lastSafeFloor.transform.position);
					status = "That tile is occupied. You were moved back.";
				}
			}
			else lastSafeFloor = floor;
		}

		private static bool IsDeathState(States state)
		{
			// A null deathStates array means no state counts as a death.
			States[] deaths = scrController.deathStates;
			if (deaths != null)
			{
				for (int i = 0; i < deaths.Length; i++) if (deaths[i] == state) return true;
			}
			return false;
		}

		/// <summary>
		/// Only peers whose location Id equals the local one and whose snapshot is valid and
		/// in-world can occupy a floor.
		/// </summary>
		private bool IsFloorOccupied(scrFloor floor)
		{
			if (floor == null) return false;
			LocationState location = visualSource.CaptureLocation();
			Vector3 target = floor.transform.position;
			foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
			{
				RoomPeer peer = pair.Value;
				if (!peer.HasLocation || peer.Location.Id != location.Id || !peer.Snapshot.Valid || !peer.Snapshot.InWorld) continue;
				// Example: Red at (0,0) and Blue at (1,0) give a center of (0.5,0). A floor at
				// (1,0) is then 0.5 away, which is under 0.55, so it is occupied.
				Vector3 center = (peer.Snapshot.Red.Position + peer.Snapshot.Blue.Position) * 0.5f;
				// Converting the centers to Vector2 ignores z.
				if (Vector2.Distance(center, target) < 0.55f) return true;
			}
			return false;
		}

		internal void NotifyLocalDeath()
		{
			// Suppression matters here: the death forced by ApplyRemoteDeath would otherwise be
			// picked up by PollGameEvents and sent back out.
			if (!roomActive || suppressDeathBroadcast || !settings.DeathLink) return;
			SendPacket(BuildSimplePacket(RoomPacketType.Death), P2PSend.Reliable);
		}

		private void ApplyRemoteDeath(string sourceName)
		{
			if (suppressDeathBroadcast || !RealtimeHubClient.IsSynchronizedWorld() || RealtimeHubClient.IsHub()) return;
			scrController c = scrController.instance;
			if (c == null || c.playerOne == null) return;
			// Suppression is set before Die, so the resulting local death is not re-broadcast for
			// 2 s.
			suppressDeathBroadcast = true;
			suppressDeathUntil = Time.unscaledTime + 2f;
			status = sourceName + " died. Death Link activated.";
			c.playerOne.Die(false, false, "Death Link", false);
		}

		/// <summary>
		/// Works only in Competitive mode.
		/// </summary>
		internal void NotifyLevelBeat()
		{
			if (!roomActive || settings.Mode != RoomMode.Competitive) return;
			LocationState location = visualSource.CaptureLocation();
			string level = location.Id ?? "";
			const string levelPrefix = "level:";
			if (level.StartsWith(levelPrefix, StringComparison.OrdinalIgnoreCase)) level = level.Substring(levelPrefix.Length);
			level = level.Trim();
			// localScoreClaims.Add returns false for a level that was already claimed, so each
			// level is counted at most once. An empty name is ignored.
			if (level.Length == 0 || !localScoreClaims.Add(level)) return;

			if (isHost)
			{
				// The host awards points directly. A client sends the level name in a ScoreClaim
				// packet instead.
				AwardCompetitiveScore(LocalId, level);
			}
			else
			{
				using (MemoryStream stream = BeginPacket(RoomPacketType.ScoreClaim))
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write(level);
					SendPacket(stream.ToArray(), P2PSend.Reliable);
				}
			}
		}

		private void AwardCompetitiveScore(ulong playerId, string level)
		{
			int points = GetPlateDifficulty(level);
			int current;
			// For a player with no entry, TryGetValue leaves current at 0, so the first award
			// starts from zero.
			scores.TryGetValue(playerId, out current);
			scores[playerId] = current + points;
			logger.Log("Competitive score: " + GetPlayerName(playerId) + " completed " + level + " for " + points + " point" + (points == 1 ? "." : "s."));
			if (playerId == LocalId) status = "Completed " + level + ": +" + points + " point" + (points == 1 ? "." : "s.");
			// Every award rebroadcasts all scores, so clients replace their tables with the
			// host's.
			SendRules();
			UpdateStationBoard();
		}

		/// <summary>
		/// An exact key lookup is tried first, then a case-insensitive scan. Difficulties that are
		/// zero or lower are skipped, and a found value is clamped to 1..20.
		/// </summary>
		private static int GetPlateDifficulty(string level)
		{
			// The X variant of a level gives the same points as the level itself, e.g. 6-X counts as 6.
			string normalized = (level ?? "").Trim();
			const string levelPrefix = "level:";
			if (normalized.StartsWith(levelPrefix, StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring(levelPrefix.Length);
			// Example: "level:6-X" becomes "6" before lookup.
			if (normalized.EndsWith("-X", StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring(0, normalized.Length - 2);
			try
			{
				Dictionary<string, WorldData> dict = WorldData.dict;
				WorldData data;
				if (dict.TryGetValue(normalized, out data) && data != null && data.difficulty > 0)
					return Mathf.Clamp(data.difficulty, 1, 20);
				foreach (KeyValuePair<string, WorldData> pair in dict)
				{
					if (string.Equals(pair.Key, normalized, StringComparison.OrdinalIgnoreCase) && pair.Value != null && pair.Value.difficulty > 0)
						return Mathf.Clamp(pair.Value.difficulty, 1, 20);
				}
			}
			catch { }
			return GetBuiltInPlateDifficulty(normalized);
		}

		/// <summary>
		/// Matching ignores case through ToUpperInvariant. Names not listed score 1, so the result
		/// is always between 1 and 10.
		/// </summary>
		private static int GetBuiltInPlateDifficulty(string world)
		{
			switch ((world ?? "").ToUpperInvariant())
			{
				case "1": case "CE": case "CETX": case "CI": case "C3": case "1J": return 1;
				case "2": case "4": case "2J": case "4J": return 2;
				case "3": case "5": case "3J": case "5J": return 3;
				case "6": case "7": case "XF": case "XC": case "PA": case "XM": case "XS": case "6J": return 4;
				case "8": case "9": case "XR": case "MN": case "RJ": case "XN": return 5;
				case "10": case "11": case "ML": return 6;
				case "12": case "B": case "XH": case "BJ": return 7;
				case "AR": return 8;
				case "XO": case "MO": return 9;
				case "XT": case "XI": return 10;
				default: return 1;
			}
		}

		private void SendFollowLevel(string locationId)
		{
			string level = locationId ?? "";
			const string levelPrefix = "level:";
			// The prefix is stripped but the name is not trimmed; FollowHostIntoLevel trims it on
			// receipt.
			if (level.StartsWith(levelPrefix, StringComparison.OrdinalIgnoreCase)) level = level.Substring(levelPrefix.Length);
			using (MemoryStream stream = BeginPacket(RoomPacketType.FollowLevel))
			using (BinaryWriter writer = new BinaryWriter(stream))
			{
				writer.Write(level);
				SendPacket(stream.ToArray(), P2PSend.Reliable);
			}
		}

		private void FollowHostIntoLevel(string level)
		{
			string world = (level ?? "").Trim();
			const string levelPrefix = "level:";
			if (world.StartsWith(levelPrefix, StringComparison.OrdinalIgnoreCase)) world = world.Substring(levelPrefix.Length);
			if (world.Length == 0 || scrController.instance == null) return;
			// Re-adds the prefix to compare with the current location, so a repeated packet does
			// not restart a level the player is already in. This comparison is case-sensitive,
			// unlike the prefix check above.
			if (visualSource.CaptureLocation().Id == levelPrefix + world) return;
			status = "Following host into " + world + ".";
			scrController.instance.EnterLevel(world, false);
		}

		/// <summary>
		/// Stops at the first peer whose center lies within 0.55 units of the target floor in x and
		/// y. That move is cancelled and the status names the blocking peer.
		/// </summary>
		internal bool ShouldBlockMove(scrPlanet planet, scrFloor targetFloor)
		{
			if (!roomActive || !settings.TileOccupancy || planet == null || targetFloor == null) return false;
			LocationState location = visualSource.CaptureLocation();
			Vector3 target = targetFloor.transform.position;
			foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
			{
				RoomPeer peer = pair.Value;
				if (!peer.HasLocation || peer.Location.Id != location.Id || !peer.Snapshot.Valid || !peer.Snapshot.InWorld) continue;
				Vector3 center = (peer.Snapshot.Red.Position + peer.Snapshot.Blue.Position) * 0.5f;
				if (Vector2.Distance(new Vector2(center.x, center.y), new Vector2(target.x, target.y)) < 0.55f)
				{
					DragPlanetBack(planet);
					status = peer.Name + " is occupying that tile.";
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Sends the planet back to its own current floor's position. Nothing happens if that floor
		/// is unknown.
		/// </summary>
		private static void DragPlanetBack(scrPlanet planet)
		{
			if (planet == null || planet.currfloor == null) return;
			Vector3 origin = planet.currfloor.transform.position;
			planet.MovePlanet(new Vector2(origin.x, origin.y), true, planet.currfloor);
		}

		/// <summary>
		/// Layout: settings, then a score count, then one (id, score) pair per entry. ReadRules
		/// must read in the same order.
		/// </summary>
		private void SendRules()
		{
			if (!roomActive || !isHost) return;
			using (MemoryStream stream = BeginPacket(RoomPacketType.Rules))
			using (BinaryWriter writer = new BinaryWriter(stream))
			{
				WriteSettings(writer, settings);
				writer.Write(scores.Count);
				foreach (KeyValuePair<ulong, int> pair in scores)
				{
					writer.Write(pair.Key);
					writer.Write(pair.Value);
				}
				SendPacket(stream.ToArray(), P2PSend.Reliable);
			}
		}

		private void ReadRules(BinaryReader reader)
		{
			settings = ReadSettings(reader);
			scores.Clear();
			// A negative count reads no pairs, and counts above 100 read only 100 pairs.
			int count = Mathf.Clamp(reader.ReadInt32(), 0, 100);
			for (int i = 0; i < count; i++) scores[reader.ReadUInt64()] = reader.ReadInt32();
			status = "Room settings updated by the host.";
			UpdateStationBoard();
		}

		/// <summary>
		/// Field order and types must match ReadSettings exactly. Null strings go out as empty
		/// strings, and both enums are sent as single bytes.
		/// </summary>
		private static void WriteSettings(BinaryWriter writer, RoomSettings value)
		{
			writer.Write(value.Name ?? "");
			writer.Write(value.Description ?? "");
			writer.Write(value.MaxPlayers);
			writer.Write(value.FollowHostLevel);
			writer.Write(value.DeathLink);
			writer.Write(value.TileOccupancy);
			writer.Write((byte)value.Mode);
			writer.Write((byte)value.TagMode);
			writer.Write(value.RoundMinutes);
			writer.Write(value.RandomTaggers);
		}

		private static RoomSettings ReadSettings(BinaryReader reader)
		{
			RoomSettings value = new RoomSettings
			{
				Name = reader.ReadString(),
				Description = reader.ReadString(),
				MaxPlayers = reader.ReadInt32(),
				FollowHostLevel = reader.ReadBoolean(),
				DeathLink = reader.ReadBoolean(),
				TileOccupancy = reader.ReadBoolean(),
				Mode = (RoomMode)reader.ReadByte(),
				TagMode = (TagMode)reader.ReadByte(),
				RoundMinutes = reader.ReadInt32(),
				RandomTaggers = reader.ReadInt32()
			};
			value.Normalize();
			return value;
		}

		/// <summary>
		/// Host only, Tag mode only. Round numbers are taken from the draft settings, missing
		/// players are added as runners, and taggers are chosen at random if none are set.
		/// </summary>
		private void StartTagRound()
		{
			if (!isHost || settings.Mode != RoomMode.Tag) return;
			// Adding 1 counts the local player alongside the peers.
			if (peers.Count + 1 < 2) { roomError = "Tag needs at least two players."; return; }
			ReadDraftNumericFields();
			settings.RoundMinutes = draftSettings.RoundMinutes;
			settings.RandomTaggers = draftSettings.RandomTaggers;
			settings.TagMode = draftSettings.TagMode;
			EnsureTagAssignments();
			int taggerCount = 0;
			foreach (KeyValuePair<ulong, bool> pair in tagAssignments) if (pair.Value) taggerCount++;
			if (taggerCount == 0) RandomizeTaggers();
			PrepareTagSpawnIndexes();
			roundReturnScheduled = false;
			tagRoundRunning = false;
			tagRoundPreparing = true;
			tagRoundStartsAt = Time.unscaledTime + TagPreparationSeconds;
			tagRoundEndsAt = 0f;
			localEliminated = false;
			// The local freeze lasts 0.25 s past the start time.
			localFrozenUntil = tagRoundStartsAt + 0.25f;
			localGraceUntil = 0f;
			foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
			{
				pair.Value.Eliminated = false;
				bool tagger;
				// Peer flags mirror the assignment table. Ids with no entry become runners.
				pair.Value.IsTagger = tagAssignments.TryGetValue(pair.Key, out tagger) && tagger;
			}
			tagAnnouncement = "Get ready.";
			TeleportLocalToTagSpawn();
			screen = RoomScreen.Closed;
			SetPlayerResponsive(false);
			SendTagState("prepare", 0, 0, tagAnnouncement);
			UpdateStationBoard();
		}

		/// <summary>
		/// Called from UpdateRoomRules once the preparation deadline passes. Example: RoundMinutes
		/// 3 gives an end time 180 s from now.
		/// </summary>
		private void BeginTagRound()
		{
			if (!isHost || !tagRoundPreparing) return;
			tagRoundPreparing = false;
			tagRoundRunning = true;
			tagRoundEndsAt = Time.unscaledTime + settings.RoundMinutes * 60f;
			localFrozenUntil = 0f;
			// The local player gets 0.75 s of grace, during which they cannot be tagged.
			localGraceUntil = Time.unscaledTime + 0.75f;
			tagAnnouncement = "GO!";
			SetPlayerResponsive(true);
			SendTagState("start", 0, 0, tagAnnouncement);
			UpdateStationBoard();
		}

		private void PrepareTagSpawnIndexes()
		{
			tagSpawnIndexes.Clear();
			List<ulong> ids = new List<ulong>(tagAssignments.Keys);
			// Sorting by id gives an order that does not depend on dictionary enumeration.
			// Example: ids {30,10,20} map to 10→0, 20→1, 30→2.
			ids.Sort();
			for (int i = 0; i < ids.Count; i++) tagSpawnIndexes[ids[i]] = i;
		}

		private void TeleportLocalToTagSpawn()
		{
			if (hub == null || !RealtimeHubClient.IsHub()) return;
			int index;
			// Falls back to spawn 0 if the local id has no index. The spawn count passed on is at
			// least 1.
			if (!tagSpawnIndexes.TryGetValue(LocalId, out index)) index = 0;
			scrFloor spawnFloor;
			Vector3 spawnPosition;
			if (hub.TryGetTagSpawn(index, Mathf.Max(1, tagAssignments.Count), out spawnFloor, out spawnPosition))
				TeleportLocal(spawnFloor, spawnPosition);
		}

		/// <summary>
		/// Adds missing players as runners and never removes entries for players who have left.
		/// </summary>
		private void EnsureTagAssignments()
		{
			if (!tagAssignments.ContainsKey(LocalId)) tagAssignments[LocalId] = false;
			foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
				if (!tagAssignments.ContainsKey(pair.Key)) tagAssignments[pair.Key] = false;
		}

		private void RandomizeTaggers()
		{
			EnsureTagAssignments();
			List<ulong> ids = new List<ulong>(tagAssignments.Keys);
			for (int i = 0; i < ids.Count; i++) tagAssignments[ids[i]] = false;
			// Clamping to count-1 keeps at least one runner when there are two or more players.
			// Example: 4 players with RandomTaggers 5 gives 3 taggers. A lone player still gets 1
			// tagger.
			int wanted = Mathf.Clamp(settings.RandomTaggers, 1, Mathf.Max(1, ids.Count - 1));
			for (int i = 0; i < wanted && ids.Count > 0; i++)
			{
				int index = UnityEngine.Random.Range(0, ids.Count);
				tagAssignments[ids[index]] = true;
				ids.RemoveAt(index);
			}
		}

		/// <summary>
		/// Collects midpoint positions for the local player and every non-eliminated peer with a
		/// valid in-world snapshot. It then tags the first tagger-runner pair within 1.05 units
		/// whose runner has no active grace, and returns, so at most one tag happens per tick.
		/// </summary>
		private void TickTagHost()
		{
			Dictionary<ulong, Vector3> positions = new Dictionary<ulong, Vector3>();
			positions[LocalId] = GetLocalCenter();
			foreach (KeyValuePair<ulong, RoomPeer> pair in peers)
			{
				if (pair.Value.Snapshot.Valid && pair.Value.Snapshot.InWorld && !pair.Value.Eliminated)
					positions[pair.Key] = (pair.Value.Snapshot.Red.Position + pair.Value.Snapshot.Blue.Position) * 0.5f;
			}
			List<ulong> taggers = new List<ulong>();
			List<ulong> runners = new List<ulong>();
			foreach (KeyValuePair<ulong, Vector3> pair in positions)
			{
				bool isTagger;
				tagAssignments.TryGetValue(pair.Key, out isTagger);
				// Every key other than LocalId was added from peers above, so the indexer finds
				// it.
				bool eliminated = pair.Key == LocalId ? localEliminated : peers[pair.Key].Eliminated;
				if (eliminated) continue;
				if (isTagger) taggers.Add(pair.Key); else runners.Add(pair.Key);
			}
			for (int t = 0; t < taggers.Count; t++)
			{
				ulong tagger = taggers[t];
				for (int r = 0; r < runners.Count; r++)
				{
					ulong runner = runners[r];
					if (GetGraceUntil(runner) > Time.unscaledTime) continue;
					// This distance includes z, unlike the occupancy checks.
					if (Vector3.Distance(positions[tagger], positions[runner]) <= 1.05f)
					{
						ApplyTag(tagger, runner);
						return;
					}
				}
			}
		}

		private float GetGraceUntil(ulong id)
		{
			if (id == LocalId) return localGraceUntil;
			RoomPeer peer;
			// Unknown ids return 0, meaning no grace.
			return peers.TryGetValue(id, out peer) ? peer.GraceUntil : 0f;
		}

		/// <summary>
		/// In Normal mode the roles swap: the old tagger gets 3 s of grace so it cannot be tagged
		/// straight back, and the new tagger is frozen for 5 s. In Infection mode the runner joins
		/// the taggers and is frozen for 2 s. In any other mode the runner is eliminated.
		/// </summary>
		private void ApplyTag(ulong tagger, ulong runner)
		{
			string runnerName = GetPlayerName(runner);
			if (settings.TagMode == TagMode.Normal)
			{
				tagAssignments[tagger] = false;
				tagAssignments[runner] = true;
				SetGrace(tagger, 3f);
				FreezePlayer(runner, 5f);
				tagAnnouncement = runnerName + " is now the tagger.";
			}
			else if (settings.TagMode == TagMode.Infection)
			{
				tagAssignments[runner] = true;
				FreezePlayer(runner, 2f);
				tagAnnouncement = runnerName + " was infected.";
			}
			else
			{
				SetEliminated(runner, true);
				tagAnnouncement = runnerName + " was eliminated.";
			}
			SendTagState("tag", tagger, runner, tagAnnouncement);
			// Only the modes that shrink the runner pool can end early when no runners remain.
			if (settings.TagMode != TagMode.Normal && CountActiveRunners() <= 0) FinishTagRound("Taggers win.");
		}

		private void SetGrace(ulong id, float seconds)
		{
			if (id == LocalId) localGraceUntil = Time.unscaledTime + seconds;
			else if (peers.ContainsKey(id)) peers[id].GraceUntil = Time.unscaledTime + seconds;
		}

		/// <summary>
		/// Only sets the local timer. For any other id it does nothing on this instance.
		/// </summary>
		private void FreezePlayer(ulong id, float seconds)
		{
			if (id == LocalId) localFrozenUntil = Time.unscaledTime + seconds;
		}

		private void SetEliminated(ulong id, bool eliminated)
		{
			if (id == LocalId)
			{
				localEliminated = eliminated;
				// An eliminated local player is moved to the cage spawn.
				if (eliminated && hub != null) TeleportLocal(hub.CageSpawnFloor, hub.CageSpawn);
			}
			else if (peers.ContainsKey(id)) peers[id].Eliminated = eliminated;
		}

		private int CountActiveRunners()
		{
			int count = 0;
			foreach (KeyValuePair<ulong, bool> pair in tagAssignments)
			{
				// Ids missing from peers count as not eliminated, so departed players who were
				// runners still count.
				bool eliminated = pair.Key == LocalId ? localEliminated : peers.ContainsKey(pair.Key) && peers[pair.Key].Eliminated;
				if (!pair.Value && !eliminated) count++;
			}
			return count;
		}

		private void FinishTagRound(string message)
		{
			// Only the timeout message is replaced with a result. It names every non-tagger who is
			// not eliminated, or declares the taggers the winners if there are none.
			if (string.Equals(message, "Time is up.", StringComparison.Ordinal))
			{
				List<string> winners = new List<string>();
				foreach (KeyValuePair<ulong, bool> pair in tagAssignments)
				{
					bool eliminated = pair.Key == LocalId ? localEliminated : peers.ContainsKey(pair.Key) && peers[pair.Key].Eliminated;
					if (!pair.Value && !eliminated) winners.Add(GetPlayerName(pair.Key));
				}
				message = winners.Count == 0 ? "Taggers win. No runners remain." : "Runners win: " + string.Join(", ", winners.ToArray());
			}
			tagRoundRunning = false;
			tagRoundPreparing = false;
			localEliminated = false;
			localFrozenUntil = 0f;
			localGraceUntil = 0f;
			tagAnnouncement = message;
			roundReturnScheduled = true;
			// The return to the station is scheduled 4 s after the round ends.
			roundReturnAt = Time.unscaledTime + 4f;
			if (isHost) SendTagState("finish", 0, 0, message);
			if (hub != null && RealtimeHubClient.IsHub()) TeleportLocal(hub.StationSpawnFloor, hub.StationSpawn);
			UpdateStationBoard();
		}

		/// <summary>
		/// Layout: action, actor, target, message, settings, two round flags, remaining preparation
		/// and round seconds, then id, tagger flag, eliminated flag and spawn index for each
		/// assignment. The times are sent as remaining durations because Time.unscaledTime is local
		/// to each process.
		/// </summary>
		private void SendTagState(string action, ulong actor, ulong target, string message)
		{
			if (!isHost) return;
			using (MemoryStream stream = BeginPacket(RoomPacketType.TagState))
			using (BinaryWriter writer = new BinaryWriter(stream))
			{
				writer.Write(action ?? "");
				writer.Write(actor);
				writer.Write(target);
				writer.Write(message ?? "");
				WriteSettings(writer, settings);
				writer.Write(tagRoundRunning);
				writer.Write(tagRoundPreparing);
				writer.Write(tagRoundPreparing ? Mathf.Max(0f, tagRoundStartsAt - Time.unscaledTime) : 0f);
				writer.Write(tagRoundRunning ? Mathf.Max(0f, tagRoundEndsAt - Time.unscaledTime) : 0f);
				writer.Write(tagAssignments.Count);
				foreach (KeyValuePair<ulong, bool> pair in tagAssignments)
				{
					writer.Write(pair.Key);
					writer.Write(pair.Value);
					bool eliminated = pair.Key == LocalId ? localEliminated : peers.ContainsKey(pair.Key) && peers[pair.Key].Eliminated;
					writer.Write(eliminated);
					int spawn;
					writer.Write(tagSpawnIndexes.TryGetValue(pair.Key, out spawn) ? spawn : 0);
				}
				SendPacket(stream.ToArray(), P2PSend.Reliable);
			}
		}
	}
}
