/*
 * End-to-end tests that start the example, and sometimes the relay stub, as processes and check
 * their output and developer console answers. Each test picks free ports and folders of its own.
 * The tests with two players share one relay and room, so the host and guest meet through it.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

/// <summary>The jobs that one example shows by itself, and the relay's ups and downs.</summary>
public class JobTests
{
    [Fact]
    public void Load_makes_the_root_starts_the_console_and_session_and_applies_the_patches()
    {
        // No relay is started on this port, so the test checks only what loading does by itself.
        int relay = RunningProgram.FreePort();
        using var game = new Game(Game.NewFolder(), "--nebula-role=host", "--nebula-room=load", "--nebula-server=127.0.0.1:" + relay,
            "--nebula-console-port=" + RunningProgram.FreePort(), "--nebula-name=Ann");
        Assert.Contains("Nebula Lamb 0.1.0 loaded, role=Host, server=127.0.0.1:" + relay + ", room=LOAD, name=Ann", game.Output);
        Assert.Contains("NebulaLamb active=True", game.Ask(":find NebulaLamb"));
        Assert.StartsWith("role=Host room=LOAD", game.Ask(":session"));
        // The console evaluates this expression inside the game, so the answer lists the methods
        // Harmony has patched there.
        string patched = game.Ask("HarmonyLib.Harmony.GetAllPatchedMethods()");
        foreach (string method in new[] { "Save()", "Save(System.String)", "SaveMetaData", "Saving", "MakeBaseGameBackUpSave", "SetSkin", "ApplySettings" })
            Assert.Contains(method, patched);
    }

    [Fact]
    public void Settings_take_the_command_line_over_the_config_file()
    {
        static string Configured()
        {
            string folder = Game.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "cc.garbedex.lamb.cfg"),
                "[Network]\nServer = 127.0.0.1:1\nRoom = cfg-room\nPlayerName = Configured\nRole = Join\n[Developer]\nConsolePort = 0\n");
            return folder;
        }
        int relay = RunningProgram.FreePort();
        // Command-line values win over the config file: HOST becomes Host, and the room " pug-7 "
        // is trimmed and upper-cased to PUG-7.
        using (var game = new Game(Configured(), "--nebula-role=HOST", "--nebula-room= pug-7 ", "--nebula-server=localhost:" + relay,
            "--nebula-console-port=" + RunningProgram.FreePort(), "--nebula-name=Forced"))
        {
            Assert.Contains("role=Host, server=localhost:" + relay + ", room=PUG-7, name=Forced", game.Output);
            Assert.Contains("\"localhost\"", game.Ask("NebulaLamb.Plugin.Settings.ServerHost"));
            // Console answers show a value, two spaces, and its type in parentheses.
            Assert.Contains(relay + "  (Int32)", game.Ask("NebulaLamb.Plugin.Settings.ServerPort"));
        }
        // With no role, room or server on the command line, these come from the config file, and
        // off leaves the console closed.
        using var plain = new Game(Configured(), "--nebula-console-port=off", "--nebula-name=Forced");
        Assert.Contains("role=Join, server=127.0.0.1:1, room=CFG-ROOM, name=Configured", plain.Output);
        Assert.DoesNotContain("Debug console listening", plain.Output);
        using var bare = new Game(Game.NewFolder(), "--nebula-host", "--nebula-console-port=off");
        Assert.Contains("loaded, role=Host,", bare.Output);
    }

    [Fact]
    public void Connect_shows_a_missing_room_a_rejection_and_a_lost_relay_then_backs_off()
    {
        int port = RunningProgram.FreePort();
        // Before any relay runs, an empty room code gives its own status instead of a connection
        // error.
        using (var lonely = Game.Player("host", "", port, "Nobody"))
            lonely.AskUntil(":session", "status=No room code. Start the game from the Nebula launcher.");

        // The relay is not in a using block because the test stops it itself to make the game lose
        // it.
        var relay = new Relay(port);
        using var game = Game.Player("host", "lost", port, "Ann");
        game.AskUntil(":session", "status=Hosting your world welcomed=True");
        using (var second = Game.Player("host", "lost", port, "Bo"))
            second.AskUntil(":session", "status=Room LOST already has a host. welcomed=False");
        relay.Dispose();
        // The retry messages show the delay doubling from 3 s to 6 s after the relay is gone.
        game.AskUntil(":session", "status=Can't reach Nebula: ");
        game.WaitFor("retrying in 3s");
        game.WaitFor("retrying in 6s", 10);
    }

    [Fact]
    public void Host_leaving_closes_the_room_and_the_guest_is_welcomed_again_when_it_is_back()
    {
        int port = RunningProgram.FreePort();
        using var relay = new Relay(port);
        // The host is disposed by hand midway, so it is not in a using block.
        var host = Game.Player("host", "again", port, "Hosty");
        host.Type("play 0");
        using var guest = Game.Player("join", "again", port, "Guesty");
        // The guest waits until its session shows a puppet entry before the host leaves.
        guest.AskUntil(":session", "puppet=(");
        host.Quit();
        host.Dispose();
        guest.WaitFor("The host closed room AGAIN.");
        // Once the room is closed, the guest's session no longer lists peer 1.
        Assert.DoesNotContain("peer 1", guest.AskUntil(":session", "welcomed=False"));
        guest.WaitFor("retrying in 3s");

        using var back = Game.Player("host", "again", port, "Hosty");
        guest.AskUntil(":session", "welcomed=True", 20);
        // Two welcome lines show the guest joined twice, once for each host.
        Assert.Equal(2, Regex.Matches(guest.Output, "Welcome: id=").Count);
    }

    [Fact]
    public void Guest_copy_of_the_world_is_deleted_at_start_and_at_quit()
    {
        string folder = Game.NewFolder();
        string saves = Directory.CreateDirectory(Path.Combine(folder, "GameData", "saves")).FullName;
        // The slot 90 files play a guest copy left from an earlier run, while slot 0 is an own
        // save that must survive.
        foreach (string file in new[] { "slot_90.json", "meta_90.json", "slot_0.json" }) File.WriteAllText(Path.Combine(saves, file), "{}");
        using var game = new Game(folder, "--nebula-role=join", "--nebula-room=gone", "--nebula-server=127.0.0.1:" + RunningProgram.FreePort(), "--nebula-console-port=" + RunningProgram.FreePort());
        Assert.Equal(new[] { Path.Combine(saves, "slot_0.json") }, Directory.GetFiles(saves));
        // A fresh slot_90.json shows that quitting deletes it again, not only the start.
        File.WriteAllText(Path.Combine(saves, "slot_90.json"), "{}");
        game.Quit();
        Assert.Equal(new[] { Path.Combine(saves, "slot_0.json") }, Directory.GetFiles(saves));
    }

    [Fact]
    public void Running_in_the_background_is_kept_each_second_and_after_the_games_settings()
    {
        using var game = new Game(Game.NewFolder(), "--nebula-console-port=" + RunningProgram.FreePort());
        // Calling the game's own ApplySettings checks that running in the background stays on
        // after it.
        game.Ask("SettingsManager.ApplySettings()");
        Assert.Contains("True", game.Ask("Application.runInBackground"));
        game.Ask("Application.runInBackground = false");
        game.AskUntil("Application.runInBackground", "True", 3);
    }

    [Fact]
    public void Developer_console_answers_commands_and_expressions()
    {
        int port = RunningProgram.FreePort();
        using var game = new Game(Game.NewFolder(), "--nebula-console-port=" + port);
        game.Type("play 3");
        // Loading slot 3 makes Base Biome 1 the active scene, which the later checks inspect.
        Assert.Contains("active: Base Biome 1", game.AskUntil(":scenes", "Base Biome 1 loaded=True roots=2"));
        Assert.Contains("Player active=True id=", game.Ask(":find Player"));
        Assert.Contains("PlayerFarming enabled=True", game.Ask(":components PlayerFarming.Instance"));
        Assert.Equal("Spine active=True", game.Ask(":children PlayerFarming.Instance").Trim());
        Assert.Contains("[Log] Slot 3 is empty; started a new game", game.Ask(":log 5 slot 3"));
        Assert.Equal("(0.00, 0.00, 0.00)  (Vector3)", game.Ask("PlayerFarming.Instance.transform.position").Trim());
        // $p keeps its value between connections, so the next line can assign through it.
        game.Ask("$p = PlayerFarming.Instance.transform");
        game.Ask("$p.position = new Vector3(1, 2, 3)");
        Assert.Contains("(1.00, 2.00, 3.00)", game.Ask("PlayerFarming.Instance.transform.position"));
        Assert.StartsWith("error: MissingMemberException", game.Ask("PlayerFarming.Instance.nothing"));
        // An HTTP request line makes the console close without an answer.
        Assert.Throws<IOException>(() => game.Ask("GET / HTTP/1.1"));

        // A zero linger time resets the connection on close while the console is still running the
        // Sleep. The later :scenes then checks that the console still answers.
        using (var leaving = new TcpClient("127.0.0.1", port) { LingerState = new LingerOption(true, 0) })
        {
            leaving.GetStream().Write(Encoding.UTF8.GetBytes("System.Threading.Thread.Sleep(300)\n"));
            Thread.Sleep(100);
        }
        Thread.Sleep(500);
        Assert.Contains("active: Base Biome 1", game.Ask(":scenes"));
    }
}
