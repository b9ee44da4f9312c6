/*
 * Installs the mod with the real installer against a throwaway Steam library and checks the result
 * on disk. Each test gets a fresh temp root from the constructor, and Dispose deletes it.
 * MakeLibrary lays out the registry entry, the game folders and a Params.xml there. RunInstaller
 * then runs the installer under Mono in a virtual X display and answers its message box, and the
 * test compares the installed files with the payload beside the installer and reads Params.xml
 * back. The collection turns off parallel runs, so only one installer runs at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

[CollectionDefinition("Installer", DisableParallelization = true)]
public class InstallerCollection
{
}

// Runs AdofaiSeeTogetherInstaller.exe under Mono and xvfb-run against a fake Steam library in a temp folder.
[Collection("Installer")]
public class InstallerTests : IDisposable
{
    /// <summary>
    /// The installer's message box shows one of these two titles, and RunInstaller returns
    /// whichever one it saw.
    /// </summary>
    private const string SuccessTitle = "Installation complete";
    private const string ErrorTitle = "Adofai See Together";

    private readonly string root;
    private readonly string game;
    private readonly string manager;
    private readonly string exe;
    private readonly string payload;

    public InstallerTests()
    {
        root = Directory.CreateTempSubdirectory("installer-test-").FullName;
        game = Path.Combine(root, "steam", "steamapps", "common", "A Dance of Fire and Ice");
        // The UnityModManager folder inside the game's Managed folder; MakeLibrary may or may not
        // put UnityModManager.dll here.
        manager = Path.Combine(game, "A Dance of Fire and Ice_Data", "Managed", "UnityModManager");
        exe = FindInstaller();
        // The files the installer copies sit in a RealtimeHub folder next to the exe; the tests
        // compare installed files with these byte for byte.
        payload = Path.Combine(Path.GetDirectoryName(exe), "RealtimeHub");
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    [Fact]
    public void InstallCopiesPayloadAndEnablesMod()
    {
        MakeLibrary(true);

        Assert.Equal(SuccessTitle, RunInstaller());

        var installed = Path.Combine(game, "Mods", "RealtimeHub");
        AssertSameFile(Path.Combine(payload, "RealtimeHub.dll"), Path.Combine(installed, "RealtimeHub.dll"));
        AssertSameFile(Path.Combine(payload, "Info.json"), Path.Combine(installed, "Info.json"));
        var parameters = new XmlDocument();
        parameters.Load(Path.Combine(manager, "Params.xml"));
        // Params.xml starts with the hotkey None and the mod disabled, so these checks show that
        // the installer rewrote both.
        Assert.Equal("F10", parameters.SelectSingleNode("/Param/Hotkey/keyCode").InnerText);
        var mod = (XmlElement)parameters.SelectSingleNode("/Param/ModParams/Mod[@Id='RealtimeHub']");
        Assert.Equal("true", mod.GetAttribute("Enabled"));
    }

    [Fact]
    public void ReinstallMovesOldInstallToBackup()
    {
        MakeLibrary(true);
        Assert.Equal(SuccessTitle, RunInstaller());
        var installed = Path.Combine(game, "Mods", "RealtimeHub");
        // A file the payload lacks, marking the first install so that its move into the backup can
        // be seen.
        File.WriteAllText(Path.Combine(installed, "old.txt"), "first install");

        Assert.Equal(SuccessTitle, RunInstaller());

        // The second run moves the whole old folder aside and installs fresh. The backup then
        // holds old.txt and the first run's dll, and the live folder holds only the payload.
        var backups = Directory.GetDirectories(Path.Combine(game, "Mods"), "RealtimeHub.backup.*");
        Assert.Single(backups);
        // The backup's suffix is eight digits, a dash and six digits.
        Assert.Matches(@"RealtimeHub\.backup\.\d{8}-\d{6}$", backups[0]);
        Assert.Equal("first install", File.ReadAllText(Path.Combine(backups[0], "old.txt")));
        AssertSameFile(Path.Combine(payload, "RealtimeHub.dll"), Path.Combine(backups[0], "RealtimeHub.dll"));
        Assert.False(File.Exists(Path.Combine(installed, "old.txt")));
        AssertSameFile(Path.Combine(payload, "RealtimeHub.dll"), Path.Combine(installed, "RealtimeHub.dll"));
        AssertSameFile(Path.Combine(payload, "Info.json"), Path.Combine(installed, "Info.json"));
    }

    [Fact]
    public void MissingUnityModManagerShowsErrorAndWritesNothing()
    {
        MakeLibrary(false);
        // MakeLibrary writes Params.xml even without UnityModManager.dll, so its text can be
        // compared after the failed run.
        var paramsBefore = File.ReadAllText(Path.Combine(manager, "Params.xml"));

        Assert.Equal(ErrorTitle, RunInstaller());

        // When the installer stops with its error, no Mods folder may appear and Params.xml must
        // be unchanged.
        Assert.False(Directory.Exists(Path.Combine(game, "Mods")));
        Assert.Equal(paramsBefore, File.ReadAllText(Path.Combine(manager, "Params.xml")));
    }

    // The installer is built beside the tests by the ProjectReference, in the same configuration.
    private static string FindInstaller()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // For example, .../tests/bin/Release/net10.0 gives Release; the installer is then looked
        // for in its own bin folder, under the same configuration and net48.
        var configuration = output.Parent.Name;
        var repo = output;
        // Walks up to the folder that holds the Installer project.
        while (!Directory.Exists(Path.Combine(repo.FullName, "Installer")))
        {
            repo = repo.Parent;
        }
        return Path.Combine(repo.FullName, "Installer", "bin", configuration, "net48",
            "AdofaiSeeTogetherInstaller.exe");
    }

    private void MakeLibrary(bool withUnityModManager)
    {
        // Mono keeps the current user's registry as files under $HOME/.mono/registry, and
        // RunInstaller points HOME at root/home, so the installer reads SteamPath as the temp
        // steam folder.
        var registry = Path.Combine(root, "home", ".mono", "registry", "CurrentUser", "software", "valve", "steam");
        Directory.CreateDirectory(registry);
        var values = new XmlDocument();
        values.LoadXml("<values><value name=\"SteamPath\" type=\"string\"/></values>");
        values.DocumentElement.FirstChild.InnerText = Path.Combine(root, "steam");
        values.Save(Path.Combine(registry, "values.xml"));

        Directory.CreateDirectory(manager);
        // Puts Assembly-CSharp.dll in the Managed folder, one level above manager.
        File.WriteAllText(Path.Combine(manager, "..", "Assembly-CSharp.dll"), "game");
        if (withUnityModManager)
        {
            File.WriteAllText(Path.Combine(manager, "UnityModManager.dll"), "manager");
        }
        File.WriteAllText(Path.Combine(manager, "Params.xml"),
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Param>\n  <Hotkey>\n    <keyCode>None</keyCode>\n  </Hotkey>\n"
            + "  <ModParams>\n    <Mod Id=\"RealtimeHub\" Enabled=\"false\" />\n  </ModParams>\n</Param>\n");
    }

    // Starts the installer, waits for its message window, presses Enter on it and returns the window's title.
    private string RunInstaller()
    {
        // Mono runs in the background with its stdout sent to stderr, so stdout carries only the
        // window name. xdotool waits up to 60 s for a window with either title; if none appears,
        // the script kills mono and exits 1. Otherwise it presses Return on that window every
        // second until mono ends, and wait hands mono's exit code out as the script's.
        const string script =
            "mono \"$EXE\" >&2 & pid=$!\n"
            + "win=$(timeout 60 xdotool search --sync --name '^(Installation complete|Adofai See Together)$' | head -n 1)\n"
            + "if [ -z \"$win\" ]; then kill $pid; exit 1; fi\n"
            + "xdotool getwindowname \"$win\"\n"
            + "while kill -0 $pid 2>/dev/null; do xdotool key --window \"$win\" Return 2>/dev/null; sleep 1; done\n"
            + "wait $pid\n";
        var start = new ProcessStartInfo("xvfb-run")
        {
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // -a lets xvfb-run pick a free display number.
        foreach (var argument in new[] { "-a", "sh", "-c", script })
        {
            start.ArgumentList.Add(argument);
        }
        // HOME points Mono at the registry files written by MakeLibrary, and EXE is the path the
        // script passes to mono.
        start.Environment["HOME"] = Path.Combine(root, "home");
        start.Environment["EXE"] = exe;

        using (var process = Process.Start(start))
        {
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
            // process.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            // The 90 s limit leaves room for the script's own 60 s window search.
            if (!process.WaitForExit(90000))
            {
                process.Kill(true);
                Assert.Fail("the installer did not finish in 90 s");
            }
            // A nonzero exit means either that no window was found or that the installer failed;
            // stderr carries mono's output.
            Assert.True(process.ExitCode == 0, "exit " + process.ExitCode + ": " + error.Result);
            return output.Result.Trim();
        }
    }

    private static void AssertSameFile(string expected, string actual)
    {
        // Compares the full contents of the two files.
        Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(actual));
    }
}
