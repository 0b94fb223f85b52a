/*
 * Sets the mod up once when BepInEx loads it: exposes the logger and settings through static
 * fields, creates a hidden object that persists across scene loads, attaches the mod's components
 * to it, and applies every Harmony patch in the assembly.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NebulaLamb
{
    [BepInPlugin(Guid, DisplayName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "cc.garbedex.lamb";
        public const string DisplayName = "Nebula Lamb";
        public const string Version = "0.1.0";

        public static ManualLogSource Log;
        public static Settings Settings;
        public static GameObject Root;

        void Awake()
        {
            // Log and Settings are assigned before any component is added, so they are ready when
            // Unity runs each component's Awake inside AddComponent.
            Log = Logger;
            Settings = new Settings(Config);

            // One object that never goes away carries the whole mod's lifetime,
            // so no scene change can lose an open connection.
            Root = new GameObject("NebulaLamb");
            UnityEngine.Object.DontDestroyOnLoad(Root);
            Root.hideFlags = HideFlags.HideAndDontSave;
            Root.AddComponent<MainThread>();
            LogBuffer.Attach();
            if (Settings.DevConsolePort > 0) Root.AddComponent<DevConsole>();

            Root.AddComponent<Session>();

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(string.Format("{0} {1} loaded, role={2}, server={3}, room={4}, name={5}",
                DisplayName, Version, Settings.Role, Settings.Server, Settings.Room, Settings.PlayerName));
        }
    }
}
