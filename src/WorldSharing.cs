/*
 * Keeps a host's world on disk in a dedicated save slot and rebuilds that world from chunks
 * received over the network. WorldDownload collects chunks by index for one transfer at a time:
 * Begin resets it, Add accepts each index once, and Assemble joins the pieces in index order.
 * WorldFiles writes the assembled bytes to the guest slot through a temporary file after clearing
 * older guest files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NebulaLamb
{
    // Where the downloaded world lives on disk.
    public static class WorldFiles
    {
        public const int GuestSlot = 90;

        // True while the game being played is the host's world rather than a
        // local save.
        public static bool GuestWorldActive = false;

        public static string SavesFolder => Path.Combine(Application.persistentDataPath, "saves");
        /// <summary>
        /// Requires the Join role as well as the flag, so a game in Host or Off role is never
        /// treated as playing a guest world.
        /// </summary>
        public static bool PlayingGuestWorld => Plugin.Settings.Role == SessionRole.Join && GuestWorldActive;

        // The game names the slot file; we look for either a .mp or a .json file.
        static string SlotBase(int slot) => Path.Combine(SavesFolder, Path.GetFileNameWithoutExtension(SaveAndLoad.MakeSaveSlot(slot)));

        /// <summary>
        /// Prefers the .mp file when both exist and returns null when neither does.
        /// </summary>
        public static string ExistingSlotFile(int slot)
        {
            string messagePack = SlotBase(slot) + ".mp";
            if (File.Exists(messagePack)) return messagePack;
            string json = SlotBase(slot) + ".json";
            return File.Exists(json) ? json : null;
        }

        public static void WriteGuestWorld(byte[] bytes, string extension)
        {
            Directory.CreateDirectory(SavesFolder);
            DeleteGuestWorld();
            // Any extension other than .json is stored as .mp.
            string target = SlotBase(GuestSlot) + (extension == ".json" ? ".json" : ".mp");
            string staging = target + ".nebula-tmp";
            File.WriteAllBytes(staging, bytes);
            // File.Move throws if the destination exists, so a target left behind is deleted
            // before the staged copy is moved in.
            if (File.Exists(target)) File.Delete(target);
            File.Move(staging, target);
        }

        public static void DeleteGuestWorld()
        {
            // Failures are logged as a warning instead of thrown, and a missing saves folder means
            // nothing to delete.
            try
            {
                if (!Directory.Exists(SavesFolder)) return;
                foreach (string pattern in new[] { $"slot_{GuestSlot}.*", $"meta_{GuestSlot}.*" })
                    foreach (string file in Directory.GetFiles(SavesFolder, pattern))
                        File.Delete(file);
            }
            catch (Exception failure) { Plugin.Log.LogWarning($"Could not remove the guest world copy: {failure.Message}"); }
        }
    }

    // A world arriving in chunks.
    public class WorldDownload
    {
        public uint Transfer;
        public int TotalBytes;
        public int ChunkCount;
        public string Scene;
        public string Extension = ".mp";
        Dictionary<int, byte[]> chunks;
        int received;

        /// <summary>
        /// For example 3 of 4 chunks received gives 0.75; with no chunk count it reports 0.
        /// </summary>
        public float Progress => ChunkCount == 0 ? 0 : (float)received / ChunkCount;

        public void Begin(uint transfer, int totalBytes, int chunkCount, string scene)
        {
            if (totalBytes < 0 || chunkCount < 0)
                throw new InvalidDataException($"invalid world size: {totalBytes} bytes in {chunkCount} chunks");
            Transfer = transfer;
            TotalBytes = totalBytes;
            ChunkCount = chunkCount;
            Scene = scene;
            chunks = new Dictionary<int, byte[]>();
            received = 0;
        }

        // Returns true when the last missing piece arrives.
        public bool Add(uint transfer, int index, byte[] data)
        {
            // Chunks before Begin, from another transfer, out of range, or already held are
            // ignored, so received counts distinct indices and true comes back at most once per
            // transfer.
            if (chunks == null || transfer != Transfer || index < 0 || index >= ChunkCount ||
                data == null || chunks.ContainsKey(index)) return false;
            chunks[index] = data;
            received++;
            return received == ChunkCount;
        }

        public byte[] Assemble()
        {
            // Sizes are summed in a long and checked against TotalBytes first, so the copy below
            // always fits; pieces of 4, 4 and 2 bytes with TotalBytes 10 land at offsets 0, 4 and
            // 8.
            long size = 0;
            for (int i = 0; i < ChunkCount; i++)
            {
                if (!chunks.TryGetValue(i, out byte[] piece))
                    throw new InvalidDataException($"world chunk {i} of {ChunkCount} is missing");
                size += piece.Length;
            }
            if (size != TotalBytes)
                throw new InvalidDataException($"world size mismatch: got {size} of {TotalBytes} bytes");

            byte[] all = new byte[TotalBytes];
            int offset = 0;
            for (int i = 0; i < ChunkCount; i++)
            {
                byte[] piece = chunks[i];
                System.Buffer.BlockCopy(piece, 0, all, offset, piece.Length);
                offset += piece.Length;
            }
            return all;
        }
    }
}
