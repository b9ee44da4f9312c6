/*
 * Declares three sealed MonoBehaviour components with no fields or methods, so adding one to a
 * GameObject only tags it by type.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RealtimeHub
{
    public sealed class SeeTogetherStationFloor : MonoBehaviour
    {
    }

    public sealed class SeeTogetherPortalTile : MonoBehaviour
    {
    }

    public sealed class SeeTogetherRoomSettingsTile : MonoBehaviour
    {
    }
}
