// Stand-in for Unity Mod Manager (UnityModManager.dll): the mod entry with its logger
// and delegates, and the manager's window that the mod opens and closes by reflection.
using System;

namespace UnityModManagerNet
{
    public class UnityModManager
    {
        public class ModEntry
        {
            public readonly ModLogger Logger;
            public Action<ModEntry> OnGUI;
            public Action<ModEntry, float> OnUpdate;
            public Func<ModEntry, bool> OnUnload;

            internal ModEntry(string id)
            {
                Logger = new ModLogger(id);
            }

            public class ModLogger
            {
                private readonly string prefix;

                internal ModLogger(string id)
                {
                    prefix = "[" + id + "] ";
                }

                public void Log(string message)
                {
                    Console.WriteLine(prefix + message);
                }

                public void Warning(string message)
                {
                    Console.WriteLine(prefix + "[Warning] " + message);
                }

                public void Error(string message)
                {
                    Console.WriteLine(prefix + "[Error] " + message);
                }
            }
        }

        public class UI
        {
            private static UI mInstance;
            internal bool windowOpen;

            internal static UI Create(bool open)
            {
                mInstance = new UI();
                mInstance.windowOpen = open;
                return mInstance;
            }

            /// <summary>
            /// ToggleWindow in this stub only stores the flag and prints a console line, unlike
            /// Unity Mod Manager, whose UI actually shows or hides its window.
            /// </summary>
            public void ToggleWindow(bool open)
            {
                windowOpen = open;
                Console.WriteLine("[UnityModManager] Window " + (open ? "opened." : "closed."));
            }
        }
    }
}
