using Spine;
using Spine.Unity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace NebulaLamb;

public static class Looks
{
    /// <summary>
    /// The skin the local player has chosen; when empty, the player's default is used.
    /// </summary>
    public static string Chosen;

    /// <summary>The skins the current skeleton exposes, goat first, then lambs in fleece order.</summary>
    public static List<string> Available(SkeletonAnimation spine)
    {
        List<string> found = new List<string>();
        if (spine == null || spine.Skeleton == null)
        {
            return found;
        }

        List<string> names = spine.Skeleton.Data.Skins.Select(skin => skin.Name).ToList();
        if (names.Contains("Goat"))
        {
            found.Add("Goat");
        }

        // Only "Lamb_" followed by an integer is listed, sorted numerically, so "Lamb_10" comes
        // after "Lamb_2", not before it.
        found.AddRange(names
            .Where(name => name.StartsWith("Lamb_", StringComparison.Ordinal) && int.TryParse(name.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .OrderBy(name => int.Parse(name.Substring(5), CultureInfo.InvariantCulture)));

        return found;
    }

    public static string Label(string skin)
    {
        if (string.IsNullOrEmpty(skin))
        {
            return "Unknown";
        }

        if (skin == "Goat")
        {
            return "The Goat";
        }

        if (skin.StartsWith("Lamb_", StringComparison.Ordinal) && int.TryParse(skin.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fleece))
        {
            // Fleece 0 is shown as the plain lamb; others show their number, for example "Lamb_3"
            // gives "The Lamb, fleece 3".
            return fleece == 0 ? "The Lamb" : string.Format("The Lamb, fleece {0}", fleece);
        }

        return skin;
    }

    /// <summary>What a player reverts to: the goat at a Join, otherwise their own fleece.</summary>
    public static string DefaultFor(PlayerFarming player)
    {
        if (Plugin.Settings.Role == SessionRole.Join)
        {
            return "Goat";
        }

        // Outside a Join, only a lamb that is not the goat gets its own fleece skin; everyone else
        // falls back to "Goat".
        return !player.IsGoat && player.isLamb ? "Lamb_" + DataManager.Instance.PlayerVisualFleece : "Goat";
    }

    /// <summary>The looks feature's scope: only the local first player, and only while in a session.</summary>
    public static bool AppliesTo(PlayerFarming player)
    {
        return Plugin.Settings.Role != SessionRole.Off
            && player != null
            && player == PlayerFarming.Instance
            && player.playerID == 0;
    }

    /// <summary>`Apply`'s base: the chosen skin, or the default.</summary>
    public static string BaseFor(PlayerFarming player)
    {
        return AppliesTo(player) && !string.IsNullOrEmpty(Chosen) ? Chosen : DefaultFor(player);
    }

    /// <summary>
    /// Rebuilds the local player's skin from the skins `PlayerSnapshot.SkinNames` lists.
    /// </summary>
    public static void Apply(PlayerFarming player)
    {
        if (!AppliesTo(player) || player.Spine == null || player.Spine.Skeleton == null)
        {
            return;
        }

        Spine.SkeletonData data = player.Spine.Skeleton.Data;
        // A new combined skin is built each call, so removed parts do not linger from the previous
        // look.
        Spine.Skin assembled = new Spine.Skin("Nebula Player Skin");
        foreach (string name in PlayerSnapshot.SkinNames(player).Split('|'))
        {
            Spine.Skin source = data.FindSkin(name);
            // Names the skeleton does not have, including empty parts from the split, are skipped
            // silently.
            if (source != null)
            {
                assembled.AddSkin(source);
            }
        }

        player.Spine.Skeleton.SetSkin(assembled);
        // Reset to setup pose and then reapplying the current animation keeps attachments from the
        // old skin from staying on screen until the next keyed frame.
        player.Spine.Skeleton.SetSlotsToSetupPose();
        player.Spine.AnimationState.Apply(player.Spine.Skeleton, true);
    }
}
