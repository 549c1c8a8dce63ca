// The start: plays the host's part around the plug-in. BepInEx lays out its folder and loads
// the plug-in, the sound API loads its packs, then the game runs through its states while the
// log and what the plug-in draws are printed.
using System;
using System.IO;
using UnityEngine;

string root = Path.Combine(Path.GetTempPath(), "ceske-memes-example");
if (Directory.Exists(root)) Directory.Delete(root, true);
GameHost.StartBepInEx(root);
var plugin = GameHost.LoadPlugin(typeof(TalriDor.Plugin), "MiveNo-CeskeMemes");
loaforcsSoundAPI.SoundAPI.LoadSoundPacks();
GameHost.CreateGame();

void Show(string title)
{
    Console.WriteLine($"--- {title} ---");
    foreach (string line in GameHost.Screen()) Console.WriteLine("  " + line);
}

GameHost.Seconds(2f);
Show("Splash screen");
SplashScreen.instance.ConfirmWarning();
GameHost.Seconds(1f);
Show("Intro");
GameHost.Seconds(10f);
Show("Main menu");
GameHost.HostLobbyMenu();
GameHost.Seconds(1f);
Show("Lobby menu");
GameHost.Run.ChangeLevel(GameHost.Level("Wizard"));
GameHost.Run.ChangeLevel(GameHost.Run.levelLobby);
GameHost.Seconds(1f);
Show("Lobby");
GameHost.LoadLevel(GameHost.Level("Manor"), 0.5f);
Show("Level loading");
GameHost.Seconds(4f);
Show("Level");
GameHost.Run.LeaveToMainMenu();
MenuManager.instance.PageOpen(MenuPageIndex.Main);
GameHost.Seconds(3f);
Show("Back in the main menu");
UnityEngine.Object.DestroyImmediate(plugin);
Console.WriteLine($"Unity exceptions: {Engine.Exceptions.Count}");
