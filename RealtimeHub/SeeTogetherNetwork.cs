/*
 * Defines the shared vocabulary for room networking: byte-backed enums for locations, room and tag
 * modes and packet kinds, plus value structs that store layer poses and line and particle layer
 * settings as relative position, Z rotation and scale.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RealtimeHub
{
    /// <summary>
    /// Backed by byte so a location kind fits in one byte; Unknown is 0 and so is the default
    /// value.
    /// </summary>
    internal enum PlayerLocationKind : byte
    {
        Unknown,
        Hub,
        Level,
        Calibration,
        OnlineBrowser,
        OnlineLevel,
        Other
    }

    internal struct LayerPose
    {
        /// <summary>
        /// PathId names the layer by number, while the line and particle layer structs below carry
        /// a Path string instead.
        /// </summary>
        public uint PathId;
        public Vector3 RelativePosition;
        public float RelativeRotationZ;
        public Vector3 RelativeScale;
        public Color Color;
        public Color MaterialColor;
    }


    internal struct LineLayerState
    {
        public string Path;
        public Vector3 RelativePosition;
        public float RelativeRotationZ;
        public Vector3 RelativeScale;
        public Color StartColor, EndColor;
        public float StartWidth, EndWidth;
        public int SortingLayerId, SortingOrder;
    }


    internal struct ParticleLayerState
    {
        public string Path;
        public string ObjectName;
        public string MaterialName;
        public Vector3 RelativePosition;
        public float RelativeRotationZ;
        public Vector3 RelativeScale;
        public Color ColorMin, ColorMax;
        public bool Loop;
        public int MaxParticles;
        /// <summary>
        /// Kept as a plain int, not an enum, so no range check applies to it here.
        /// </summary>
        public int SimulationSpace;
        public float StartLifetimeMin, StartLifetimeMax;
        public float StartSpeedMin, StartSpeedMax;
        public float StartSizeMin, StartSizeMax;
        public bool EmissionEnabled;
        public float RateOverTimeMin, RateOverTimeMax, RateOverDistanceMin, RateOverDistanceMax;
        public bool ShapeEnabled;
        public float ShapeRadius;
        public int SortingLayerId, SortingOrder;
    }


    internal enum RoomMode : byte
    {
        Standard,
        Competitive,
        Tag
    }

    internal enum TagMode : byte
    {
        Normal,
        Infection,
        Elimination
    }

    /// <summary>
    /// Unlike the other enums here, RoomScreen keeps the default int backing type.
    /// </summary>
    internal enum RoomScreen
    {
        Closed,
        Name,
        Browser,
        Ready,
        Settings,
        TagSetup
    }

    /// <summary>
    /// Members are numbered from 1 explicitly, so a zero byte, which is also
    /// default(RoomPacketType), matches no packet type.
    /// </summary>
    internal enum RoomPacketType : byte
    {
        Hello = 1,
        State = 2,
        Appearance = 3,
        Leave = 4,
        Rules = 5,
        Death = 6,
        FollowLevel = 7,
        ScoreClaim = 8,
        TagState = 9,
        SessionStart = 10,
        SessionEnd = 11,
        KickMember = 12,
        TransferHost = 13
    }

    /// <summary>
    /// Public while the rest of these types are internal; None is 0 and the default.
    /// </summary>
    public enum LocalLinkRole { None, Player1, Player2, Player3 }

    internal struct LocationState
    {
        public PlayerLocationKind Kind;
        public string Id, DisplayName;
        public Vector3 HubPortalPosition;
        public bool SupportsTogether;
    }
}
