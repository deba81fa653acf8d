// The host's part, through the stand-ins: the game shows its login screen, BepInEx loads the plug-in, a board is played for
// two seconds, the settings window is opened, and the game exits.
using System;
using System.IO;
using BepInEx;
using TMPro;
using TSDynamicFoV;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

TMP_Text login = null;
SceneManager.LoadScene("Login", () =>
{
    login = new GameObject("Copyright Text").AddComponent<TMP_Text>();
    login.text = "© The game's makers";
});

var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();
Console.WriteLine("Login text after loading:\n" + login.text + "\n");

GameHost.LoadBoard();
var hero = GameHost.AddCreature("Hero", new Vector3(2f, 0f, 3f), owner: LocalPlayer.Id);
var scout = GameHost.AddCreature("Scout", new Vector3(-4f, 0f, 1f), scale: 2f);
GameHost.SelectCreature(scout);
EngineHost.Run(2f);
Camera camera = CameraController.GetCamera();
foreach (var buffer in camera.GetCommandBuffers(CameraEvent.BeforeImageEffects))
    Console.WriteLine($"Main camera draws '{buffer.name}' ({buffer.Commands.Count} commands) before image effects.");
Console.WriteLine();

EngineHost.Step(1f / 60f, KeyCode.End);
Console.WriteLine("The settings window shows:");
foreach (var item in EngineHost.Drawn) Console.WriteLine($"  {item.Kind,-9} {item.Rect} {item.Text}");
Console.WriteLine();

Object.Destroy(manager);
Console.WriteLine("Login text after exit:\n" + login.text);
