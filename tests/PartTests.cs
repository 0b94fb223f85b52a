/*
 * Unit tests that call the plug-in's types directly in this process: the frame builder and parser,
 * chunked world downloads, the guest world files, settings parsing, skin choice, the log buffer,
 * and the ping and rate metrics. Classes in the in process collection change shared statics such
 * as the current folder and Plugin.Settings, so they run one at a time and reset what they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using NebulaLamb;
using Spine.Unity;
using UnityEngine;
using Xunit;

namespace Tests;

public class WireTests
{
    [Fact]
    public void A_frame_reads_back_what_was_written_after_its_length()
    {
        // The values follow the 7 and the GameState type. Text(null) is written as empty text, and
        // Raw takes two bytes from index 1, that is 8 and 7.
        byte[] frame = FrameBuilder.ToPeers(7, Wire.GameState).U16(513).U32(70000).U64(1UL << 40).F32(1.5f)
            .Text("héllo").Text(null).Raw(new byte[] { 9, 8, 7 }, 1, 2).Build();
        // The four leading bytes hold the length of the rest of the frame.
        Assert.Equal(frame.Length - 4, BitConverter.ToInt32(frame, 0));
        var parser = new FrameParser(frame.Skip(4).ToArray(), 1);
        Assert.Equal(new object[] { (byte)7, Wire.GameState, (ushort)513, 70000u, 1UL << 40, 1.5f, "héllo", "" },
            new object[] { parser.U8(), parser.U8(), parser.U16(), parser.U32(), parser.U64(), parser.F32(), parser.Text(), parser.Text() });
        Assert.Equal(new byte[] { 8, 7 }, parser.Rest());
        Assert.Throws<EndOfStreamException>(() => parser.U8());
    }

    [Fact]
    public void A_short_or_lying_frame_throws_instead_of_reading_past_its_end()
    {
        var shortFrame = new FrameParser(new byte[] { 1, 2, 3 });
        Assert.Throws<EndOfStreamException>(() => shortFrame.U32());
        Assert.Equal(3, shortFrame.Remaining);

        var lying = new FrameParser(new byte[] { 10, 0, (byte)'a', (byte)'b' });
        // The length field declares more text than the two bytes that follow, so Text throws
        // instead of reading past the end.
        Assert.Throws<EndOfStreamException>(() => lying.Text());
    }

    [Fact]
    public void Text_longer_than_its_length_field_is_cut_to_65535_bytes()
    {
        byte[] frame = new FrameBuilder(Wire.Notice).Text(new string('x', 70000)).Build();
        // 65535 is the largest value a two-byte length can hold, so 70000 single-byte characters
        // come back as 65535.
        Assert.Equal(65535, new FrameParser(frame.Skip(4).ToArray(), 1).Text().Length);
    }
}

public class WorldDownloadTests
{
    static WorldDownload Begun(int total = 5, int chunks = 3)
    {
        var download = new WorldDownload();
        download.Begin(4, total, chunks, "Base Biome 1");
        return download;
    }

    [Fact]
    public void Chunks_in_any_order_assemble_once_each_is_in()
    {
        WorldDownload download = Begun();
        Assert.False(download.Add(4, 2, new byte[] { 5 }));
        Assert.False(download.Add(4, 0, new byte[] { 1, 2 }));
        // Two of three chunks in gives a progress of 2/3, whatever their order.
        Assert.Equal(2f / 3f, download.Progress);
        Assert.True(download.Add(4, 1, new byte[] { 3, 4 }));
        // Chunks are joined by index, not by arrival: [1,2], [3,4] and [5] make 1 to 5.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, download.Assemble());
    }

    [Fact]
    public void Repeated_foreign_and_out_of_range_chunks_do_not_count()
    {
        WorldDownload download = Begun(2, 2);
        Assert.False(new WorldDownload().Add(4, 0, new byte[] { 1 }));
        Assert.False(download.Add(4, 0, new byte[] { 1 }));
        // Chunk 0 counts once however often it arrives. Id 3 is foreign and index 2 is past the
        // two chunks, so progress stays 1/2.
        Assert.False(download.Add(4, 0, new byte[] { 1 }));
        Assert.False(download.Add(3, 1, new byte[] { 2 }));
        Assert.False(download.Add(4, 2, new byte[] { 2 }));
        Assert.Equal(0.5f, download.Progress);
        Assert.True(download.Add(4, 1, new byte[] { 2 }));
    }

    [Fact]
    public void A_missing_chunk_a_wrong_size_or_a_negative_size_is_refused()
    {
        WorldDownload missing = Begun();
        missing.Add(4, 0, new byte[] { 1, 2 });
        // The message counts chunks from zero, so the second of three is chunk 1.
        Assert.Contains("chunk 1 of 3 is missing", Assert.Throws<InvalidDataException>(() => missing.Assemble()).Message);

        WorldDownload padded = Begun(4, 2);
        padded.Add(4, 0, new byte[] { 1, 2 });
        padded.Add(4, 1, new byte[] { 3, 4, 5 });
        // Chunks of 2 and 3 bytes make 5, more than the 4 declared, so assembly is refused.
        Assert.Contains("got 5 of 4 bytes", Assert.Throws<InvalidDataException>(() => padded.Assemble()).Message);

        Assert.Throws<InvalidDataException>(() => Begun(-1, 1));
    }
}

[Collection("in process")]
public class WorldFilesTests
{
    [Fact]
    public void The_guest_slot_is_written_by_extension_and_deleted_with_its_meta_and_no_other_slot()
    {
        Directory.CreateDirectory(WorldFiles.SavesFolder);
        foreach (string name in new[] { "slot_0.json", "slot_80.json", "meta_90.json" })
            File.WriteAllText(Path.Combine(WorldFiles.SavesFolder, name), "{}");

        WorldFiles.WriteGuestWorld(new byte[] { 1 }, ".json");
        Assert.Equal(Path.Combine(WorldFiles.SavesFolder, "slot_90.json"), WorldFiles.ExistingSlotFile(90));
        // Writing with another extension replaces the guest slot: .dat is stored as slot_90.mp,
        // and the old slot_90.json is removed.
        WorldFiles.WriteGuestWorld(new byte[] { 2 }, ".dat");
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(WorldFiles.ExistingSlotFile(90)));
        Assert.EndsWith("slot_90.mp", WorldFiles.ExistingSlotFile(90));
        Assert.False(File.Exists(Path.Combine(WorldFiles.SavesFolder, "slot_90.json")));

        WorldFiles.DeleteGuestWorld();
        string[] left = Directory.GetFiles(WorldFiles.SavesFolder).Select(Path.GetFileName).ToArray();
        Assert.Contains("slot_0.json", left);
        Assert.Contains("slot_80.json", left);
        Assert.DoesNotContain(left, name => name.Contains("_90."));
        Assert.Null(WorldFiles.ExistingSlotFile(90));
    }

    [Fact]
    public void While_a_guest_plays_the_hosts_world_saves_are_skipped_but_the_backup_calls_back()
    {
        // The plug-in's Harmony patches are applied in this process, so the SaveAndLoad calls
        // below go through them.
        new Harmony("tests").PatchAll(typeof(Plugin).Assembly);
        InProcess.Configure("[Network]\nRole = Join\n");
        WorldFiles.GuestWorldActive = true;
        try
        {
            Assert.True(WorldFiles.PlayingGuestWorld);
            SaveAndLoad.SAVE_SLOT = 6;
            bool calledBack = false;
            SaveAndLoad.Save();
            // The save writes no slot 6 file, yet the backup still runs its callback.
            SaveAndLoad.MakeBaseGameBackUpSave(() => calledBack = true);
            Assert.True(calledBack);
            Assert.Null(WorldFiles.ExistingSlotFile(6));

            // Switching to Host alone turns PlayingGuestWorld off and lets the same save write
            // slot 6.
            InProcess.Configure("[Network]\nRole = Host\n");
            Assert.False(WorldFiles.PlayingGuestWorld);
            SaveAndLoad.Save();
            Assert.NotNull(WorldFiles.ExistingSlotFile(6));
        }
        finally
        {
            WorldFiles.GuestWorldActive = false;
            InProcess.Configure("");
        }
    }
}

[Collection("in process")]
public class SettingsTests
{
    static Settings Server(string address) => InProcess.Configure("[Network]\nServer = " + address + "\n");

    [Fact]
    public void The_server_splits_at_its_last_colon_and_falls_back_to_port_54661()
    {
        // relay.test:7000 splits into host and port. With no colon, or a port that is not a
        // number, the port is 54661 and relay.test:port still drops its suffix. :7000, with
        // nothing before its colon, stays whole as the host.
        Assert.Equal(("relay.test", 7000), (Server("relay.test:7000").ServerHost, Server("relay.test:7000").ServerPort));
        Assert.Equal(("relay.test", 54661), (Server("relay.test").ServerHost, Server("relay.test").ServerPort));
        Assert.Equal(("relay.test", 54661), (Server("relay.test:port").ServerHost, Server("relay.test:port").ServerPort));
        Assert.Equal((":7000", 54661), (Server(":7000").ServerHost, Server(":7000").ServerPort));
    }

    [Fact]
    public void The_config_file_gives_room_role_console_port_and_name()
    {
        // The room is trimmed and upper-cased, and the role is read regardless of case.
        Settings settings = InProcess.Configure("[Network]\nRoom =  pug-7 \nRole = join\nPlayerName = Configured\n[Developer]\nConsolePort = 55000\n");
        Assert.Equal("PUG-7", settings.Room);
        Assert.Equal(SessionRole.Join, settings.Role);
        Assert.Equal(55000, settings.DevConsolePort);
        Assert.Equal("Configured", settings.PlayerName);
        InProcess.Configure("");
    }
}

[Collection("in process")]
public class LooksTests
{
    static SkeletonAnimation Spine(params string[] skins)
    {
        var data = new Spine.SkeletonData();
        foreach (string skin in skins) data.Skins.Add(new Spine.Skin(skin));
        var spine = new GameObject("Spine").AddComponent<SkeletonAnimation>();
        spine.SkeletonData = data;
        spine.Initialize(true);
        return spine;
    }

    [Fact]
    public void The_goat_comes_first_then_the_lambs_by_fleece_number()
    {
        // Goat leads, and lamb skins sort by fleece number as numbers, so 2 comes before 10.
        // Weapons/Sword and Lamb_x, which have no number, are left out, and a null skeleton gives
        // nothing.
        Assert.Equal(new[] { "Goat", "Lamb_2", "Lamb_10" }, Looks.Available(Spine("Lamb_10", "Weapons/Sword", "Lamb_x", "Lamb_2", "Goat")));
        Assert.Empty(Looks.Available(null));
    }

    [Fact]
    public void Labels_name_the_goat_the_lamb_and_its_fleece()
    {
        // Fleece 0 is plain The Lamb, an empty skin is Unknown, and any other skin keeps its own
        // name.
        Assert.Equal(new[] { "The Goat", "The Lamb", "The Lamb, fleece 3", "Unknown", "Weapons/Sword" },
            new[] { "Goat", "Lamb_0", "Lamb_3", "", "Weapons/Sword" }.Select(Looks.Label));
    }

    [Fact]
    public void The_default_is_the_goat_for_a_guest_and_the_own_fleece_for_a_host_lamb()
    {
        DataManager.Instance = new DataManager { PlayerVisualFleece = 2 };
        var player = new GameObject("Player").AddComponent<PlayerFarming>();
        try
        {
            InProcess.Configure("[Network]\nRole = Host\n");
            Assert.Equal("Lamb_2", Looks.DefaultFor(player));
            Assert.True(Looks.AppliesTo(player));
            player.IsGoat = true;
            Assert.Equal("Goat", Looks.DefaultFor(player));
            player.IsGoat = false;
            player.playerID = 1;
            Assert.False(Looks.AppliesTo(player));

            InProcess.Configure("[Network]\nRole = Join\n");
            Assert.Equal("Goat", Looks.DefaultFor(player));
            InProcess.Configure("");
            Assert.False(Looks.AppliesTo(player));
        }
        finally
        {
            // The player object is destroyed and the settings reset even if an assertion fails,
            // since later tests share them.
            UnityEngine.Object.Destroy(player.gameObject);
            InProcess.Configure("");
        }
    }
}

[Collection("in process")]
public class LogBufferTests
{
    class Failing : MonoBehaviour
    {
        void Update() => throw new InvalidOperationException("boom");
    }

    [Fact]
    public void Keeps_the_last_400_lines_and_tails_them_with_a_filter()
    {
        LogBuffer.Attach();
        LogBuffer.Attach();
        LogBuffer.Clear();
        for (int i = 0; i < 405; i++) Debug.Log("line " + i + (i % 100 == 0 ? " KEEP" : ""));
        string[] all = LogBuffer.Tail(1000, null).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(400, all.Length);
        Assert.Equal("[Log] line 5", all[0]);
        // The filter matches keep regardless of case, and Tail returns the last two matches,
        // oldest first.
        Assert.Equal("[Log] line 300 KEEP\n[Log] line 400 KEEP\n", LogBuffer.Tail(2, "keep").Replace("\r", ""));
        Assert.Equal("", LogBuffer.Tail(0, null));
        LogBuffer.Clear();
        Assert.Equal("", LogBuffer.Tail(10, null));
    }

    [Fact]
    public void Exceptions_keep_their_stack_trace()
    {
        LogBuffer.Attach();
        var failing = new GameObject("Failing").AddComponent<Failing>();
        // Runs one frame so Failing.Update throws and the exception reaches the buffer with its
        // stack trace.
        Engine.RunFrame();
        UnityEngine.Object.Destroy(failing.gameObject);
        string logged = LogBuffer.Tail(50, "boom");
        Assert.Contains("[Exception] InvalidOperationException: boom\n", logged);
        Assert.Contains("Failing.Update()", logged);
    }
}

public class MetricsTests
{
    [Fact]
    public void Pings_are_kept_for_the_last_30_and_jitter_is_the_mean_change()
    {
        var metrics = new Metrics();
        Assert.Equal((-1, -1, 0), (metrics.PingAverage, metrics.LastPing, metrics.Jitter));
        Assert.Contains("Ping: waiting for the relay", metrics.PanelLines());
        metrics.AddPing(500);
        Assert.Equal(0, metrics.Jitter);
        // Thirty alternating pings of 40 and 60 push the 500 out of the window of 30. The last, at
        // i = 29, is 60.
        for (int i = 0; i < 30; i++) metrics.AddPing(i % 2 == 0 ? 40 : 60);
        Assert.Equal((40, 60, 50, 60), (metrics.PingMin, metrics.PingMax, metrics.PingAverage, metrics.LastPing));
        // Each step between 40 and 60 changes by 20, so the mean change is 20.
        Assert.Equal(20, metrics.Jitter);
        metrics.ClearPing();
        Assert.Equal((-1, -1, -1), (metrics.LastPing, metrics.PingMin, metrics.PingAverage));
    }

    [Fact]
    public void Update_rates_count_per_real_second()
    {
        var metrics = new Metrics();
        _ = Time.realtimeSinceStartup;
        System.Threading.Thread.Sleep(1000);
        metrics.Tick();
        float start = Time.realtimeSinceStartup;
        for (int i = 0; i < 12; i++) metrics.StateSent();
        for (int i = 0; i < 6; i++) metrics.StateReceived();
        System.Threading.Thread.Sleep(1100);
        float seconds = Time.realtimeSinceStartup - start;
        metrics.Tick();
        // The window opened by the first Tick starts before start and closes after seconds was
        // measured, so the rate is at most 12 / seconds, and the test allows down to 2 % below.
        Assert.InRange(metrics.StatesSentPerSecond, 12 / seconds * 0.98f, 12 / seconds);
        Assert.InRange(metrics.StatesReceivedPerSecond, 6 / seconds * 0.98f, 6 / seconds);
    }
}
