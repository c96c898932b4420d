// The start: loads AegisDome into the stand-in game the way BepInEx does, logs in, and hands
// standard input to the game's host commands (shared/STANDINS.md) until it ends or says quit.
using System.Text;
using AegisDome;
using UnityEngine;

System.Console.OutputEncoding = Encoding.UTF8;
var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<AegisDomePlugin>();
Game.Login();
Host.Run(System.Console.In);
Game.Quit();
