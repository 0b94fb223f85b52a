// The start: does the host program's part and no more. It loads the plug-in as BepInEx does, starts
// the game (its settings, then the main menu) and runs about 60 frames a second, reading typed lines:
//   play N      continue save slot N in "Base Biome 1"
//   menu        back to the main menu
//   F7, F8, Q   any KeyCode name: pressed in the next frame
//   screen      print what the last frame drew
//   quit
// The current directory stands for the game's folder: it holds BepInEx/ and the saves.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using MMTools;
using UnityEngine;
using UnityEngine.SceneManagement;

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
Assembly plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "NebulaLamb.dll"));
foreach (Type type in plugins.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
    manager.AddComponent(type);

SettingsManager.ApplySettings();
SceneManager.LoadScene("Main Menu");

var typed = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) typed.Enqueue(line.Trim());
}) { IsBackground = true }.Start();

var frame = Stopwatch.StartNew();
while (Engine.Running)
{
    while (typed.TryDequeue(out string line)) Run(line);
    Engine.RunFrame();
    Thread.Sleep(Math.Max(1, 16 - (int)frame.ElapsedMilliseconds));
    frame.Restart();
}

static void Run(string line)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) return;
    if (words[0] == "play" && words.Length == 2 && int.TryParse(words[1], out int slot))
        MMTransition.Play(MMTransition.TransitionType.ChangeSceneAutoResume, MMTransition.Effect.BlackFade, "Base Biome 1", 1f, "",
            () => SaveAndLoad.Load(slot));
    else if (line == "menu")
        MMTransition.Play(MMTransition.TransitionType.ChangeSceneAutoResume, MMTransition.Effect.BlackFade, "Main Menu", 1f, "", null);
    else if (line == "screen")
        Console.WriteLine("screen:\n" + string.Join("\n", Engine.Drawn.Select(text => "  " + text)) + "\nend of screen");
    else if (line == "quit")
        Application.Quit();
    else if (Enum.TryParse(line, true, out KeyCode key))
        Engine.Press(key);
    else
        Console.WriteLine("unknown: " + line + " (play N, menu, a key name, screen, quit)");
}
