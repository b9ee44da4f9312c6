// Stand-in for the Unity engine (UnityEngine.dll): application settings, time, input,
// player preferences kept in a file, and the player loop that runs a frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Time, input and the GUI advance only when Program's loop calls PlayerLoop.RunFrame, and a
    /// key added to Input counts for that one frame. KeyCode has just four names here, with values
    /// unlike Unity's, where Return is 13.
    /// </summary>
    public enum KeyCode
    {
        None,
        Return,
        F9,
        F10
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        internal static string appIdentifier = "com.7thbeatgames.adanceoffireandice";

        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string identifier { get { return appIdentifier; } }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Time
    {
        internal static float now;
        internal static float delta;

        public static float unscaledTime { get { return now; } }
        public static float unscaledDeltaTime { get { return delta; } }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressedThisFrame = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return pressedThisFrame.Contains(key);
        }
    }

    // Kept in a tab-separated file; AST_PLAYERPREFS moves it.
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("AST_PLAYERPREFS");
                if (!string.IsNullOrEmpty(path))
                {
                    return path;
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "adofai-see-together", "playerprefs.txt");
            }
        }

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, string>();
                    if (File.Exists(FilePath))
                    {
                        string[] lines = File.ReadAllLines(FilePath);
                        for (int i = 0; i < lines.Length; i++)
                        {
                            int tab = lines[i].IndexOf('\t');
                            if (tab > 0)
                            {
                                values[lines[i].Substring(0, tab)] = lines[i].Substring(tab + 1);
                            }
                        }
                    }
                }
                return values;
            }
        }

        public static int GetInt(string key, int defaultValue)
        {
            string text;
            int value;
            return Values.TryGetValue(key, out text) && int.TryParse(text, out value) ? value : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            string text;
            return Values.TryGetValue(key, out text) ? text : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value.ToString();
        }

        public static void SetString(string key, string value)
        {
            // Tabs and line breaks become spaces so that the file keeps one entry per line; Unity
            // stores such a string as given.
            Values[key] = (value ?? "").Replace('\n', ' ').Replace('\t', ' ');
        }

        public static void DeleteKey(string key)
        {
            Values.Remove(key);
        }

        public static void Save()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> entry in Values)
            {
                lines.Add(entry.Key + "\t" + entry.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllLines(FilePath, lines.ToArray());
        }
    }

    // Runs one frame as Unity's player loop does: time advances, the host's update
    // runs, then LateUpdate and OnGUI of each live, enabled MonoBehaviour.
    internal static class PlayerLoop
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static void RunFrame(float deltaTime, Action update)
        {
            Time.delta = deltaTime;
            Time.now += deltaTime;
            if (update != null)
            {
                update();
            }
            CallOnBehaviours("LateUpdate");
            GuiRecorder.BeginPass();
            // OnGUI runs once a frame here, while Unity calls it once for each GUI event, several
            // times a frame.
            CallOnBehaviours("OnGUI");
            GuiRecorder.EndPass();
            Input.pressedThisFrame.Clear();
        }

        private static void CallOnBehaviours(string methodName)
        {
            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }
                MethodInfo method = behaviour.GetType().GetMethod(methodName, AnyInstance, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    method.Invoke(behaviour, null);
                }
                catch (TargetInvocationException exception)
                {
                    // Unity logs an exception thrown by a callback and goes on with the frame.
                    Console.WriteLine("[Unity] [Exception] " + exception.InnerException);
                }
            }
        }
    }
}
