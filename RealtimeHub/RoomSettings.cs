/*
 * Resolves particle-system templates by object and material name, and moves room settings to and
 * from Steam lobby data. Settings pass through Normalize, which clamps every number and forces
 * fixed values for public lobbies. ApplyToLobby normalizes before writing string keys. FromLobby
 * parses those keys back with range limits, takes the player cap from the lobby's member limit,
 * then normalizes again. RoomListing and RoomPeer are plain holders for browsed rooms and
 * per-player remote state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Steamworks.Data;
namespace RealtimeHub {
internal static class ParticleTemplateResolver {
    private static readonly Dictionary<string, ParticleSystem> Cache = new Dictionary<string, ParticleSystem>();
    /// <summary>
    /// Starts far below zero so the first Resolve call always rescans, since unscaled time is never
    /// negative.
    /// </summary>
    private static float lastRefreshAt = -100f;
    public static ParticleSystem Resolve(string objectName, string materialName) {
        string key = MakeKey(objectName, materialName);
        ParticleSystem result;
        
        // Unity's overloaded null check also rejects cached systems whose objects were destroyed,
        // so they fall through to a rescan.
        if (Cache.TryGetValue(key, out result) && result != null) {
            return result;
        }
        // Rescans at most once per half second. Inside that window a miss returns whatever
        // TryGetValue left, which may be null or a destroyed entry.
        if (Time.unscaledTime - lastRefreshAt > 0.5f) {
            Refresh();
            Cache.TryGetValue(key, out result);
        }
        return result;
    }
    private static void Refresh() {
        lastRefreshAt = Time.unscaledTime;
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only active
        // scene objects.
        foreach (ParticleSystem system in Resources.FindObjectsOfTypeAll<ParticleSystem>()) {
            // Objects carrying this name prefix are never stored, so they cannot serve as
            // templates.
            if (system == null || system.gameObject.name.StartsWith("AST Remote Particle", StringComparison.Ordinal)) {
                continue;
            }
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            string materialName = renderer != null && renderer.sharedMaterial != null
                ? renderer.sharedMaterial.name ?? ""
                : "";
            string key = MakeKey(system.gameObject.name, materialName);
            ParticleSystem cached;
            // The first system found for a key is kept; it is replaced only after it has been
            // destroyed.
            if (!Cache.TryGetValue(key, out cached) || cached == null) {
                Cache[key] = system;
            }
        }
    }
    private static string MakeKey(string objectName, string materialName) {
        // Object "Hit" with material "Spark" gives the key "Hit\nSpark", and null parts become
        // empty.
        return (objectName ?? "") + "\n" + (materialName ?? "");
    }
}
internal sealed class RoomSettings {
    public string Name = "My ADOFAI Room";
    public string Description = "";
    public int MaxPlayers = 8;
    public RoomMode Mode = RoomMode.Standard;
    public bool FollowHostLevel;
    public bool DeathLink;
    public bool TileOccupancy;
    public TagMode TagMode = TagMode.Normal;
    public int RoundMinutes = 3;
    public int RandomTaggers = 1;
    public bool IsPublicLobby;
    public string PasswordHash = "";
    /// <summary>
    /// Every field is a value type or an immutable string, so the shallow copy can be edited
    /// without touching the original.
    /// </summary>
    public RoomSettings Clone() {
        return (RoomSettings)this.MemberwiseClone();
    }
    public void Normalize() {
        Name = CleanText(Name, 48, "My ADOFAI Room");
        Description = "";
        MaxPlayers = Mathf.Clamp(MaxPlayers, 1, 100);
        RoundMinutes = Mathf.Clamp(RoundMinutes, 1, 999);
        // The upper bound leaves at least one non-tagger. MaxPlayers 8 allows 1–7, and MaxPlayers
        // 1 gives Max(1, 0) = 1.
        RandomTaggers = Mathf.Clamp(RandomTaggers, 1, Mathf.Max(1, MaxPlayers - 1));
        PasswordHash = (PasswordHash ?? "").Trim();
        // A public lobby overrides the name, capacity and password whatever was set before.
        if (IsPublicLobby) {
            Name = "Lobby";
            Description = "";
            MaxPlayers = 100;
            PasswordHash = "";
        }
    }
    private static string CleanText(string value, int maximum, string fallback) {
        string result = (value ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (result.Length == 0) {
            result = fallback;
        }
        // Cuts after trimming, so a 60-character name keeps its first 48 characters.
        return result.Length > maximum ? result.Substring(0, maximum) : result;
    }
    public void ApplyToLobby(Lobby lobby) {
        // Normalizing first means only clamped values reach the lobby data.
        Normalize();
        lobby.SetData("ast_mod", "see-together");
        lobby.SetData("ast_protocol", "12");
        lobby.SetData("ast_name", Name);
        lobby.SetData("ast_desc", Description);
        lobby.SetData("ast_mode", ((int)Mode).ToString(CultureInfo.InvariantCulture));
        lobby.SetData("ast_follow", FollowHostLevel ? "1" : "0");
        lobby.SetData("ast_death", DeathLink ? "1" : "0");
        lobby.SetData("ast_tile", TileOccupancy ? "1" : "0");
        lobby.SetData("ast_tagmode", ((int)TagMode).ToString(CultureInfo.InvariantCulture));
        lobby.SetData("ast_minutes", RoundMinutes.ToString(CultureInfo.InvariantCulture));
        lobby.SetData("ast_taggers", RandomTaggers.ToString(CultureInfo.InvariantCulture));
        lobby.SetData("ast_lobby", IsPublicLobby ? "1" : "0");
        // The lock flag is derived from the hash, so the two keys always agree.
        lobby.SetData("ast_locked", PasswordHash.Length > 0 ? "1" : "0");
        lobby.SetData("ast_pass", PasswordHash);
    }
    public static RoomSettings FromLobby(Lobby lobby) {
        RoomSettings settings = new RoomSettings();
        settings.Name = lobby.GetData("ast_name");
        settings.Description = "";
        // Non-numeric or missing data falls back to 0, and a value such as 7 is clamped to 2.
        settings.Mode = (RoomMode)ReadInt(lobby.GetData("ast_mode"), 0, 0, 2);
        settings.FollowHostLevel = lobby.GetData("ast_follow") == "1";
        settings.DeathLink = lobby.GetData("ast_death") == "1";
        settings.TileOccupancy = lobby.GetData("ast_tile") == "1";
        settings.TagMode = (TagMode)ReadInt(lobby.GetData("ast_tagmode"), 0, 0, 2);
        settings.RoundMinutes = ReadInt(lobby.GetData("ast_minutes"), 3, 1, 999);
        // The loose 1–99 range is tightened by Normalize to MaxPlayers − 1, so MaxPlayers must be
        // set before the Normalize call.
        settings.RandomTaggers = ReadInt(lobby.GetData("ast_taggers"), 1, 1, 99);
        settings.IsPublicLobby = lobby.GetData("ast_lobby") == "1";
        settings.PasswordHash = lobby.GetData("ast_pass") ?? "";
        // Capacity comes from the lobby's member limit, not from a data key.
        settings.MaxPlayers = Mathf.Clamp(lobby.MaxMembers, 1, 100);
        settings.Normalize();
        return settings;
    }
    private static int ReadInt(string value, int fallback, int minimum, int maximum) {
        int parsed;
        // "abc" or null returns the fallback, and "5000" with a range of 1–999 returns 999.
        return int.TryParse(value, out parsed) ? Mathf.Clamp(parsed, minimum, maximum) : fallback;
    }
}
internal sealed class RoomListing {
    public Lobby Lobby;
    public RoomSettings Settings;
    public int Members;
    public bool IsVirtualLobby;
    public string PasswordInput = "";
}
internal sealed class RoomPeer {
    public ulong Id;
    public string Name;
    public float LastReceiveTime;
    public uint LastStateSequence;
    public uint LastAppearanceSequence;
    public RemoteSnapshot PreviousSnapshot;
    public RemoteSnapshot Snapshot;
    public bool HasPreviousSnapshot;
    public float SnapshotReceivedAt;
    /// <summary>
    /// Defaults to one snapshot per 1/120 s until received states give another interval.
    /// </summary>
    public float SnapshotInterval = 1f / 120f;
    public int StateSamples;
    public float StateRateWindowStartedAt;
    public bool StableRateReported;
    public int StateRateReports;
    public LocationState Location;
    public bool HasLocation;
    public PlanetAppearance RedAppearance;
    public PlanetAppearance BlueAppearance;
    public bool HasAppearance;
    public GhostPair Ghost = new GhostPair();
    public bool IsTagger;
    public bool Eliminated;
    public float GraceUntil;
    public int Score;
    /// <summary>
    /// Hiding and destroying both go to the ghost pair, the only owned visual object.
    /// </summary>
    public void Hide() {
        Ghost.Hide();
    }
    public void Destroy() {
        Ghost.Destroy();
    }
}
}
