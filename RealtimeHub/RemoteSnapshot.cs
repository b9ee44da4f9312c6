/*
 * Holds, as plain value types, what is known about another player's two planets: position, Z
 * rotation, scale, orbit direction and a layered appearance. RemoteSnapshot pairs the Red and Blue
 * planet states with Valid and InWorld flags.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RealtimeHub
{
    internal struct PlanetAppearance
    {
        public Color PlanetColor, TrailColor;
        public string BodyPath;
        public bool GlitterEnabled;
        public Color GlitterColor;
        public bool GalaxyRingEnabled;
        public int SkinMode, YinYangVariant;
        public VisualLayerState[] Layers;
        public LineLayerState[] LineLayers;
        public ParticleLayerState[] ParticleLayers;
    }

    internal struct PlanetState
    {
        public Vector3 Position;
        public float RotationZ;
        public Vector3 Scale;
        public bool OrbitIsClockwise;
        public PlanetAppearance Appearance;
        /// <summary>
        /// These arrays are references, so copying a PlanetState shares them rather than
        /// duplicating them.
        /// </summary>
        public LayerPose[] SpritePoses, ParticlePoses;
    }

    internal struct RemoteSnapshot
    {
        public bool Valid, InWorld;
        public PlanetState Red, Blue;
    }
}
