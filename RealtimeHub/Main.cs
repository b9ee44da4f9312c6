/*
 * Mod entry point that creates a persistent host object carrying the realtime client and the room
 * controller. It reads launch flags and the application identifier to choose which automated test
 * steps run, then registers the mod manager's GUI, update and unload callbacks. Each update ticks
 * the client, then the rooms, handles the F9/F10 local link toggles, and advances several one-shot
 * automated sequences. These wait for the level select scene, then start a local link, close or
 * open the mod manager window, enter a built-in level, start play with autoplay and save
 * screenshots to the temp folder. Unload shuts both components down and clears the shared fields.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityModManagerNet;

namespace RealtimeHub
{
    public static class Main
    {
        /// <summary>
        /// Set in Load and cleared in OnUnload; OnUpdate does nothing while this is null, so Load
        /// must run first.
        /// </summary>
        private static RealtimeHubClient client;
        private static RoomSystemController rooms;
        private static GameObject clientObject;
        /// <summary>
        /// Stays None unless a local host, test or join flag was passed at launch.
        /// </summary>
        private static LocalLinkRole autoLocalRole = LocalLinkRole.None;
        private static bool autoLocalTestStarted;
        private static bool autoLocalTestScreenshotSaved;
        /// <summary>
        /// Unscaled-time deadline for the single hub screenshot, set 8 seconds after the automatic
        /// local link starts.
        /// </summary>
        private static float autoLocalTestScreenshotAt;
        private static bool automaticLevelTestRequested;
        private static bool automaticLevelTestEntered;
        /// <summary>
        /// Caps the same-level screenshots at three.
        /// </summary>
        private static int automaticLevelTestScreenshotCount;
        /// <summary>
        /// Set only when the automatic local link starts, so without a local role flag it stays 0
        /// and level entry waits only on connection and scene.
        /// </summary>
        private static float automaticLevelTestEnterAt;
        private static float automaticLevelTestScreenshotAt;
        /// <summary>
        /// Latches true only after ToggleWindow succeeds, so closing is retried every frame in
        /// level select until then.
        /// </summary>
        private static bool automaticManagerWindowClosed;
        private static bool automaticManagerWindowCloseRequested;
        private static bool localTestManagerWindowOpened;
        private static bool localTestApplication;
        private static bool automaticLevelStartPressed;
        /// <summary>
        /// Zero means the start sequence has not been scheduled yet; the first qualifying frame
        /// sets it 2 seconds ahead.
        /// </summary>
        private static float automaticLevelReadyAt;
        private static Vector3 automaticRedBasePosition;
        private static Vector3 automaticBlueBasePosition;

        public static bool Load(UnityModManager.ModEntry modEntry)
        {
            clientObject = new GameObject("Realtime Hub Client");
            // Keeps the components alive across scene loads, so ticking continues while levels
            // load.
            UnityEngine.Object.DontDestroyOnLoad(clientObject);

            client = clientObject.AddComponent<RealtimeHubClient>();
            client.Initialize(modEntry.Logger);
            // The room controller is initialized with the client, so the client must be created
            // and initialized first.
            rooms = clientObject.AddComponent<RoomSystemController>();
            rooms.Initialize(client, modEntry.Logger);
            string[] arguments = Environment.GetCommandLineArgs();
            string applicationIdentifier = Application.identifier ?? "";
            // A case-insensitive exact match on any of three identifiers marks a local test app,
            // which later opens the mod manager window unless a close was requested.
            localTestApplication = string.Equals(applicationIdentifier, "com.adofai.see-together.local-player1", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(applicationIdentifier, "com.adofai.see-together.local-player2", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(applicationIdentifier, "com.adofai.see-together.local-player3", StringComparison.OrdinalIgnoreCase);
            automaticLevelTestRequested = Array.IndexOf(arguments, "--ast-auto-level-test") >= 0;
            // The auto level test flag implies a close request, as does any of the other listed
            // test flags.
            automaticManagerWindowCloseRequested = automaticLevelTestRequested ||
                                                   Array.IndexOf(arguments, "--ast-room-ui-test") >= 0 ||
                                                   Array.IndexOf(arguments, "--ast-room-evidence") >= 0 ||
                                                   Array.IndexOf(arguments, "--ast-room-tag-test") >= 0 ||
                                                   Array.IndexOf(arguments, "--ast-all-modes-test") >= 0;
            // Host and test flags both map to Player1; because this branch is checked first,
            // Player1 wins when a join flag is also present.
            if (Array.IndexOf(arguments, "--ast-local-host") >= 0 || Array.IndexOf(arguments, "--ast-local-test") >= 0)
            {
                autoLocalRole = LocalLinkRole.Player1;
            }
            else if (Array.IndexOf(arguments, "--ast-local-join") >= 0)
            {
                autoLocalRole = LocalLinkRole.Player2;
            }
            if (autoLocalRole != LocalLinkRole.None)
            {
                modEntry.Logger.Log("Automatic local " + autoLocalRole + " requested by launch flag.");
            }
            modEntry.OnGUI = OnGUI;
            modEntry.OnUpdate = OnUpdate;
            modEntry.OnUnload = OnUnload;
            modEntry.Logger.Log("Adofai See Together loaded.");
            return true;
        }

        private static void OnGUI(UnityModManager.ModEntry modEntry)
        {
        }

        private static void OnUpdate(UnityModManager.ModEntry modEntry, float deltaTime)
        {
            if (client == null)
            {
                return;
            }

            // The client ticks before the rooms, so the room controller sees client state already
            // updated this frame.
            client.Tick(deltaTime);
            if (rooms != null)
            {
                rooms.Tick(deltaTime);
            }

            // While the room controller reports a visual session, the F9 and F10 toggles are
            // ignored.
            bool visualSessionActive = rooms != null && rooms.VisualSessionActive;

            // F9 stops the link only if it is already local under Player1; otherwise it calls
            // StartLocalLink for Player1, including when linked under another role.
            if (!visualSessionActive && Input.GetKeyDown(KeyCode.F9))
            {
                if (client.LocalLinkMode && client.LocalRole == LocalLinkRole.Player1)
                {
                    client.StopLocalLink();
                }
                else
                {
                    client.StartLocalLink(LocalLinkRole.Player1);
                }
            }

            if (!visualSessionActive && Input.GetKeyDown(KeyCode.F10))
            {
                if (client.LocalLinkMode && client.LocalRole == LocalLinkRole.Player2)
                {
                    client.StopLocalLink();
                }
                else
                {
                    client.StartLocalLink(LocalLinkRole.Player2);
                }
            }

            // Runs once, after level select is active and both planets exist. For example, if this
            // fires at t=30, level entry is allowed from t=34 and the hub screenshot is due at
            // t=38.
            if (autoLocalRole != LocalLinkRole.None && !autoLocalTestStarted)
            {
                Scene activeScene = SceneManager.GetActiveScene();
                if (activeScene.name == "scnLevelSelect" && scrController.instance != null &&
                    scrController.instance.planetRed != null && scrController.instance.planetBlue != null)
                {
                    client.StartLocalLink(autoLocalRole);
                    autoLocalTestStarted = true;
                    autoLocalTestScreenshotAt = Time.unscaledTime + 8f;
                    automaticLevelTestEnterAt = Time.unscaledTime + 4f;
                    modEntry.Logger.Log("Automatic local " + autoLocalRole + " entered the hub.");
                }
            }

            // On failure TryCloseModManagerWindow returns false, so this retries every frame in
            // level select, logging a warning each time an exception occurs.
            if (automaticManagerWindowCloseRequested && !automaticManagerWindowClosed)
            {
                Scene activeScene = SceneManager.GetActiveScene();
                if (activeScene.name == "scnLevelSelect")
                {
                    automaticManagerWindowClosed = TryCloseModManagerWindow(modEntry);
                }
            }

            // Skipped when a close was requested, so a test run never both opens and closes the
            // window.
            if (localTestApplication && !automaticManagerWindowCloseRequested && !localTestManagerWindowOpened)
            {
                Scene activeScene = SceneManager.GetActiveScene();
                if (activeScene.name == "scnLevelSelect")
                {
                    localTestManagerWindowOpened = TryOpenModManagerWindow(modEntry);
                }
            }

            // Also requires a live connection; the entered flag is set before EnterLevel so the
            // call happens only once.
            if (automaticLevelTestRequested && !automaticLevelTestEntered && client.Connected)
            {
                Scene activeScene = SceneManager.GetActiveScene();
                if (activeScene.name == "scnLevelSelect" && Time.unscaledTime >= automaticLevelTestEnterAt && scrController.instance != null)
                {
                    automaticLevelTestEntered = true;
                    // The first same-level screenshot is due 9 seconds after entry.
                    automaticLevelTestScreenshotAt = Time.unscaledTime + 9f;
                    modEntry.Logger.Log("Automatic same-level test entering built-in level 2-X.");
                    scrController.instance.EnterLevel("2-X", false);
                }
            }

            // Waits until the level is loaded as a game world with more than one floor.
            if (automaticLevelTestRequested && automaticLevelTestEntered && ADOBase.lm != null && ADOBase.lm.isgameworld &&
                ADOBase.lm.listFloors != null && ADOBase.lm.listFloors.Count > 1 && scrController.instance != null)
            {
                scrController controller = scrController.instance;
                scrPlanet chosenPlanet = controller.chosenPlanet;
                scrPlayer controlledPlayer = controller.playerOne;
                if (chosenPlanet != null && controlledPlayer != null)
                {
                    // A small state machine. The first frame schedules a deadline. At the
                    // deadline, either the native Start state is initialized and 0.75 seconds more
                    // is awaited, or the start is marked pressed, autoplay is turned on if off,
                    // and levelWasSkipped is set.
                    if (automaticLevelReadyAt <= 0f)
                    {
                        automaticLevelReadyAt = Time.unscaledTime + 2f;
                    }
                    else if (!automaticLevelStartPressed && Time.unscaledTime >= automaticLevelReadyAt)
                    {
                        if (controller.currentState == States.None)
                        {
                            controller.ChangeToStartState();
                            automaticLevelReadyAt = Time.unscaledTime + 0.75f;
                            modEntry.Logger.Log("Automatic same-level test initialized the native Start state.");
                            // Returning ends this frame's update early, so the screenshot checks
                            // below wait until the next frame.
                            return;
                        }

                        automaticLevelStartPressed = true;
                        // ToggleAutoplay flips the setting, so it is called only when autoplay is
                        // currently off.
                        if (!controlledPlayer.auto && scrUIController.instance != null)
                        {
                            scrUIController.instance.ToggleAutoplay();
                        }
                        controller.levelWasSkipped = true;
                        modEntry.Logger.Log("Automatic same-level test signaled native gameplay start: state=" +
                            controller.currentState + ", autoplay=" + controlledPlayer.auto + ".");
                    }
                    else if (automaticLevelStartPressed && controller.levelWasSkipped &&
                        controller.currentState != States.Start)
                    {
                        controller.levelWasSkipped = false;
                    }
                }
            }

            // Screenshots follow at 5-second steps. With entry at t=34 they are taken at t=43, 48
            // and 53, numbered 1 to 3.
            if (automaticLevelTestRequested && automaticLevelTestEntered && automaticLevelTestScreenshotCount < 3 && Time.unscaledTime >= automaticLevelTestScreenshotAt)
            {
                // Any role other than Player1, including None, is labelled player2 in the file
                // name.
                string localRole = autoLocalRole == LocalLinkRole.Player1 ? "player1" : "player2";
                string screenshotPath = Path.Combine(Path.GetTempPath(), "adofai-see-together-" + localRole + "-same-level-" + (automaticLevelTestScreenshotCount + 1) + ".png");
                ScreenCapture.CaptureScreenshot(screenshotPath);
                automaticLevelTestScreenshotCount++;
                automaticLevelTestScreenshotAt = Time.unscaledTime + 5f;
                modEntry.Logger.Log("Automatic same-level screenshot: " + screenshotPath);
            }

            // Taken once; the saved flag blocks repeats even though the deadline stays in the
            // past.
            if (autoLocalTestStarted && !autoLocalTestScreenshotSaved && Time.unscaledTime >= autoLocalTestScreenshotAt)
            {
                string localRole = autoLocalRole == LocalLinkRole.Player1 ? "player1" : "player2";
                string screenshotPath = Path.Combine(Path.GetTempPath(), "adofai-see-together-" + localRole + ".png");
                ScreenCapture.CaptureScreenshot(screenshotPath);
                autoLocalTestScreenshotSaved = true;
                modEntry.Logger.Log("Automatic local test screenshot: " + screenshotPath);
            }
        }

        /// <summary>
        /// Uses reflection to reach the mod manager's nested UI type, its non-public static
        /// mInstance field and its public ToggleWindow(bool) method. It returns false when any of
        /// these is missing, so the caller retries on a later frame; exceptions are logged as
        /// warnings and also yield false.
        /// </summary>
        private static bool TryCloseModManagerWindow(UnityModManager.ModEntry modEntry)
        {
            try
            {
                const BindingFlags publicStatic = BindingFlags.Public | BindingFlags.Static;
                const BindingFlags publicInstance = BindingFlags.Public | BindingFlags.Instance;
                Type uiType = typeof(UnityModManager).GetNestedType("UI", publicStatic);
                FieldInfo instanceField = uiType != null
                    ? uiType.GetField("mInstance", BindingFlags.Static | BindingFlags.NonPublic)
                    : null;
                object instance = instanceField != null ? instanceField.GetValue(null) : null;
                MethodInfo toggleWindow = uiType != null
                    ? uiType.GetMethod("ToggleWindow", publicInstance, null, new Type[] { typeof(bool) }, null)
                    : null;
                if (instance == null || toggleWindow == null)
                {
                    return false;
                }

                toggleWindow.Invoke(instance, new object[] { false });
                modEntry.Logger.Log("Automatic local test closed the Mod Manager window.");
                return true;
            }
            catch (Exception exception)
            {
                modEntry.Logger.Warning("Could not close the Mod Manager test window: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Does the same reflection lookup as TryCloseModManagerWindow but passes true to
        /// ToggleWindow, with the same retry-on-false contract.
        /// </summary>
        private static bool TryOpenModManagerWindow(UnityModManager.ModEntry modEntry)
        {
            try
            {
                const BindingFlags publicStatic = BindingFlags.Public | BindingFlags.Static;
                const BindingFlags publicInstance = BindingFlags.Public | BindingFlags.Instance;
                Type uiType = typeof(UnityModManager).GetNestedType("UI", publicStatic);
                FieldInfo instanceField = uiType != null
                    ? uiType.GetField("mInstance", BindingFlags.Static | BindingFlags.NonPublic)
                    : null;
                object instance = instanceField != null ? instanceField.GetValue(null) : null;
                MethodInfo toggleWindow = uiType != null
                    ? uiType.GetMethod("ToggleWindow", publicInstance, null, new Type[] { typeof(bool) }, null)
                    : null;
                if (instance == null || toggleWindow == null)
                {
                    return false;
                }

                toggleWindow.Invoke(instance, new object[] { true });
                modEntry.Logger.Log("Opened the Mod Manager window for the local test app.");
                return true;
            }
            catch (Exception exception)
            {
                modEntry.Logger.Warning("Could not open the Mod Manager test window: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Shuts down the client, then the rooms, and then destroys the host object. It nulls every
        /// reference so that a later OnUpdate returns at its first check.
        /// </summary>
        private static bool OnUnload(UnityModManager.ModEntry modEntry)
        {
            if (client != null)
            {
                client.Shutdown();
            }
            if (rooms != null)
            {
                rooms.Shutdown();
            }
            if (clientObject != null)
            {
                UnityEngine.Object.Destroy(clientObject);
            }
            // Clearing the references lets a later Load start with fresh components.
            client = null;
            rooms = null;
            clientObject = null;
            return true;
        }
    }
}
