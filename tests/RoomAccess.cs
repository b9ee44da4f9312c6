/*
 * Reaches RoomSystemController members by name through reflection, using one flag set that finds
 * public and non-public, instance and static members alike.
 */
using System.Collections.Generic;
using System.Reflection;
using RealtimeHub;

namespace Tests
{
    // The room controller's private members, for the in-process tests; a null room reaches static ones.
    internal static class RoomAccess
    {
        public const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public static object Invoke(RoomSystemController room, string name, params object[] arguments)
        {
            MethodInfo method = typeof(RoomSystemController).GetMethod(name, All);
            return method.Invoke(room, arguments);
        }

        public static T Get<T>(RoomSystemController room, string name)
        {
            // The cast throws InvalidCastException if the field's type isn't T, and it unboxes
            // value-type fields.
            return (T)typeof(RoomSystemController).GetField(name, All).GetValue(room);
        }

        public static void Set(RoomSystemController room, string name, object value)
        {
            typeof(RoomSystemController).GetField(name, All).SetValue(room, value);
        }

        public static Dictionary<ulong, RoomPeer> Peers(RoomSystemController room)
        {
            // The dictionary returned is the controller's own instance, so adding to it changes
            // the room's peers.
            return Get<Dictionary<ulong, RoomPeer>>(room, "peers");
        }
    }
}
