/*
 * Builds a custom hub in the level-select scene. It finds the level select's continue tile,
 * removes its portal role and hides labels that name it. After a 2.4-second delay it turns that
 * tile into a "See Together" entry tile. Once the portal exists, EnsureBuilt adds a six-tile
 * track, an 18x18 station with a leaderboard in a central 6x6 gap, and a 10x10 cage 60 units to
 * the side, all cloned from one template floor and parented under one root object. Both Ensure
 * methods return false until their stage is complete, so callers must call them again; success is
 * cached per scene handle, and any exception tears everything down through Destroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityModManagerNet;

namespace RealtimeHub {
	internal sealed class RoomHubBuilder {
		private readonly UnityModManager.ModEntry.ModLogger logger;
		private GameObject root;
		private TextMesh boardText;
		private Sprite squareSprite;
		private Vector3 formerContinuePosition;
		/// <summary>
		/// Earliest unscaled time the next label sweep in SuppressFormerContinuePresentation may
		/// run; sweeps are spaced 0.5 s apart unless forced.
		/// </summary>
		private float nextContinueCleanupAt;
		/// <summary>
		/// Set once the first pass of EnsurePortalBuilt has found the continue floor, created root
		/// and started the delay; stays true until ResetForScene.
		/// </summary>
		private bool prepared;
		/// <summary>
		/// Unscaled time after which the portal may be built, set 2.4 s after preparation.
		/// </summary>
		private float portalReadyAt;
		private scrFloor formerContinueFloor;
		private scrFloor portalFloor;
		private TextMesh portalLabel;
		private SpriteRenderer portalLabelBacking;
		/// <summary>
		/// Guards MovePortalForStation so the portal moves at most once per build.
		/// </summary>
		private bool portalMovedForStation;
		/// <summary>
		/// Floor cloned by CreateFloor for every new tile; chosen by FindNeutralTemplate, which
		/// falls back to the continue floor itself.
		/// </summary>
		private scrFloor floorTemplate;
		private Sprite fallbackPortalSprite;
		/// <summary>
		/// Axis-aligned unit vector pointing from the continue floor's nearest neighbour toward it;
		/// the track and station grow along it. stationSide is this vector turned 90°
		/// counter-clockwise, so forward (1,0) gives side (0,1).
		/// </summary>
		private Vector2 stationForward;
		private Vector2 stationSide;
		/// <summary>
		/// Continue floor position rounded to whole units; origin of the track, the station and the
		/// moved portal.
		/// </summary>
		private Vector2 continuePosition;
		/// <summary>
		/// Handle of the scene the hub was built in, or -1 when nothing is built; comparing handles
		/// rather than names tells a reloaded level select apart from the built one.
		/// </summary>
		private int builtSceneHandle = -1;
		/// <summary>
		/// Station tiles where tag players may start, filled in row-major order by EnsureBuilt; at
		/// most 21 entries because four of the 25 row/column crossings fall inside the board gap.
		/// </summary>
		private readonly List<scrFloor> tagSpawnFloors = new List<scrFloor>(24);

		public RoomHubBuilder(UnityModManager.ModEntry.ModLogger modLogger) {
			logger = modLogger;
		}

		public bool PortalBuilt { get; private set; }

		public bool Built { get; private set; }
		public bool CageBuilt { get; private set; }
		public Vector3 StationSpawn { get; private set; }
		public Vector3 IslandSpawn { get; private set; }
		public Vector3 CageSpawn { get; private set; }
		/// <summary>
		/// Axis-aligned world rectangle that reaches 0.9 units past the outermost cage tile centres
		/// on every side.
		/// </summary>
		public Rect CageBounds { get; private set; }
		public scrFloor StationSpawnFloor { get; private set; }
		public scrFloor IslandSpawnFloor { get; private set; }
		public scrFloor CageSpawnFloor { get; private set; }
		/// <summary>
		/// Starts as the former continue floor and switches to the new tile when
		/// MovePortalForStation runs.
		/// </summary>
		public scrFloor PortalFloor { get { return portalFloor; } }
		/// <summary>
		/// Set to the former continue floor when MovePortalForStation moves the portal off it; null
		/// until then.
		/// </summary>
		public scrFloor PortalReturnFloor { get; private set; }
		public Vector3 PortalReturnPosition { get; private set; }

		/// <summary>
		/// Forgets every reference and flag without destroying any object; Destroy calls it after
		/// removing root. The cached square sprite is kept across resets.
		/// </summary>
		public void ResetForScene() {
			Built = false;
			PortalBuilt = false;
			CageBuilt = false;
			prepared = false;
			root = null;
			boardText = null;
			StationSpawnFloor = null;
			IslandSpawnFloor = null;
			CageSpawnFloor = null;
			builtSceneHandle = -1;
			formerContinuePosition = Vector3.zero;
			nextContinueCleanupAt = 0f;
			portalReadyAt = 0f;
			formerContinueFloor = null;
			portalFloor = null;
			portalLabel = null;
			portalLabelBacking = null;
			portalMovedForStation = false;
			PortalReturnFloor = null;
			PortalReturnPosition = Vector3.zero;
			floorTemplate = null;
			fallbackPortalSprite = null;
			stationForward = Vector2.zero;
			stationSide = Vector2.zero;
			continuePosition = Vector2.zero;
			tagSpawnFloors.Clear();
		}

		/// <summary>
		/// Works in two stages across calls. The first pass, while not prepared, locates the
		/// continue floor and template, records direction and spawn data, creates root, strips the
		/// portal, hides its labels and starts a 2.4 s timer. It returns false until the timer
		/// passes; then the tile becomes the entry. It can only return true in the level-select
		/// scene with both controller instances present.
		/// </summary>
		public bool EnsurePortalBuilt() {
			Scene scene = SceneManager.GetActiveScene();
			if (scene.name != "scnLevelSelect"
				|| scnLevelSelect.instance == null
				|| scrController.instance == null) {
				return false;
			}
			// Once prepared, every call re-runs the throttled label sweep, so matching labels that
			// become active again are hidden again; this continues after the portal is built.
			if (prepared) {
				SuppressFormerContinuePresentation(scene);
			}
			// Fast path: the portal is already built in this exact scene instance.
			if (PortalBuilt
				&& root != null
				&& builtSceneHandle == scene.handle) {
				return true;
			}
			try {
				if (!prepared) {
					// FindObjectsOfTypeAll also returns inactive objects and objects outside the
					// scene, so each helper filters with IsSceneFloor.
					scrFloor[] initialFloors = Resources.FindObjectsOfTypeAll<scrFloor>();
					scrFloor initialCurrent = scrController.instance.currFloor;
					formerContinueFloor = FindContinueFloor(initialFloors, scene);
					floorTemplate = FindNeutralTemplate(initialFloors,
						scene,
						formerContinueFloor);
					// prepared stays false here, so the next call searches again from scratch.
					if (formerContinueFloor == null || floorTemplate == null) {
						return false;
					}
					// The icon sprite is saved before RemoveContinuePortal clears it; EnsureBuilt
					// later puts it on the room-settings tile.
					fallbackPortalSprite = formerContinueFloor.iconsprite != null
						? formerContinueFloor.iconsprite.sprite
						: null;
					formerContinuePosition = formerContinueFloor.transform.position;
					stationForward = FindOutwardDirection(formerContinueFloor,
						initialFloors,
						scene);
					stationSide = new Vector2(-stationForward.y, stationForward.x);
					continuePosition = new Vector2(
						Mathf.Round(formerContinueFloor.transform.position.x),
						Mathf.Round(formerContinueFloor.transform.position.y));
					// The tile the player currently stands on becomes the island spawn, falling
					// back to the continue floor; z is flattened to 0.
					IslandSpawnFloor = initialCurrent != null
						? initialCurrent
						: formerContinueFloor;
					Vector3 islandSpawnPoint = IslandSpawnFloor.transform.position;
					islandSpawnPoint.z = 0f;
					IslandSpawn = islandSpawnPoint;
					root = new GameObject("AdofaiSeeTogether_RoomHub");
					builtSceneHandle = scene.handle;
					RemoveContinuePortal(formerContinueFloor);
					// force makes this sweep run regardless of the throttle timer.
					SuppressFormerContinuePresentation(scene, true);
					portalReadyAt = Time.unscaledTime + 2.4f;
					prepared = true;
				}
				// During the delay every call returns false and skips the preparation block above.
				if (Time.unscaledTime < portalReadyAt) {
					return false;
				}
				scrFloor[] floors = Resources.FindObjectsOfTypeAll<scrFloor>();
				HashSet<string> initialOccupied = CollectOccupied(floors, scene);
				scrFloor portal = CreateSeeTogetherPortal(floorTemplate,
					formerContinueFloor,
					floors,
					scene,
					fallbackPortalSprite,
					stationSide,
					initialOccupied);
				PortalBuilt = portal != null;
				return PortalBuilt;
			}
			catch (Exception e) {
				logger.Error("Failed to build the See Together portal: " + e);
				Destroy();
				return false;
			}
		}

		/// <summary>
		/// Builds the station on top of a finished portal. Because it calls EnsurePortalBuilt
		/// first, it returns false throughout the portal delay. It then builds everything in one
		/// call and caches the result by scene handle.
		/// </summary>
		public bool EnsureBuilt() {
			if (!EnsurePortalBuilt()) {
				return false;
			}
			Scene scene = SceneManager.GetActiveScene();
			if (Built && root != null && builtSceneHandle == scene.handle) {
				SuppressFormerContinuePresentation(scene);
				return true;
			}

			try {
				scrFloor[] floors = Resources.FindObjectsOfTypeAll<scrFloor>();
				// occupied holds rounded "x:y" keys of every active floor; CreateFloor adds each
				// new tile, so the later track, station and cage steps see the earlier ones.
				HashSet<string> occupied = CollectOccupied(floors, scene);
				// Tagging the former continue floor makes ShouldFollowCamera report true for it,
				// as it does for every cloned tile.
				if (formerContinueFloor.GetComponent<SeeTogetherStationFloor>() == null) {
					formerContinueFloor.gameObject.AddComponent<SeeTogetherStationFloor>();
				}
				// Runs before the track, so the new portal tile claims a free cell before any
				// track tile does.
				MovePortalForStation(occupied);

				// One single track from the hub to the station.
				for (int length = 1; length <= 6; length++) {
					// Lengths 1 to 6 stop one short of the station's row 0 at length 7, so the
					// track meets the ring without a gap; a cell that is already occupied keeps
					// its floor, which is only looked up and returned.
					Vector2 position = continuePosition + stationForward * length;
					CreateFloor(floorTemplate,
						position,
						new Color(0.45f, 0.78f, 0.83f),
						root.transform,
						occupied,
						false);
				}

				// Station cells use local (row, column) coordinates: row runs along stationForward
				// from 0 to 17 and column along stationSide from -8 to 9, giving 18x18. The board
				// centre is the middle of the skipped block of rows 6–11 and columns -2–3:
				// (6+11)/2 = 8.5 and (-2+3)/2 = 0.5.
				Vector2 stationOrigin = continuePosition + stationForward * 7f;
				Vector2 boardCenter = stationOrigin + stationForward * 8.5f
					+ stationSide * 0.5f;
				for (int row = 0; row < 18; row++) {
					for (int column = -8; column <= 9; column++) {
						bool isVoid = row >= 6 && row <= 11
							&& column >= -2 && column <= 3;
						if (isVoid) continue;
						// Ring tiles get the cyan tint; inner tiles alternate two greys by the
						// parity of row + column, which also holds for negative columns because
						// any nonzero remainder picks the second grey.
						bool isRing = row == 0 || row == 17
							|| column == -8 || column == 9;
						Color color = isRing
							? new Color(0.12f, 0.74f, 0.82f)
							: (row + column) % 2 == 0
								? new Color(0.62f, 0.65f, 0.72f)
								: new Color(0.49f, 0.52f, 0.59f);
						Vector2 position = stationOrigin + stationForward * row
							+ stationSide * column;
						scrFloor floor = CreateFloor(floorTemplate,
							position,
							color,
							root.transform,
							occupied,
							false);
						// A floor that came back null is left out of the tag spawns.
						bool isSpawnRow = row == 2 || row == 5 || row == 8
							|| row == 11 || row == 14;
						bool isSpawnColumn = column == -6 || column == -3 || column == 0
							|| column == 3 || column == 7;
						if (floor != null && isSpawnRow && isSpawnColumn) {
							tagSpawnFloors.Add(floor);
						}
						// StationSpawn is set from the grid position even when no floor came back,
						// so it can be non-zero while StationSpawnFloor is null.
						if (row == 1 && column == 0) {
							StationSpawnFloor = floor;
							StationSpawn = new Vector3(position.x, position.y, 0f);
						}
						// Row 2, column 1 becomes the room-settings tile: it is tagged, tinted
						// brighter, and shows the saved continue icon at a high sorting order.
						if (row == 2 && column == 1 && floor != null) {
							floor.gameObject.AddComponent<SeeTogetherRoomSettingsTile>();
							TintFloor(floor, new Color(0.12f, 0.8f, 0.92f));
							if (floor.iconsprite != null) {
								floor.iconsprite.sprite = fallbackPortalSprite;
								floor.iconsprite.color = new Color(0.92f, 0.98f, 1f);
								floor.iconsprite.sortingOrder = 1300;
								floor.iconsprite.gameObject.SetActive(true);
							}
						}
					}
				}

				// Built is set only if none of the steps above threw.
				CreateBoard(boardCenter);
				BuildCage(floorTemplate,
					boardCenter,
					stationSide,
					occupied);
				Built = true;
				logger.Log("Built the single-line approach, 18x18 station, and 10x10 elimination cage after room entry.");
				return true;
			}
			catch (Exception e) {
				logger.Error("Failed to build the See Together hub: " + e);
				Destroy();
				return false;
			}
		}

		/// <summary>
		/// Rewrites the board text; does nothing until CreateBoard has made it. The text is the
		/// uppercased room name, a mode heading, then up to 10 rows in rich-text colour tags.
		/// Example: in competitive mode, a third entry with an empty name and score 42 gives " 3",
		/// two spaces, "Player" padded to 18, then "42" right-aligned in 5.
		/// </summary>
		public void UpdateBoard(RoomSettings settings, List<RoomBoardEntry> entries,
			string announcement) {
			if (boardText == null) {
				return;
			}

			if (settings == null) {
				boardText.text = "ROOM BOARD\n\nNo room is active.";
				return;
			}

			StringBuilder sb = new StringBuilder();
			sb.Append(settings.Name.ToUpperInvariant());
			sb.Append("\n");
			sb.Append(settings.Mode == RoomMode.Competitive
				? "COMPETITIVE LEADERBOARD"
				: settings.Mode == RoomMode.Tag
					? "TAG ARENA"
					: "ROOM MEMBERS");
			sb.Append("\n\n");

			// entries may be null or longer than 10; only the first 10 are shown.
			int count = Mathf.Min(10, entries == null ? 0 : entries.Count);
			for (int i = 0; i < count; i++) {
				RoomBoardEntry entry = entries[i];
				// The first three ranks get their own colours; every later row is white.
				string color = i == 0 ? "#FFD044"
					: i == 1 ? "#CAD3DF"
					: i == 2 ? "#C2783A"
					: "#FFFFFF";
				sb.Append("<color=");
				sb.Append(color);
				sb.Append(">");
				sb.Append((i + 1).ToString().PadLeft(2));
				sb.Append("  ");
				sb.Append(TrimBoardName(entry.Name).PadRight(18));
				if (settings.Mode == RoomMode.Competitive) {
					sb.Append(entry.Score.ToString().PadLeft(5));
				}
				else if (settings.Mode == RoomMode.Tag) {
					// Tag mode shows the role right-aligned in 8 characters; other modes besides
					// competitive show only rank and name.
					sb.Append((entry.Role ?? "").PadLeft(8));
				}
				sb.Append("</color>\n");
			}

			// The announcement, if any, follows the list after a blank line.
			if (!string.IsNullOrEmpty(announcement)) {
				sb.Append("\n");
				sb.Append(announcement);
			}

			boardText.text = sb.ToString();
		}

		/// <summary>
		/// True for every tile CreateFloor made and for the former continue floor, because each
		/// carries SeeTogetherStationFloor.
		/// </summary>
		public bool ShouldFollowCamera(scrFloor floor) {
			return floor != null && floor.GetComponent<SeeTogetherStationFloor>() != null;
		}

		/// <summary>
		/// Spreads players evenly over the tag spawn list. playerCount is clamped to 1..list size,
		/// playerIndex is wrapped into that range even when negative, then scaled onto the list.
		/// Example with 21 spawns and 4 players: index 5 wraps to slot 1, giving floor(21/4) = 5;
		/// index -1 wraps to 3, giving floor(63/4) = 15. With no tag spawns it falls back to the
		/// station spawn.
		/// </summary>
		public bool TryGetTagSpawn(int playerIndex, int playerCount, out scrFloor floor,
			out Vector3 position) {
			floor = null;
			position = Vector3.zero;
			if (tagSpawnFloors.Count == 0) {
				floor = StationSpawnFloor;
				position = StationSpawn;
				return floor != null;
			}
			int population = Mathf.Clamp(playerCount, 1, tagSpawnFloors.Count);
			int slot = ((playerIndex % population) + population) % population;
			int index = Mathf.Clamp(Mathf.FloorToInt(slot
				* tagSpawnFloors.Count / (float)population),
				0,
				tagSpawnFloors.Count - 1);
			floor = tagSpawnFloors[index];
			// A destroyed entry compares equal to null under Unity's overloaded ==, so it also
			// falls back to the station spawn floor.
			if (floor == null) floor = StationSpawnFloor;
			if (floor == null) return false;
			position = floor.transform.position;
			position.z = 0f;
			return true;
		}

		/// <summary>
		/// Empty or null names show as "Player"; longer names are cut to 18 characters to fit the
		/// board's name column.
		/// </summary>
		private static string TrimBoardName(string value) {
			string name = string.IsNullOrEmpty(value) ? "Player" : value;
			return name.Length > 18 ? name.Substring(0, 18) : name;
		}

		/// <summary>
		/// Only root is destroyed; changes made to scene floors and labels, such as the stripped
		/// continue floor and hidden texts, stay as they are.
		/// </summary>
		public void Destroy() {
			if (root != null) {
				UnityEngine.Object.Destroy(root);
			}
			ResetForScene();
		}

		/// <summary>
		/// Tries three ways in order. First, an active scene floor flagged as the Continue portal,
		/// returned at once. Else, the last scanned floor whose object name mentions continue or
		/// last level. Else, for each scene TextMesh whose name or text mentions those words, the
		/// nearest active scene floor closer than 6 units. Returns null if all fail.
		/// </summary>
		private static scrFloor FindContinueFloor(scrFloor[] floors, Scene scene) {
			scrFloor namedFallback = null;
			for (int i = 0; i < floors.Length; i++) {
				scrFloor floor = floors[i];
				if (IsSceneFloor(floor, scene) && floor.isportal
					&& floor.levelnumber == Portal.Continue) {
					return floor;
				}
				if (IsSceneFloor(floor, scene)) {
					string objectName = floor.gameObject.name ?? "";
					if (objectName.IndexOf("continue", StringComparison.OrdinalIgnoreCase) >= 0
						|| objectName.IndexOf("lastlevel", StringComparison.OrdinalIgnoreCase) >= 0
						|| objectName.IndexOf("last level", StringComparison.OrdinalIgnoreCase) >= 0) {
						namedFallback = floor;
					}
				}
			}
			if (namedFallback != null) return namedFallback;

			TextMesh[] labels = Resources.FindObjectsOfTypeAll<TextMesh>();
			for (int i = 0; i < labels.Length; i++) {
				TextMesh label = labels[i];
				if (label == null || label.gameObject.scene != scene) continue;
				string identity = ((label.gameObject.name ?? "") + " "
					+ (label.text ?? ""));
				if (identity.IndexOf("continue", StringComparison.OrdinalIgnoreCase) < 0
					&& identity.IndexOf("last level", StringComparison.OrdinalIgnoreCase) < 0
					&& identity.IndexOf("lastlevel", StringComparison.OrdinalIgnoreCase) < 0) continue;
				scrFloor nearest = null;
				float nearestDistance = 6f;
				for (int j = 0; j < floors.Length; j++) {
					scrFloor floor = floors[j];
					if (!IsSceneFloor(floor, scene)) continue;
					float distance = Vector2.Distance(floor.transform.position,
						label.transform.position);
					if (distance < nearestDistance) {
						nearest = floor;
						nearestDistance = distance;
					}
				}
				if (nearest != null) return nearest;
			}
			return null;
		}

		/// <summary>
		/// Returns the first active, landable, non-portal scene floor without scrColorPlanet whose
		/// name contains "Floor"; otherwise the given fallback.
		/// </summary>
		private static scrFloor FindNeutralTemplate(scrFloor[] floors, Scene scene,
			scrFloor fallback) {
			for (int i = 0; i < floors.Length; i++) {
				scrFloor floor = floors[i];
				if (!IsSceneFloor(floor, scene)
					|| !floor.isLandable
					|| floor.isportal
					|| floor.GetComponent<scrColorPlanet>() != null) {
					continue;
				}
				if (floor.name.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0) {
					return floor;
				}
			}
			return fallback;
		}

		/// <summary>
		/// activeInHierarchy also rejects floors whose parents are disabled.
		/// </summary>
		private static bool IsSceneFloor(scrFloor floor, Scene scene) {
			return floor != null && floor.gameObject != null
				&& floor.gameObject.scene == scene
				&& floor.gameObject.activeInHierarchy;
		}

		private static void RemoveContinuePortal(scrFloor floor) {
			// Remove the portal identity, not the floor tile.
			floor.isportal = false;
			floor.levelnumber = Portal.None;
			floor.arguments = "";
			floor.usedCustomFloorIcon = false;
			floor.floorIcon = FloorIcon.None;
			if (floor.iconsprite != null) {
				floor.iconsprite.sprite = null;
				floor.iconsprite.gameObject.SetActive(false);
			}
			floor.CheckPortalSprite();
			// This exact name is special-cased in IsOurRoomObject, so labels under this floor are
			// still swept.
			floor.name = "AdofaiSeeTogether_FormerContinueFloor";
		}

		/// <summary>
		/// Hides game labels tied to the old continue portal. A TextMesh is hidden when its name or
		/// text mentions continue or last level, or when it lies within 2.25 units of the old
		/// continue position. A UI Text is hidden only by those words; its position is not
		/// compared. Objects under the hub root are skipped. Without force it runs at most once per
		/// 0.5 s of unscaled time.
		/// </summary>
		private void SuppressFormerContinuePresentation(Scene scene,
			bool force = false) {
			if (!force && Time.unscaledTime < nextContinueCleanupAt) return;
			nextContinueCleanupAt = Time.unscaledTime + 0.5f;
			TextMesh[] textMeshes = Resources.FindObjectsOfTypeAll<TextMesh>();
			for (int i = 0; i < textMeshes.Length; i++) {
				TextMesh text = textMeshes[i];
				if (text == null || text.gameObject.scene != scene
					|| IsOurRoomObject(text.transform)) continue;
				string identity = ((text.gameObject.name ?? "") + " "
					+ (text.text ?? ""));
				bool namesContinue = identity.IndexOf("continue",
					StringComparison.OrdinalIgnoreCase) >= 0
					|| identity.IndexOf("last level",
						StringComparison.OrdinalIgnoreCase) >= 0
					|| identity.IndexOf("lastlevel",
						StringComparison.OrdinalIgnoreCase) >= 0;
				bool nearButton = Vector2.Distance(text.transform.position,
					formerContinuePosition) <= 2.25f;
				if (namesContinue || nearButton) {
					MeshRenderer renderer = text.GetComponent<MeshRenderer>();
					// Both the renderer and the whole object are turned off.
					if (renderer != null) renderer.enabled = false;
					text.gameObject.SetActive(false);
				}
			}

			UnityEngine.UI.Text[] uiLabels = Resources.FindObjectsOfTypeAll<UnityEngine.UI.Text>();
			for (int i = 0; i < uiLabels.Length; i++) {
				UnityEngine.UI.Text text = uiLabels[i];
				if (text == null || text.gameObject.scene != scene
					|| IsOurRoomObject(text.transform)) continue;
				string identity = ((text.gameObject.name ?? "") + " "
					+ (text.text ?? ""));
				if (identity.IndexOf("continue",
					StringComparison.OrdinalIgnoreCase) >= 0
					|| identity.IndexOf("last level",
						StringComparison.OrdinalIgnoreCase) >= 0
					|| identity.IndexOf("lastlevel",
						StringComparison.OrdinalIgnoreCase) >= 0) {
					text.enabled = false;
					text.gameObject.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Walks up the parent chain and returns true when the transform or any ancestor has the
		/// AdofaiSeeTogether_ prefix. The renamed former continue floor is stepped over, so labels
		/// beneath it are still treated as game objects.
		/// </summary>
		private static bool IsOurRoomObject(Transform transform) {
			Transform current = transform;
			while (current != null) {
				string name = current.name ?? "";
				if (name == "AdofaiSeeTogether_FormerContinueFloor") {
					current = current.parent;
					continue;
				}
				if (name.StartsWith("AdofaiSeeTogether_",
					StringComparison.Ordinal)) return true;
				current = current.parent;
			}
			return false;
		}

		/// <summary>
		/// Picks the nearest other active scene floor more than 0.1 units away and points from it
		/// toward origin, snapped to the dominant axis with ties going to x. Example: origin (0,0)
		/// and nearest (1, 0.4) give away (-1, -0.4), then (-1, 0). With no other floor it returns
		/// down.
		/// </summary>
		private static Vector2 FindOutwardDirection(scrFloor origin,
			scrFloor[] floors, Scene scene) {
			Vector2 originPosition = origin.transform.position;
			scrFloor nearestOther = null;
			float nearestDistance = float.MaxValue;
			for (int i = 0; i < floors.Length; i++) {
				scrFloor floor = floors[i];
				if (!IsSceneFloor(floor, scene) || floor == origin) {
					continue;
				}
				float distance = Vector2.Distance(
					originPosition,
					floor.transform.position);
				if (distance > 0.1f && distance < nearestDistance) {
					nearestDistance = distance;
					nearestOther = floor;
				}
			}
			Vector2 away = nearestOther == null
				? Vector2.down
				: originPosition - (Vector2)nearestOther.transform.position;
			if (Mathf.Abs(away.x) >= Mathf.Abs(away.y)) {
				return new Vector2(away.x >= 0f ? 1f : -1f, 0f);
			}
			return new Vector2(0f, away.y >= 0f ? 1f : -1f);
		}

		/// <summary>
		/// Keys use PositionKey rounding, so floors at (2.4, -1.6) and (2, -2) share the key
		/// "2:-2".
		/// </summary>
		private static HashSet<string> CollectOccupied(scrFloor[] floors, Scene scene) {
			HashSet<string> occupied = new HashSet<string>();
			for (int i = 0; i < floors.Length; i++) {
				if (IsSceneFloor(floors[i], scene)) {
					occupied.Add(PositionKey(floors[i].transform.position));
				}
			}
			return occupied;
		}

		/// <summary>
		/// The cage centre is 60 units along side from the board centre. Forward and side are
		/// axis-aligned unit vectors and the board centre has .5 on both axes, so each offset
		/// x+0.5, y+0.5 lands on a whole-unit cell. x and y run -5..4, and the outer ring is the
		/// red border.
		/// </summary>
		private void BuildCage(scrFloor template, Vector2 stationCenter, Vector2 side,
			HashSet<string> occupied) {
			Vector2 center = stationCenter + side * 60f;
			for (int x = -5; x <= 4; x++) {
				for (int y = -5; y <= 4; y++) {
					Vector2 position = center + new Vector2(x + 0.5f, y + 0.5f);
					bool border = x == -5 || x == 4 || y == -5 || y == 4;
					Color color = border
						? new Color(0.92f, 0.18f, 0.22f)
						: new Color(0.32f, 0.34f, 0.39f);
					scrFloor floor = CreateFloor(template, position, color,
						root.transform, occupied, false);
					// The spawn is the tile at offset (0.5, 0.5), one of the four central cells.
					if (x == 0 && y == 0) {
						CageSpawnFloor = floor;
						CageSpawn = new Vector3(position.x, position.y, 0f);
					}
				}
			}

			// Tile centres reach 4.5 units from the centre, and the bounds reach 5.4.
			CageBounds = new Rect(center.x - 5.4f, center.y - 5.4f, 10.8f, 10.8f);
			// CageBuilt depends only on the spawn tile having a floor.
			CageBuilt = CageSpawnFloor != null;
			AddWorldText("ELIMINATED", center + Vector2.up * 1.5f, 0.085f, 64,
				new Color(1f, 0.32f, 0.32f), 1405);
		}

		/// <summary>
		/// Turns the former continue floor itself into the entry tile. It renames and tags the
		/// floor, makes it landable without a portal role, hides its icon and tints it. It also
		/// places the "SEE TOGETHER" label on a dark backing 2.45 units to the floor's left.
		/// Returns null only when no floor is given.
		/// </summary>
		private scrFloor CreateSeeTogetherPortal(scrFloor template, scrFloor continueFloor,
			scrFloor[] floors, Scene scene, Sprite portalSprite, Vector2 fallbackSide,
			HashSet<string> occupied) {
			scrFloor floor = continueFloor;
			if (floor == null) return null;

			floor.name = "AdofaiSeeTogether_PortalTile";
			if (floor.GetComponent<SeeTogetherPortalTile>() == null) {
				floor.gameObject.AddComponent<SeeTogetherPortalTile>();
			}
			floor.isLandable = true;
			floor.isportal = false;
			floor.levelnumber = Portal.None;
			floor.arguments = "";
			Vector2 tilePosition = floor.transform.position;
			if (floor.iconsprite != null) {
				floor.iconsprite.sprite = null;
				floor.iconsprite.gameObject.SetActive(false);
			}
			TintFloor(floor, new Color(0.16f, 0.8f, 0.94f));
			portalFloor = floor;
			portalLabel = AddWorldText("SEE TOGETHER", tilePosition + Vector2.left * 2.45f,
				0.07f, 60, new Color(0.82f, 0.96f, 1f), 1400);
			portalLabelBacking = CreatePortalLabelBacking(
				tilePosition + Vector2.left * 2.45f);
			logger.Log("Replaced the former Continue portal in place with See Together.");
			return floor;
		}

		/// <summary>
		/// Moves the entry role off the former continue floor onto a new tile. The tile goes in the
		/// first free cell among one up, two up, side and minus side from continuePosition,
		/// defaulting to one up. The old floor loses its SeeTogetherPortalTile and icon, is
		/// renamed, and becomes PortalReturnFloor; the label and backing follow the new tile.
		/// </summary>
		private void MovePortalForStation(HashSet<string> occupied) {
			if (portalMovedForStation) return;
			if (formerContinueFloor == null || floorTemplate == null) return;
			Vector2[] candidates = new Vector2[] {
				Vector2.up,
				Vector2.up * 2f,
				stationSide,
				-stationSide
			};
			Vector2 portalPosition = continuePosition + Vector2.up;
			for (int i = 0; i < candidates.Length; i++) {
				Vector2 candidate = continuePosition + candidates[i];
				if (!occupied.Contains(PositionKey(candidate))) {
					portalPosition = candidate;
					break;
				}
			}

			SeeTogetherPortalTile existingPortal = formerContinueFloor
				.GetComponent<SeeTogetherPortalTile>();
			if (existingPortal != null) {
				// Disabling first stops the component from acting for the rest of this frame,
				// because Destroy only takes effect at the end of the frame.
				existingPortal.enabled = false;
				UnityEngine.Object.Destroy(existingPortal);
			}
			if (formerContinueFloor.iconsprite != null) {
				formerContinueFloor.iconsprite.sprite = null;
				formerContinueFloor.iconsprite.gameObject.SetActive(false);
			}
			formerContinueFloor.gameObject.name = "AdofaiSeeTogether_PortalBridge";
			scrFloor portal = CreateFloor(floorTemplate,
				portalPosition,
				new Color(0.22f, 0.72f, 0.84f),
				root.transform,
				occupied,
				false);
			if (portal == null) {
				return;
			}
			portal.gameObject.name = "AdofaiSeeTogether_PortalTile";
			if (portal.GetComponent<SeeTogetherPortalTile>() == null) {
				portal.gameObject.AddComponent<SeeTogetherPortalTile>();
			}
			if (portal.iconsprite != null) {
				portal.iconsprite.sprite = null;
				portal.iconsprite.gameObject.SetActive(false);
			}
			portalFloor = portal;
			PortalReturnFloor = formerContinueFloor;
			PortalReturnPosition = new Vector3(continuePosition.x,
				continuePosition.y,
				0f);

			// Label z -0.18 and backing z -0.16 keep the offsets that CreateSeeTogetherPortal
			// used.
			if (portalLabel != null) {
				portalLabel.transform.position = new Vector3(
					portalPosition.x - 2.45f,
					portalPosition.y,
					-0.18f);
			}
			if (portalLabelBacking != null) {
				portalLabelBacking.transform.position = new Vector3(
					portalPosition.x - 2.45f,
					portalPosition.y,
					-0.16f);
			}
			portalMovedForStation = true;
			logger.Log("Moved the See Together portal above the station walkway.");
		}

		/// <summary>
		/// Searches for a floor tied to a "together" entry. It first takes any active scene floor
		/// not prefixed AdofaiSeeTogether_ whose name, ancestors or child texts mention "together".
		/// Otherwise, for each scene object so named, it takes the nearest such floor within 8
		/// units.
		/// </summary>
		private static scrFloor FindTogetherAnchor(scrFloor[] floors, Scene scene) {
			for (int i = 0; i < floors.Length; i++) {
				scrFloor floor = floors[i];
				if (!IsSceneFloor(floor, scene)
					|| floor.gameObject.name.StartsWith("AdofaiSeeTogether_",
						StringComparison.Ordinal)) {
					continue;
				}
				if (HierarchyContainsTogether(floor.transform)) {
					return floor;
				}
			}

			GameObject[] objects = Resources.FindObjectsOfTypeAll<GameObject>();
			for (int i = 0; i < objects.Length; i++) {
				GameObject candidate = objects[i];
				if (candidate == null || candidate.scene != scene
					|| candidate.name.StartsWith("AdofaiSeeTogether_",
						StringComparison.Ordinal)
					|| candidate.name.IndexOf("together",
						StringComparison.OrdinalIgnoreCase) < 0) {
					continue;
				}
				scrFloor nearest = null;
				float nearestDistance = 8f;
				for (int j = 0; j < floors.Length; j++) {
					scrFloor floor = floors[j];
					if (!IsSceneFloor(floor, scene)
						|| floor.gameObject.name.StartsWith("AdofaiSeeTogether_",
							StringComparison.Ordinal)) {
						continue;
					}
					float distance = Vector2.Distance(floor.transform.position,
						candidate.transform.position);
					if (distance < nearestDistance) {
						nearest = floor;
						nearestDistance = distance;
					}
				}
				if (nearest != null) return nearest;
			}
			return null;
		}

		/// <summary>
		/// Checks the transform and up to five ancestors by name, then the text of every TextMesh
		/// and UI Text below it, inactive ones included.
		/// </summary>
		private static bool HierarchyContainsTogether(Transform transform) {
			Transform current = transform;
			for (int i = 0; current != null && i < 6; i++, current = current.parent) {
				string currentName = current.name ?? "";
				if (currentName.IndexOf("together",
					StringComparison.OrdinalIgnoreCase) >= 0) {
					return true;
				}
			}
			TextMesh[] textMeshes = transform.GetComponentsInChildren<TextMesh>(true);
			for (int i = 0; i < textMeshes.Length; i++) {
				if ((textMeshes[i].text ?? "").IndexOf("together",
					StringComparison.OrdinalIgnoreCase) >= 0) {
					return true;
				}
			}
			UnityEngine.UI.Text[] uiTexts = transform.GetComponentsInChildren<UnityEngine.UI.Text>(true);
			for (int i = 0; i < uiTexts.Length; i++) {
				if ((uiTexts[i].text ?? "").IndexOf("together",
					StringComparison.OrdinalIgnoreCase) >= 0) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Clones template at the rounded position under parent, removes any scrColorPlanet, clears
		/// portal and icon data, tags the clone SeeTogetherStationFloor and tints it. If the
		/// rounded cell is already occupied and allowExisting is false, nothing is created.
		/// Instead, whatever floor lies within 0.1 units is returned, possibly null or a floor
		/// outside this scene.
		/// </summary>
		private scrFloor CreateFloor(scrFloor template, Vector2 position,
			Color color, Transform parent, HashSet<string> occupied,
			bool allowExisting) {
			string key = PositionKey(position);
			if (!allowExisting && occupied.Contains(key)) {
				return FindFloorAt(position);
			}

			GameObject clone = UnityEngine.Object.Instantiate(template.gameObject);
			// The name carries the rounded coordinates, e.g. (3.2, -0.6) gives
			// AdofaiSeeTogether_Floor_3_-1, and its prefix marks it for IsOurRoomObject.
			clone.name = "AdofaiSeeTogether_Floor_"
				+ Mathf.RoundToInt(position.x)
				+ "_"
				+ Mathf.RoundToInt(position.y);
			clone.transform.SetParent(parent, true);
			clone.transform.position = new Vector3(Mathf.Round(position.x),
				Mathf.Round(position.y),
				0f);
			clone.SetActive(true);

			scrColorPlanet planet = clone.GetComponent<scrColorPlanet>();
			if (planet != null) {
				UnityEngine.Object.Destroy(planet);
			}

			scrFloor floor = clone.GetComponent<scrFloor>();
			if (floor != null) {
				if (floor.GetComponent<SeeTogetherStationFloor>() == null) {
					floor.gameObject.AddComponent<SeeTogetherStationFloor>();
				}
				floor.isLandable = true;
				floor.isportal = false;
				floor.levelnumber = Portal.None;
				floor.arguments = "";
				floor.usedCustomFloorIcon = false;
				floor.floorIcon = FloorIcon.None;
				if (floor.iconsprite != null) {
					floor.iconsprite.sprite = null;
					floor.iconsprite.gameObject.SetActive(false);
				}
				TintFloor(floor, color);
			}
			// The key is added even when the clone had no scrFloor, so the cell is not cloned
			// again.
			occupied.Add(key);
			return floor;
		}

		/// <summary>
		/// Scans every loaded scrFloor, inactive ones and those in other scenes included; the first
		/// within 0.1 units wins.
		/// </summary>
		private static scrFloor FindFloorAt(Vector2 position) {
			scrFloor[] floors = Resources.FindObjectsOfTypeAll<scrFloor>();
			for (int i = 0; i < floors.Length; i++) {
				if (floors[i] == null) continue;
				if (Vector2.Distance(floors[i].transform.position, position) < 0.1f) {
					return floors[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Alpha is forced to 1. The current and the legacy renderer both get the colour at sorting
		/// order 600. The top glow is a 25% blend toward white and the bottom glow a 20% blend
		/// toward black.
		/// </summary>
		private static void TintFloor(scrFloor floor, Color color) {
			color.a = 1f;
			if (floor.floorRenderer != null) {
				floor.floorRenderer.color = color;
				floor.floorRenderer.cachedColor = color;
				floor.floorRenderer.deselectedColor = color;
				floor.floorRenderer.sortingOrder = 600;
			}
			if (floor.legacyFloorSpriteRenderer != null) {
				floor.legacyFloorSpriteRenderer.color = color;
				floor.legacyFloorSpriteRenderer.sortingOrder = 600;
			}
			if (floor.topGlow != null) {
				floor.topGlow.gameObject.SetActive(true);
				floor.topGlow.color = Color.Lerp(color, Color.white, 0.25f);
			}
			if (floor.bottomGlow != null) {
				floor.bottomGlow.gameObject.SetActive(true);
				floor.bottomGlow.color = Color.Lerp(color, Color.black, 0.2f);
			}
		}

		/// <summary>
		/// The board is a one-unit square sprite scaled to 5.75 by 3.75 world units at sorting
		/// order 1100. Its unit BoxCollider2D is stretched to the same size by that scale. The text
		/// child undoes the scale so glyphs keep their proportions, draws at 1200 above the board,
		/// and starts with the no-room message.
		/// </summary>
		private void CreateBoard(Vector2 center) {
			GameObject board = new GameObject("AdofaiSeeTogether_Leaderboard");
			board.transform.SetParent(root.transform, true);
			board.transform.position = new Vector3(center.x, center.y, -0.16f);
			SpriteRenderer renderer = board.AddComponent<SpriteRenderer>();
			renderer.sprite = GetSquareSprite();
			renderer.color = new Color(0.035f, 0.055f, 0.075f, 0.97f);
			renderer.sortingOrder = 1100;
			board.transform.localScale = new Vector3(5.75f, 3.75f, 1f);
			BoxCollider2D collider = board.AddComponent<BoxCollider2D>();
			collider.size = Vector2.one;

			CreateBoardFrame(center);

			GameObject textObject = new GameObject("Leaderboard Text");
			textObject.transform.SetParent(board.transform, false);
			textObject.transform.localPosition = new Vector3(0f, 0f, -0.02f);
			textObject.transform.localScale = new Vector3(
				1f / 5.75f,
				1f / 3.75f,
				1f);
			boardText = textObject.AddComponent<TextMesh>();
			boardText.anchor = TextAnchor.MiddleCenter;
			boardText.alignment = TextAlignment.Center;
			boardText.characterSize = 0.055f;
			boardText.fontSize = 56;
			boardText.richText = true;
			boardText.color = Color.white;
			Font portalFont = FindPortalFont();
			if (portalFont != null) boardText.font = portalFont;
			MeshRenderer textRenderer = textObject.GetComponent<MeshRenderer>();
			if (textRenderer != null) {
				if (portalFont != null) textRenderer.sharedMaterial = portalFont.material;
				textRenderer.sortingOrder = 1200;
			}
			UpdateBoard(null, null, "");
		}

		/// <summary>
		/// The bars sit just outside the board's half-size of 2.875 by 1.875: cyan top and bottom
		/// bars at ±1.98 and red side bars at ±3.03. Four 0.52 corner squares alternate the two
		/// colours.
		/// </summary>
		private void CreateBoardFrame(Vector2 center) {
			Color cyan = new Color(0.12f, 0.88f, 1f, 0.96f);
			Color red = new Color(1f, 0.26f, 0.48f, 0.92f);
			CreateFramePiece("Top", center + Vector2.up * 1.98f,
				new Vector2(6.1f, 0.13f), cyan);
			CreateFramePiece("Bottom", center + Vector2.down * 1.98f,
				new Vector2(6.1f, 0.13f), cyan);
			CreateFramePiece("Left", center + Vector2.left * 3.03f,
				new Vector2(0.13f, 4.08f), red);
			CreateFramePiece("Right", center + Vector2.right * 3.03f,
				new Vector2(0.13f, 4.08f), red);
			CreateFramePiece("TopLeft", center + new Vector2(-2.83f, 1.78f),
				new Vector2(0.52f, 0.52f), cyan);
			CreateFramePiece("TopRight", center + new Vector2(2.83f, 1.78f),
				new Vector2(0.52f, 0.52f), red);
			CreateFramePiece("BottomLeft", center + new Vector2(-2.83f, -1.78f),
				new Vector2(0.52f, 0.52f), red);
			CreateFramePiece("BottomRight", center + new Vector2(2.83f, -1.78f),
				new Vector2(0.52f, 0.52f), cyan);
		}

		private void CreateFramePiece(string name, Vector2 position, Vector2 size,
			Color color) {
			// The square sprite is one world unit wide, so localScale equals the piece's size in
			// units.
			GameObject piece = new GameObject("AdofaiSeeTogether_BoardFrame_" + name);
			piece.transform.SetParent(root.transform, true);
			piece.transform.position = new Vector3(position.x, position.y, -0.18f);
			piece.transform.localScale = new Vector3(size.x, size.y, 1f);
			SpriteRenderer renderer = piece.AddComponent<SpriteRenderer>();
			renderer.sprite = GetSquareSprite();
			renderer.color = color;
			renderer.sortingOrder = 1110;
		}

		/// <summary>
		/// Creates a centred TextMesh under root at z -0.18, using the game font when one is found;
		/// the name prefix keeps it out of the continue-label sweep.
		/// </summary>
		private TextMesh AddWorldText(string value, Vector2 position, float characterSize,
			int fontSize, Color color, int sortingOrder) {
			GameObject container = new GameObject("AdofaiSeeTogether_Label");
			container.transform.SetParent(root.transform, true);
			container.transform.position = new Vector3(position.x, position.y, -0.18f);
			TextMesh text = container.AddComponent<TextMesh>();
			text.text = value;
			text.anchor = TextAnchor.MiddleCenter;
			text.alignment = TextAlignment.Center;
			text.characterSize = characterSize;
			text.fontSize = fontSize;
			text.color = color;
			Font font = FindPortalFont();
			if (font != null) text.font = font;
			MeshRenderer renderer = container.GetComponent<MeshRenderer>();
			if (renderer != null) {
				if (font != null) renderer.sharedMaterial = font.material;
				renderer.sortingOrder = sortingOrder;
			}
			return text;
		}

		/// <summary>
		/// Dark panel 3.35 by 0.76 units at sorting order 1390, just below the label's 1400.
		/// </summary>
		private SpriteRenderer CreatePortalLabelBacking(Vector2 position) {
			GameObject panel = new GameObject("AdofaiSeeTogether_PortalLabelBacking");
			panel.transform.SetParent(root.transform, true);
			panel.transform.position = new Vector3(position.x, position.y, -0.16f);
			panel.transform.localScale = new Vector3(3.35f, 0.76f, 1f);
			SpriteRenderer renderer = panel.AddComponent<SpriteRenderer>();
			renderer.sprite = GetSquareSprite();
			renderer.color = new Color(0.025f, 0.055f, 0.085f, 0.94f);
			renderer.sortingOrder = 1390;
			return renderer;
		}

		/// <summary>
		/// Reads the game's Latin font through reflection: the latinFont instance field of the
		/// RDConstants object held in its static internalData. If that fails or is null, it uses
		/// the font of a TextMesh not under root, preferring one whose text or name contains
		/// "online" or "create", else the first found. Returns null if none exists, and rescans all
		/// TextMeshes on each call.
		/// </summary>
		private static Font FindPortalFont() {
			try {
				Type constants = typeof(scrController).Assembly.GetType("RDConstants");
				FieldInfo dataField = constants == null ? null : constants.GetField(
					"internalData",
					BindingFlags.Public | BindingFlags.Static);
				object data = dataField == null ? null : dataField.GetValue(null);
				FieldInfo fontField = constants == null ? null : constants.GetField(
					"latinFont",
					BindingFlags.Public | BindingFlags.Instance);
				Font latinFont = fontField == null || data == null
					? null
					: fontField.GetValue(data) as Font;
				if (latinFont != null) return latinFont;
			}
			catch {
				// Fall through to the font already used by live level text.
			}

			TextMesh[] texts = Resources.FindObjectsOfTypeAll<TextMesh>();
			Font fallback = null;
			for (int i = 0; i < texts.Length; i++) {
				TextMesh text = texts[i];
				if (text == null || text.font == null
					|| IsOurRoomObject(text.transform)) continue;
				fallback = fallback ?? text.font;
				string identity = ((text.text ?? "") + " "
					+ (text.gameObject.name ?? "")).ToLowerInvariant();
				if (identity.Contains("online") || identity.Contains("create")) {
					return text.font;
				}
			}
			return fallback;
		}

		/// <summary>
		/// Builds and caches a 2x2 white texture as a sprite at 2 pixels per unit, giving a
		/// one-unit square pivoted at its centre. The board, frame and label backing all share it.
		/// </summary>
		private Sprite GetSquareSprite() {
			if (squareSprite != null) return squareSprite;
			Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			texture.name = "AdofaiSeeTogether_Square";
			texture.SetPixels(new[] {
				Color.white,
				Color.white,
				Color.white,
				Color.white
			});
			texture.Apply();
			squareSprite = Sprite.Create(texture,
				new Rect(0f, 0f, 2f, 2f),
				new Vector2(0.5f, 0.5f),
				2f);
			squareSprite.name = "AdofaiSeeTogether_Square";
			return squareSprite;
		}

		/// <summary>
		/// The Vector3 overload ignores z, so floor transforms and 2D positions produce the same
		/// key.
		/// </summary>
		private static string PositionKey(Vector3 position) {
			return Mathf.RoundToInt(position.x) + ":" + Mathf.RoundToInt(position.y);
		}

		private static string PositionKey(Vector2 position) {
			return Mathf.RoundToInt(position.x) + ":" + Mathf.RoundToInt(position.y);
		}
	}
}
