/*
 * Runs end-to-end co-op tests against real processes: the relay and two games, a host and a guest,
 * all on one free local port. They are observed only through console replies (Ask, AskUntil), the
 * text drawn on screen (Screen), keys typed, and files written in each game's folder. CoopRun is
 * an xUnit class fixture, so one live session is built once and shared by every test in CoopTests.
 * Tests that change it, such as the host's scene or the pinned card, put it back. Changes cross
 * the relay asynchronously, so results are polled with Until and AskUntil rather than asserted at
 * once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

/// <summary>
/// The relay, a host and a guest, as players start them. The guest joins while the host is still on
/// the main menu; then the host continues its save (fleece 2), and the guest plays the host's world.
/// </summary>
public sealed class CoopRun : IDisposable
{
    public readonly Relay Relay;
    public readonly Game Host, Guest;
    /// <summary>
    /// Snapshots taken during setup, since the waiting state and the arrival picker can only be
    /// seen once, before tests change the session.
    /// </summary>
    public readonly string GuestWhileWaiting, GuestOnArrival;

    public CoopRun()
    {
        // One port shared by the relay and both games.
        int port = RunningProgram.FreePort();
        Relay = new Relay(port);
        Host = Game.Player("host", "coop", port, "Hosty");
        // Joins while the host is still on the menu. AskUntil repeats :session until its reply
        // contains the given text.
        Guest = Game.Player("join", "coop", port, "Guesty");
        GuestWhileWaiting = Guest.AskUntil(":session", "waiting=Waiting for the host");
        // Writes a minimal save with fleece 2 into the host's slot 0 before "play 0" loads it. The
        // world-sharing test later checks that the guest received this file byte for byte and
        // reads 2 from it.
        string saves = Directory.CreateDirectory(Path.Combine(Host.Folder, "GameData", "saves")).FullName;
        File.WriteAllText(Path.Combine(saves, "slot_0.json"), "{\"PlayerVisualFleece\":2}");
        Host.Type("play 0");
        Guest.AskUntil(":session", "guestWorld=True");
        // Until polls the lambda until it returns non-null, here the guest's screen once the look
        // picker is drawn. The 10 is its limit and the last argument names what was awaited.
        GuestOnArrival = RunningProgram.Until(() => Guest.Screen() is string s && s.Contains("Choose your look") ? s : null, 10, "the guest's picker");
    }

    public void Dispose()
    {
        Guest.Dispose();
        Host.Dispose();
        Relay.Dispose();
    }
}

public class CoopTests : IClassFixture<CoopRun>
{
    readonly CoopRun run;

    public CoopTests(CoopRun run) { this.run = run; }

    [Fact]
    public void Connect_welcomes_the_host_and_the_guest()
    {
        // Reads the snapshot from setup, not the current state.
        Assert.Contains("status=Connected to the host welcomed=True", run.GuestWhileWaiting);
        Assert.Contains("status=Hosting your world welcomed=True", run.Host.Ask(":session"));
    }

    [Fact]
    public void Room_events_announce_joins_relay_notices_and_measure_the_ping()
    {
        run.Host.WaitFor("Guesty joined the cult");
        // A line typed into the relay console reaches both games as a notice.
        run.Relay.Type("Server restarts soon");
        run.Host.WaitFor("Server restarts soon");
        run.Guest.WaitFor("Server restarts soon");
        Assert.Matches(new Regex(@"ping=\d"), run.Guest.Ask(":session"));
    }

    [Fact]
    public void Player_state_moves_the_puppet_and_takes_it_down_in_another_scene()
    {
        // Moving the host must move the guest's puppet to the same spot. The host then leaves to
        // the menu, which removes the puppet, and plays slot 0 again so later tests find the host
        // back in its world.
        run.Host.Ask("PlayerFarming.Instance.transform.position = new Vector3(3, 1, 0)");
        run.Guest.AskUntil(":session", "pos=(3.00, 1.00, 0.00) anim=idle puppet=(3.00, 1.00, 0.00)");

        run.Host.Type("menu");
        run.Guest.AskUntil(":session", "puppet=none");
        run.Host.Type("play 0");
        run.Guest.AskUntil(":session", "puppet=(");
    }

    [Fact]
    public void World_sharing_gives_the_guest_the_hosts_save_as_slot_90()
    {
        Assert.Contains("waiting=Waiting for the host to load their world.", run.GuestWhileWaiting);
        Assert.Equal(File.ReadAllBytes(Path.Combine(run.Host.Folder, "GameData", "saves", "slot_0.json")),
            File.ReadAllBytes(Path.Combine(run.Guest.Folder, "GameData", "saves", "slot_90.json")));
        Assert.Contains("scene=Base Biome 1 slot=90 guestWorld=True", run.Guest.Ask(":session"));
        // The fleece value from the host's save, read in the guest, described as value and type.
        Assert.Equal("2  (Int32)", run.Guest.Ask("DataManager.Instance.PlayerVisualFleece").Trim());
    }

    [Fact]
    public void Guest_saves_write_nothing_in_the_hosts_world()
    {
        string saves = Path.Combine(run.Guest.Folder, "GameData", "saves");
        // Neither the plain save nor a save to a named slot adds a file, so slot_90 stays the only
        // one.
        run.Guest.Ask("SaveAndLoad.Save()");
        run.Guest.Ask("SaveAndLoad.Save(\"slot_5.json\")");
        Assert.Equal(new[] { "slot_90.json" }, Directory.GetFiles(saves).Select(Path.GetFileName));
    }

    [Fact]
    public void Look_picker_keeps_the_look_and_shows_it_on_the_other_side()
    {
        Assert.Contains("The Goat", run.GuestOnArrival);
        Assert.Contains("1 of 5.", run.GuestOnArrival);

        // F8 opens the picker only when the host is not already showing it.
        if (!run.Host.Screen().Contains("Choose your look")) run.Host.Type("F8");
        RunningProgram.Until(() => run.Host.Screen().Contains("Choose your look") ? "" : null, 10, "the host's picker");
        string before = run.Host.Ask("NebulaLamb.Looks.Chosen");
        // E changes the look. The new value is awaited until it differs from the one read before.
        run.Host.Type("E");
        string chosen = RunningProgram.Until(() => run.Host.Ask("NebulaLamb.Looks.Chosen") is string now && now != before ? now : null, 10, "a new look");
        run.Host.Type("F8");
        // The look's name is the text between the first pair of quotes in the reply for Chosen.
        string look = chosen.Split('"')[1];
        string config = Path.Combine(run.Host.Folder, "BepInEx", "config", "cc.garbedex.lamb.cfg");
        RunningProgram.Until(() => File.ReadAllText(config).Contains("Look = " + look) ? "" : null, 10, "the look in the config, host:\n" + run.Host.Output);
        Assert.Contains("You are playing as", run.Host.Screen());

        // After the skin is reapplied, the host's skin and the guest's puppet skin must both name
        // the chosen look.
        run.Host.Ask("PlayerFarming.Instance.SetSkin(false)");
        Assert.Contains(look + "/body", run.Host.Ask("PlayerFarming.Instance.Spine.Skeleton.Skin"));
        run.Guest.AskUntil("Resources.FindObjectsOfTypeAll<NebulaLamb.Puppet>()[0].spine.Skeleton.Skin", "[" + look + "/body]");
    }

    [Fact]
    public void Overlay_draws_the_stats_panel_name_tags_and_a_card_that_fades_unless_pinned()
    {
        run.Host.Type("F7");
        RunningProgram.Until(() => run.Host.Screen().Contains("Connection stats") ? "" : null, 10, "the stats panel");
        // The regex wants a screen line of leading spaces, a number of at least three digits whose
        // first is 4 to 9, a comma, and at its end the star and the host's name.
        RunningProgram.Until(() => Regex.IsMatch(run.Guest.Screen(), @"\n +[4-9]\d\d+,.* ★ Hosty\n") ? "" : null, 10, "a name tag over the host's puppet");

        // Inverted condition: it returns "" once the card's text is gone, so this waits for the
        // fade.
        RunningProgram.Until(() => run.Host.Screen().Contains("Nebula co-op") ? null : "", 20, "the status card to fade");
        run.Host.Type("F9");
        RunningProgram.Until(() => run.Host.Screen().Contains("a=1.00 Nebula co-op") ? "" : null, 10, "the pinned card");
        // The second F9 unpins the card again.
        run.Host.Type("F9");
    }

    [Fact]
    public void Metrics_add_a_row_every_five_seconds()
    {
        string folder = Path.Combine(run.Host.Folder, "BepInEx", "NebulaLamb");
        // Waits for a header and three rows, four lines in all. Single requires exactly one
        // metrics file in the folder.
        string[] rows = RunningProgram.Until(() => File.ReadAllLines(Directory.GetFiles(folder, "metrics-*.csv").Single()) is var lines && lines.Length >= 4 ? lines : null, 20, "three rows");
        Assert.StartsWith("time,role,room,players,scene,fps", rows[0]);
        // The room was given as "coop" but appears here as COOP.
        Assert.True(rows.Any(row => row.Contains(",Host,COOP,2,\"")), string.Join("\n", rows));
    }
}
