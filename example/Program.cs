// The start: loads the plugin the way the mod loader does, in the stand-in game, then hosts a lobby
// as a player would and prints what the lobby page shows.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

var data = Directory.CreateTempSubdirectory("quanelia-example-").FullName;
GameBoot.Start(data);
Chainloader.Load(Assembly.Load("QuaneLia"));
Engine.Frame();

Object.FindObjectOfType<MenuPageMain>().ButtonHostGame();
Object.FindObjectOfType<MenuPageRegions>().PickRegion("eu");
Engine.Frame(2);

Console.WriteLine("Lobby page:");
Print(MenuPageLobby.instance.transform, 1);
Directory.Delete(data, true);

static void Print(Transform node, int depth)
{
    var text = node.GetComponent<TextMeshProUGUI>();
    Console.WriteLine(new string(' ', 2 * depth) + node.name + (text is null ? "" : $": \"{text.text}\""));
    foreach (Transform child in node) Print(child, depth + 1);
}
