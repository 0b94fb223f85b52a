using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NebulaLamb;

/// <summary>
/// Keeps the most recent Unity log lines in memory so they can be read back, filtered, or cleared.
/// Errors and exceptions keep their stack trace.
/// </summary>
public static class LogBuffer
{
    private const int Capacity = 400;
    private static readonly Queue<string> Lines = new Queue<string>();
    private static bool attached;

    public static void Attach()
    {
        if (attached)
        {
            return;
        }

        attached = true;
        // The threaded event can fire from any thread, which is why every access to Lines is
        // locked.
        Application.logMessageReceivedThreaded += OnLog;
    }

    private static void OnLog(string message, string stackTrace, LogType type)
    {
        string line = type == LogType.Exception || type == LogType.Error
            ? string.Format("[{0}] {1}\n{2}", type, message, stackTrace)
            : string.Format("[{0}] {1}", type, message);
        lock (Lines)
        {
            Lines.Enqueue(line);
            // Keeps at most 400 lines, dropping the oldest first.
            while (Lines.Count > Capacity)
            {
                Lines.Dequeue();
            }
        }
    }

    /// <summary>The last `count` lines, optionally only those containing `filter` (case-insensitive).</summary>
    public static string Tail(int count, string filter)
    {
        StringBuilder sb = new StringBuilder();
        lock (Lines)
        {
            // Filtering runs on a copy taken under the lock, so logging on other threads waits
            // only while this method runs.
            List<string> lines = new List<string>(Lines);
            if (!string.IsNullOrEmpty(filter))
            {
                lines = lines.FindAll(line => line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // A count larger than the buffer returns everything; zero or a negative count returns
            // an empty string.
            for (int i = Math.Max(0, lines.Count - count); i < lines.Count; i++)
            {
                sb.AppendLine(lines[i]);
            }
        }

        return sb.ToString();
    }

    public static void Clear()
    {
        lock (Lines)
        {
            Lines.Clear();
        }
    }
}
