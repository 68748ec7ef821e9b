using System;
using System.IO;
using LethalVoiceRouter.Example;
using UnityEngine;

// Does BepInEx's part inside the game: loads the plugin into a default lobby, runs it for about
// two seconds and quits. A game folder given as the argument keeps its config between runs.
var folder = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.CreateTempSubdirectory("lethal-voice-router-").FullName;
var lobby = new Lobby(folder);
lobby.LoadPlugin();
lobby.Open();
lobby.Run(TimeSpan.FromSeconds(2));
UnityHost.Quit();
Console.WriteLine($"Config: {lobby.ConfigFilePath}");
foreach (var file in Directory.GetFiles(lobby.AudioFolder))
    Console.WriteLine($"Audio: {file} ({new FileInfo(file).Length} bytes)");
