// The start: a stand-in for A Dance of Fire and Ice with Unity Mod Manager. It does
// the host's part and no more: starts Steam (stand-in), builds the hub scene, loads
// the mod through its Info.json as Unity Mod Manager does, runs frames in real time
// and reads the player's commands from standard input, one a line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityModManagerNet;

/// <summary>
/// A background thread puts each line of standard input on a queue. The main loop takes at most one
/// command a frame, and takes none until unscaled time reaches the point a wait command set. Each
/// frame advances time by the real seconds elapsed, capped at 0.1, then runs the world tick and the
/// mod's update, and sleeps out the rest of a 1/120 second frame. The screen and where replies are
/// printed only after that frame's GUI pass, and a GuiRecorder request still pending then is
/// reported as unanswered and cleared. Main returns 1 when the mod's entry method returns false,
/// and 0 after quit.
/// </summary>
internal static class Program
{
    private const float FrameSeconds = 1f / 120f;
    private static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
    private static UnityModManager.ModEntry modEntry;
    private static float resumeAt;
    private static bool quitting;
    private static bool showScreen;
    private static string showSpots;

    private static int Main(string[] args)
    {
        Console.WriteLine(SteamClient.IsValid
            ? "[Steam] Logged on as " + SteamClient.SteamId + "."
            : "[Steam] Steam is not running.");
        UnityModManager.UI.Create(true);
        GameWorld.BuildHub();
        if (!LoadMod(Path.Combine(AppContext.BaseDirectory, "Mods", "RealtimeHub")))
        {
            return 1;
        }
        Thread reader = new Thread(ReadCommands);
        reader.IsBackground = true;
        reader.Start();

        Stopwatch clock = Stopwatch.StartNew();
        double last = 0.0;
        while (!quitting)
        {
            double now = clock.Elapsed.TotalSeconds;
            float delta = (float)Math.Min(0.1, now - last);
            last = now;
            string command;
            if (Time.unscaledTime >= resumeAt && commands.TryDequeue(out command))
            {
                Run(command.Trim());
            }
            PlayerLoop.RunFrame(delta, Update);
            if (showScreen)
            {
                PrintScreen();
            }
            if (showSpots != null)
            {
                PrintSpots();
            }
            if (GuiRecorder.Pending)
            {
                Console.WriteLine("[ADOFAI] Nothing on the screen answers that.");
                GuiRecorder.ClearPending();
            }
            double sleep = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (sleep > 0.0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
        }
        return 0;
    }

    private static bool LoadMod(string folder)
    {
        using (JsonDocument info = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "Info.json"))))
        {
            string id = info.RootElement.GetProperty("Id").GetString();
            string assemblyName = info.RootElement.GetProperty("AssemblyName").GetString();
            string entryMethod = info.RootElement.GetProperty("EntryMethod").GetString();
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, assemblyName));
            int split = entryMethod.LastIndexOf('.');
            MethodInfo load = assembly.GetType(entryMethod.Substring(0, split), true)
                .GetMethod(entryMethod.Substring(split + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            modEntry = new UnityModManager.ModEntry(id);
            if (!(bool)load.Invoke(null, new object[] { modEntry }))
            {
                Console.WriteLine("[UnityModManager] " + id + " did not load.");
                return false;
            }
            return true;
        }
    }

    private static void Update()
    {
        GameWorld.Tick();
        if (modEntry.OnUpdate == null)
        {
            return;
        }
        try
        {
            modEntry.OnUpdate(modEntry, Time.unscaledDeltaTime);
        }
        catch (Exception exception)
        {
            Console.WriteLine("[UnityModManager] [Exception] " + exception);
        }
    }

    private static void ReadCommands()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            commands.Enqueue(line);
        }
    }

    private static void Run(string command)
    {
        int space = command.IndexOf(' ');
        string verb = space < 0 ? command : command.Substring(0, space);
        string rest = space < 0 ? "" : command.Substring(space + 1).Trim();
        scrController controller = scrController.instance;
        bool inLevel = ADOBase.lm != null && ADOBase.lm.isgameworld;
        switch (verb)
        {
            case "":
                break;
            case "key":
                KeyCode key;
                if (Enum.TryParse(rest, true, out key))
                {
                    Input.pressedThisFrame.Add(key);
                }
                else
                {
                    Console.WriteLine("[ADOFAI] Unknown key " + rest + ".");
                }
                break;
            case "click":
                int occurrence = 1;
                int mark = rest.LastIndexOf(" #", StringComparison.Ordinal);
                if (mark > 0 && int.TryParse(rest.Substring(mark + 2), out occurrence))
                {
                    rest = rest.Substring(0, mark);
                }
                GuiRecorder.QueueClick(rest, Math.Max(1, occurrence));
                break;
            case "type":
                int equals = rest.IndexOf(" = ", StringComparison.Ordinal);
                if (equals < 0)
                {
                    Console.WriteLine("[ADOFAI] Use: type <label> = <text>");
                    break;
                }
                GuiRecorder.QueueType(rest.Substring(0, equals), rest.Substring(equals + 3));
                break;
            case "step":
                scrFloor floor = FindFloor(rest);
                if (floor == null)
                {
                    Console.WriteLine("[ADOFAI] No floor " + rest + ".");
                }
                else if (!GameWorld.Step(floor))
                {
                    Console.WriteLine("[ADOFAI] The player can't move now.");
                }
                else
                {
                    Console.WriteLine("[ADOFAI] Stepped onto " + floor.name + ".");
                }
                break;
            case "enter":
                controller.EnterLevel(rest, false);
                Input.pressedThisFrame.Add(KeyCode.Return);
                Console.WriteLine("[ADOFAI] Entered " + rest + ".");
                break;
            case "hub":
                GameWorld.BuildHub();
                Console.WriteLine("[ADOFAI] Back in the hub.");
                break;
            case "die":
            case "win":
                if (!inLevel)
                {
                    Console.WriteLine("[ADOFAI] Not in a level.");
                }
                else if (verb == "die")
                {
                    controller.playerOne.Die(false, false, "", false);
                }
                else
                {
                    controller.currentState = States.Won;
                }
                break;
            case "screen":
                // Printed after this frame, so that it shows what the last command did.
                showScreen = true;
                break;
            case "where":
                if (rest.Length > 0)
                {
                    // Printed after this frame, as the screen is.
                    showSpots = rest;
                    break;
                }
                Console.WriteLine("[ADOFAI] scene=" + SceneManager.GetActiveScene().name + " state=" + controller.currentState +
                    " floor=" + (controller.currFloor != null ? controller.currFloor.name : "none") +
                    " red=" + controller.planetRed.transform.position + " blue=" + controller.planetBlue.transform.position);
                break;
            case "wait":
                float seconds;
                if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                {
                    resumeAt = Time.unscaledTime + seconds;
                }
                break;
            case "quit":
                if (modEntry.OnUnload != null)
                {
                    modEntry.OnUnload(modEntry);
                }
                Console.WriteLine("[ADOFAI] Quit.");
                quitting = true;
                break;
            default:
                Console.WriteLine("[ADOFAI] Unknown command " + verb + ".");
                break;
        }
    }

    private static void PrintScreen()
    {
        showScreen = false;
        Console.WriteLine("[ADOFAI] Screen:");
        for (int i = 0; i < GuiRecorder.lastPass.Count; i++)
        {
            Console.WriteLine("  " + GuiRecorder.lastPass[i]);
        }
        Console.WriteLine("[ADOFAI] End of screen.");
    }

    // Where that text was drawn on the screen, and where active objects of that name stand.
    private static void PrintSpots()
    {
        string found = "";
        for (int i = 0; i < GuiRecorder.lastSpots.Count; i++)
        {
            if (GuiRecorder.lastSpots[i].Key == showSpots)
            {
                Vector2 spot = GuiRecorder.lastSpots[i].Value;
                found += " @ " + Mathf.RoundToInt(spot.x) + "," + Mathf.RoundToInt(spot.y);
            }
        }
        GameObject[] objects = Resources.FindObjectsOfTypeAll<GameObject>();
        for (int i = 0; i < objects.Length; i++)
        {
            if (objects[i].name == showSpots && objects[i].activeInHierarchy)
            {
                found += " at " + objects[i].transform.position;
            }
        }
        Console.WriteLine("[ADOFAI] " + showSpots + (found.Length > 0 ? found : " is nowhere to be seen."));
        showSpots = null;
    }

    // A floor of the active scene, by name or by "x y" position.
    private static scrFloor FindFloor(string text)
    {
        string[] parts = text.Split(' ');
        float x = 0f;
        float y = 0f;
        bool byPosition = parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
            float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
        scrFloor[] floors = Resources.FindObjectsOfTypeAll<scrFloor>();
        for (int i = 0; i < floors.Length; i++)
        {
            if (!floors[i].gameObject.activeInHierarchy || floors[i].gameObject.scene != SceneManager.GetActiveScene())
            {
                continue;
            }
            if (byPosition ? Vector2.Distance(floors[i].transform.position, new Vector2(x, y)) < 0.5f : floors[i].name == text)
            {
                return floors[i];
            }
        }
        return null;
    }
}
