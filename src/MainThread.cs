using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace NebulaLamb;

/// <summary>
/// Unity objects are main-thread-only. Work posted from other threads through `Post`
/// runs here on the next frames, at most 256 actions per frame.
/// </summary>
public class MainThread : MonoBehaviour
{
    private static readonly ConcurrentQueue<Action> Pending = new ConcurrentQueue<Action>();

    public static void Post(Action action) => Pending.Enqueue(action);

    /// <summary>
    /// Drains at most 256 actions per frame; the rest stay queued for later frames in posting
    /// order.
    /// </summary>
    private void Update()
    {
        int budget = 256;
        while (budget-- > 0 && Pending.TryDequeue(out Action action))
        {
            try
            {
                // A throwing action is logged and skipped, so one failure does not stop the rest
                // of this frame's batch.
                action();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }
    }
}
