// Stand-in for the game's own classes (its Assembly-CSharp), which ship with the game and not here.
// It is not the game: it keeps the members the plug-in calls or patches, doing their plain work.
// Saves are DataManager as JSON under Application.persistentDataPath/saves, and entering any scene
// but the main menu builds the player (with a Spine skeleton holding the game's skins and
// animations) and a main camera.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Spine.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;
using SpineSkin = Spine.Skin;

public class DataManager
{
    public static DataManager Instance;

    public int PlayerVisualFleece;
}

public static class SaveAndLoad
{
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

    public static int SAVE_SLOT;
    public static Action OnSaveCompleted;

    public static string MakeSaveSlot(int slot) => "slot_" + slot + ".json";

    static string SavePath(string fileName)
    {
        string folder = Path.Combine(Application.persistentDataPath, "saves");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, fileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Save() => Save(MakeSaveSlot(SAVE_SLOT));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Save(string fileName)
    {
        Saving(fileName);
        SaveMetaData();
        OnSaveCompleted?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Saving(string fileName)
    {
        File.WriteAllText(SavePath(fileName), JsonSerializer.Serialize(DataManager.Instance ?? new DataManager(), Json));
        Debug.Log("Saved the game to " + fileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveMetaData()
    {
        File.WriteAllText(SavePath("meta_" + SAVE_SLOT + ".json"), JsonSerializer.Serialize(new { Slot = SAVE_SLOT, Saved = DateTime.Now }));
        Debug.Log("Saved the metadata of slot " + SAVE_SLOT);
    }

    /// <summary>Copies the slot's file aside, then calls back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MakeBaseGameBackUpSave(Action callback)
    {
        string file = SavePath(MakeSaveSlot(SAVE_SLOT));
        if (File.Exists(file)) File.Copy(file, file + ".backup", true);
        Debug.Log("Backed up slot " + SAVE_SLOT);
        callback?.Invoke();
    }

    /// <summary>Reads the slot into a new DataManager; a slot with no file starts a new game.</summary>
    public static void Load(int saveSlot)
    {
        SAVE_SLOT = saveSlot;
        string file = SavePath(MakeSaveSlot(saveSlot));
        bool found = File.Exists(file);
        DataManager.Instance = found ? JsonSerializer.Deserialize<DataManager>(File.ReadAllText(file), Json) : new DataManager();
        Debug.Log(found ? "Loaded the game from " + MakeSaveSlot(saveSlot) : "Slot " + saveSlot + " is empty; started a new game");
    }
}

public static class SettingsManager
{
    /// <summary>The game's own settings: among them, it pauses while its window is in the background.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplySettings()
    {
        Application.runInBackground = false;
        Debug.Log("Applied the game's settings");
    }
}

public enum EquipmentType { None, Sword, Axe, Dagger, Gauntlet, Hammer }

public class WeaponData
{
    public string Skin;
}

public static class EquipmentManager
{
    public static WeaponData GetWeaponData(EquipmentType type) => type == EquipmentType.None ? null : new WeaponData { Skin = type.ToString() };
}

public class PlayerFarming : MonoBehaviour
{
    public static PlayerFarming Instance;

    public SkeletonAnimation Spine;
    public bool IsGoat;
    public bool isLamb = true;
    public int playerID;
    public EquipmentType currentWeapon = EquipmentType.None;

    void Awake() => Instance = this;

    void Start() => SetSkin(false);

    /// <summary>The character's own skin: the Goat or the lamb in its fleece, plus the weapon in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSkin(bool BlackAndWhite)
    {
        var data = Spine.Skeleton.Data;
        var skin = new SpineSkin("Player");
        skin.AddSkin(data.FindSkin(IsGoat ? "Goat" : "Lamb_" + (DataManager.Instance?.PlayerVisualFleece ?? 0)));
        WeaponData weapon = EquipmentManager.GetWeaponData(currentWeapon);
        if (weapon != null) skin.AddSkin(data.FindSkin("Weapons/" + weapon.Skin));
        Spine.Skeleton.SetSkin(skin);
    }

    /// <summary>The player as a scene has it: a Spine child with its mesh and skeleton.</summary>
    internal static void Build()
    {
        var data = new Spine.SkeletonData();
        var names = new List<string> { "Goat", "Lamb_0", "Lamb_1", "Lamb_2", "Lamb_3" };
        foreach (EquipmentType type in Enum.GetValues(typeof(EquipmentType)))
            if (type != EquipmentType.None) names.Add("Weapons/" + type);
        foreach (string name in names)
        {
            var skin = new SpineSkin(name);
            skin.Attachments.Add(name + "/body");
            data.Skins.Add(skin);
        }
        foreach (string name in new[] { "idle", "run", "attack" }) data.Animations.Add(new Spine.Animation(name));

        var player = new GameObject("Player");
        var farming = player.AddComponent<PlayerFarming>();
        var body = new GameObject("Spine");
        body.SetActive(false);
        body.transform.SetParent(player.transform, false);
        body.AddComponent<MeshFilter>();
        body.AddComponent<MeshRenderer>();
        farming.Spine = body.AddComponent<SkeletonAnimation>();
        farming.Spine.SkeletonData = data;
        body.SetActive(true);
        farming.Spine.AnimationState.SetAnimation(0, "idle", true);
    }
}

namespace MMTools
{
    public static class MMTransition
    {
        public enum TransitionType { ChangeRoom, ChangeSceneAutoResume, LoadAndPause }
        public enum Effect { BlackFade, WhiteFade }

        public static bool IsPlaying { get; private set; }

        /// <summary>Loads the scene, builds it (the player and camera outside the main menu), then calls back.</summary>
        public static void Play(TransitionType type, Effect effect, string SceneToLoad, float Duration, string Title, Action Callback)
        {
            IsPlaying = true;
            try
            {
                SceneManager.LoadScene(SceneToLoad);
                if (SceneToLoad != "Main Menu")
                {
                    var camera = new GameObject("Main Camera");
                    camera.AddComponent<Camera>();
                    camera.transform.position = new Vector3(0f, 1f, -10f);
                    PlayerFarming.Build();
                }
                Debug.Log("Entered " + SceneToLoad);
                Callback?.Invoke();
            }
            finally { IsPlaying = false; }
        }
    }
}

namespace Lamb.UI
{
    public class UIMenuBase : MonoBehaviour
    {
        public static List<UIMenuBase> ActiveMenus = new List<UIMenuBase>();
    }
}
