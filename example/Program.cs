// The start: does the host's part only. The loader adds the plug-in, a small level is laid out
// from the stand-in game's content, the director wakes (and Ctrl+V registers), the registered
// enemy spawns as the game spawns one, and the frames run for the seconds given (default 300),
// while the plug-in's log is printed.
using System.Globalization;
using BepInEx.Bootstrap;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 300f;

Chainloader.Load<CtrlV.CvPlugin>();

LevelContent.Load();
LevelContent.AddLevelPoints();
LevelContent.AddPlayer("Alice", new Vector3(-4f, 0f, -14f), local: true);
LevelContent.AddPlayer("Bob", new Vector3(4f, 0f, -16f));
LevelContent.AddValuable("Valuable Vase", new Vector3(10f, 0f, 6f), 1.5f, 1200f);
LevelContent.AddValuable("Valuable Clock", new Vector3(-9f, 0f, 9f), 2f, 2500f);
LevelContent.AddValuable("Valuable Goblet", new Vector3(6f, 0f, -6f), 0.8f, 800f);
LevelContent.AddCart(new Vector3(0f, 0f, -10f));
LevelContent.AddOrb(new Vector3(-12f, 0f, -3f));
LevelContent.AddGun(new Vector3(14f, 0f, -2f));
LevelContent.Generate();

LevelContent.Spawn("Enemy - Ctrl+V", new Vector3(15f, 0f, 15f));
Engine.Run(seconds);
