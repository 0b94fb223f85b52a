using System;
using HarmonyLib;
using UnityEngine;

namespace NebulaLamb
{
    /// <summary>
    /// While a guest world is open, the game's own save code must not write to
    /// disk. Blocking is enough: while a guest world is open nothing in the
    /// game writes, regardless of which path runs.
    /// </summary>
    [HarmonyPatch(typeof(SaveAndLoad), "Save", new Type[] { })]
    static class GuestSaveBlock
    {
        // Returning false skips the game's own method, so no save runs while a guest world is
        // open.
        static bool Prefix() { return !WorldFiles.PlayingGuestWorld; }
    }

    [HarmonyPatch(typeof(SaveAndLoad), "Save", new Type[] { typeof(string) })]
    static class GuestNamedSaveBlock
    {
        static bool Prefix() { return !WorldFiles.PlayingGuestWorld; }
    }

    [HarmonyPatch(typeof(SaveAndLoad), "SaveMetaData")]
    static class GuestMetaSaveBlock
    {
        static bool Prefix() { return !WorldFiles.PlayingGuestWorld; }
    }

    [HarmonyPatch(typeof(SaveAndLoad), "Saving")]
    static class GuestRawSaveBlock
    {
        static bool Prefix() { return !WorldFiles.PlayingGuestWorld; }
    }

    [HarmonyPatch(typeof(SaveAndLoad), "MakeBaseGameBackUpSave")]
    static class GuestBackupBlock
    {
        /// <summary>
        /// The backup is skipped, but the callback still runs, so whatever waits on it carries on.
        /// </summary>
        static bool Prefix(Action callback)
        {
            if (!WorldFiles.PlayingGuestWorld) return true;
            if (callback != null) callback();
            return false;
        }
    }

    /// <summary>
    /// Keeps the chosen look. Whenever the game sets a character's skin, the
    /// character's own chosen look is applied again right after, so nothing
    /// else in the game can swap it for another outfit.
    /// </summary>
    [HarmonyPatch(typeof(PlayerFarming), "SetSkin", new Type[] { typeof(bool) })]
    static class ChosenLookStays
    {
        // Runs after every SetSkin call, so the chosen look is reapplied over any outfit the game
        // sets.
        static void Postfix(PlayerFarming __instance)
        {
            if (Looks.AppliesTo(__instance)) Looks.Apply(__instance);
        }
    }

    /// <summary>
    /// After the game applies its settings, keeps it running while its window
    /// is out of focus, so the shared session does not stop.
    /// </summary>
    [HarmonyPatch(typeof(SettingsManager), "ApplySettings")]
    static class KeepGameRunningInBackground
    {
        static void Postfix()
        {
            Session.KeepRunningInBackground();
        }
    }
}
