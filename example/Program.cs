// The host's part, as BepInEx and the game would play it: start the game's content, add the core
// and then the plug-in to a manager object (their Awake runs), wake ObjectDB, ZNetScene and Game so
// the plug-in's patches register the portals, and print what the hammer now holds.
// `-nographics` on the command line makes the engine report no graphics device, as Unity does.
using System;
using BrasaVo.Core;
using BrasaVo.ProgressivePortals;
using UnityEngine;

GameContent.Load();
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<CorePlugin>();
manager.AddComponent<Plugin>();
GameContent.Main.SetActive(true);

Console.WriteLine("Graphics device: " + SystemInfo.graphicsDeviceType);
Console.WriteLine("Hammer:");
var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
foreach (var prefab in hammer.m_pieces)
{
    var piece = prefab.GetComponent<Piece>();
    var station = piece.m_craftingStation != null ? piece.m_craftingStation.name : "none";
    Console.WriteLine($"  {prefab.name}: {Localization.instance.Localize(piece.m_name)} (station: {station})");
}
