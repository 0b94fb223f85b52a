/*
 * Collects frame timing, relay ping samples and state update counts, and turns them into averaged
 * figures for an on-screen panel and a periodic CSV log. Tick must run once per frame: it adds up
 * unscaled frame time, publishes Fps, FrameMs and WorstFrameMs every half second, and publishes
 * the sent and received state rates every second. AddPing keeps the newest thirty samples, and the
 * min, max, average and jitter are computed from them each time they are read. The remaining
 * public fields are set from outside and are only read back by PanelLines and WriteCsv.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace NebulaLamb
{
    /// <summary>
    /// Measures what a player feels. Kept cheap: the counters are accumulated
    /// every frame, and the numbers we print are averaged over half a second
    /// or a second.
    /// </summary>
    public class Metrics
    {
        /// <summary>
        /// AddPing drops anything older than the newest thirty samples, so min, max, average and
        /// jitter describe at most the last thirty measurements.
        /// </summary>
        const int PingWindow = 30;

        float fpsAccumulator;
        int fpsFrames;
        /// <summary>
        /// Both window starts begin at zero, so the first window closes as soon as the game clock
        /// passes half a second (frames) or one second (rates).
        /// </summary>
        float fpsWindowStart;
        float worstFrameMs;

        Queue<int> pings = new Queue<int>();
        /// <summary>
        /// -1 means no ping has arrived since start or since ClearPing; PanelLines shows a waiting
        /// message in that case, and the computed ping figures also report -1 when empty.
        /// </summary>
        public int LastPing { get; private set; } = -1;
        public float Fps { get; private set; }
        public float FrameMs { get; private set; }
        public float WorstFrameMs { get; private set; }

        float rateWindowStart;
        int statesSentInWindow;
        int statesReceivedInWindow;
        public float StatesSentPerSecond { get; private set; }
        public float StatesReceivedPerSecond { get; private set; }
        public int WorldTransferBytes { get; set; }
        /// <summary>
        /// Stays -1 until a transfer is recorded; PanelLines uses the negative value to print that
        /// no world transfer has happened yet.
        /// </summary>
        public float WorldTransferSeconds { get; set; } = -1;
        public float MaxPuppetLag { get; set; }
        public int Reconnects { get; set; }

        public int PingMin { get { return pings.Count == 0 ? -1 : System.Linq.Enumerable.Min(pings); } }
        public int PingMax { get { return pings.Count == 0 ? -1 : System.Linq.Enumerable.Max(pings); } }
        /// <summary>
        /// Rounded to the nearest millisecond with Math.Round's default to-even rule, so samples 40
        /// and 41 average 40.5 and print as 40.
        /// </summary>
        public int PingAverage { get { return pings.Count == 0 ? -1 : (int)Math.Round(System.Linq.Enumerable.Average(pings)); } }

        /// <summary>
        /// Jitter is the average change between one measurement and the next.
        /// High jitter is what makes a connection feel unstable even when the
        /// average ping looks fine.
        /// </summary>
        public int Jitter
        {
            get
            {
                if (pings.Count < 2) return 0;
                var list = System.Linq.Enumerable.ToList(pings);
                int total = 0;
                // Example: samples 40, 50, 45 give |50-40| + |45-50| = 15 over 2 steps, and
                // integer division returns 7.
                for (int i = 1; i < list.Count; i++) total += Math.Abs(list[i] - list[i - 1]);
                return total / (list.Count - 1);
            }
        }

        public void AddPing(int milliseconds)
        {
            LastPing = milliseconds;
            pings.Enqueue(milliseconds);
            while (pings.Count > PingWindow) pings.Dequeue();
        }

        public void ClearPing()
        {
            pings.Clear();
            // With LastPing back at -1 the panel returns to its waiting text until the next
            // AddPing.
            LastPing = -1;
        }

        public void StateSent() { statesSentInWindow++; }
        public void StateReceived() { statesReceivedInWindow++; }

        public void Tick()
        {
            float now = Time.unscaledTime;
            float delta = Time.unscaledDeltaTime;

            fpsAccumulator += delta;
            fpsFrames++;
            // The worst frame is kept across the whole half-second window, so a single 80 ms hitch
            // stays visible even when every other frame is fast.
            worstFrameMs = Mathf.Max(worstFrameMs, delta * 1000f);

            if (now - fpsWindowStart >= 0.5f)
            {
                // Example: 30 frames summing 0.5 s give 60 FPS and 16.7 ms per frame; the Max
                // calls keep an empty window from dividing by zero.
                Fps = fpsFrames / Mathf.Max(fpsAccumulator, 0.0001f);
                FrameMs = (fpsAccumulator / Mathf.Max(fpsFrames, 1)) * 1000f;
                WorstFrameMs = worstFrameMs;
                fpsAccumulator = 0;
                fpsFrames = 0;
                worstFrameMs = 0;
                fpsWindowStart = now;
            }

            if (now - rateWindowStart >= 1f)
            {
                // Divides by the real elapsed time rather than one second, because the window
                // closes on the first frame past the mark: 62 states over 1.03 s give 60.2/s.
                float seconds = now - rateWindowStart;
                StatesSentPerSecond = statesSentInWindow / seconds;
                StatesReceivedPerSecond = statesReceivedInWindow / seconds;
                statesSentInWindow = 0;
                statesReceivedInWindow = 0;
                rateWindowStart = now;
            }
        }

        string csvPath;
        float nextCsv;
        const float CsvInterval = 5f;

        public void WriteCsv(string role, string room, int players, long bytesIn, long bytesOut, string scene)
        {
            // Throttled to one row every five seconds however often it is called; after an
            // exception the next attempt is pushed out to sixty seconds.
            if (Time.unscaledTime < nextCsv) return;
            nextCsv = Time.unscaledTime + CsvInterval;
            try
            {
                if (csvPath == null)
                {
                    string folder = Path.Combine(Paths.BepInExRootPath, "NebulaLamb");
                    Directory.CreateDirectory(folder);
                    // The path is chosen on the first call and reused afterwards, so the date in
                    // the file name is the date of that call; the header is written only when the
                    // file does not exist yet.
                    csvPath = Path.Combine(folder, string.Format("metrics-{0:yyyy-MM-dd}.csv", DateTime.Now));
                    if (!File.Exists(csvPath))
                        File.WriteAllText(csvPath,
                            "time,role,room,players,scene,fps,frame_ms,worst_frame_ms,ping_ms,ping_avg,ping_min,ping_max,jitter_ms,states_out_per_s,states_in_per_s,bytes_in,bytes_out,max_puppet_lag,reconnects\n");
                }
                // Invariant culture keeps the decimal point as '.', so a locale that writes commas
                // cannot add extra columns.
                var c = CultureInfo.InvariantCulture;
                // The column order must match the header above; the scene is wrapped in quotes
                // with its own double quotes turned into apostrophes, so commas inside it stay in
                // one field.
                string line = string.Join(",", new string[]
                {
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", c),
                    role, room, players.ToString(c),
                    "\"" + scene.Replace("\"", "'") + "\"",
                    Fps.ToString("0.0", c), FrameMs.ToString("0.0", c), WorstFrameMs.ToString("0.0", c),
                    LastPing.ToString(c), PingAverage.ToString(c), PingMin.ToString(c), PingMax.ToString(c), Jitter.ToString(c),
                    StatesSentPerSecond.ToString("0.0", c), StatesReceivedPerSecond.ToString("0.0", c),
                    bytesIn.ToString(c), bytesOut.ToString(c),
                    MaxPuppetLag.ToString("0.00", c), Reconnects.ToString(c)
                });
                File.AppendAllText(csvPath, line + "\n");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not write metrics: " + ex.Message);
                nextCsv = Time.unscaledTime + 60f;
            }
        }

        /// <summary>The lines the overlay prints.</summary>
        public List<string> PanelLines()
        {
            var lines = new List<string>();
            lines.Add(string.Format("FPS {0:0}   frame {1:0.0} ms   worst {2:0.0} ms", Fps, FrameMs, WorstFrameMs));
            lines.Add(LastPing < 0
                ? "Ping: waiting for the relay"
                : string.Format("Ping {0} ms   avg {1}   best {2}   worst {3}   jitter {4}",
                    LastPing, PingAverage, PingMin, PingMax, Jitter));
            lines.Add(string.Format("Updates out {0:0.0}/s   in {1:0.0}/s", StatesSentPerSecond, StatesReceivedPerSecond));
            lines.Add(string.Format("Puppet lag {0:0.00} units   reconnects {1}", MaxPuppetLag, Reconnects));
            lines.Add(WorldTransferSeconds < 0
                ? "World transfer: none yet"
                : string.Format("World transfer {0:0.0} KB in {1:0.00} s", WorldTransferBytes / 1024f, WorldTransferSeconds));
            return lines;
        }
    }
}
