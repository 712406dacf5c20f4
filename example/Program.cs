// The start: does the host's part, then has the local player pull the trigger at 50 frames a second.
using System;
using System.Linq;
using Jotunn.Managers;
using StormruneArmory;
using UnityEngine;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: ITEM AMMO ROUNDS SECONDS [tap]");
    return 1;
}
// AddComponent runs the plug-in's Awake at once, before Game.Load rebuilds the Jotunn managers and
// raises OnVanillaPrefabsAvailable.
new GameObject("BepInEx_Manager").AddComponent<ArmoryPlugin>();
Game.Load();
foreach (var item in ItemManager.Instance.Items.Select(item => item.ItemConfig))
    Console.WriteLine($"{item.Name}: {item.CraftingStation} level {item.MinStationLevel}, {item.Amount} from" +
        string.Concat(item.Requirements.Select(r => $" {r.Amount} {r.Item} (+{r.AmountPerLevel} per level)")));

Player player = Game.SpawnPlayer(true);
Inventory inventory = player.GetInventory();
var weapon = inventory.AddItem(PrefabManager.Instance.GetPrefab(args[0]), 1);
// Zero rounds adds no ammo stack at all, rather than an empty one.
if (int.Parse(args[2]) > 0) inventory.AddItem(PrefabManager.Instance.GetPrefab(args[1]), int.Parse(args[2]));
player.EquipItem(weapon);
bool tap = args.Length > 4 && args[4] == "tap";
// The run uses fifty frames of 0.02 s per second, so SECONDS 1.5 runs 75 frames.
for (int frame = 0; frame < float.Parse(args[3]) * 50f; frame++)
{
    (player.m_attack, player.m_attackHold) = tap ? (frame % 2 == 0, frame % 2 == 0) : (frame == 0, true);
    Time.Step(0.02f);
}

weapon.m_customData.TryGetValue("Welvoto.Stormrune.ShotsUsed", out string used);
Console.WriteLine($"shots fired (projectiles spawned): {UnityEngine.Object.FindObjectsOfType<Projectile>().Count(p => p.m_owner == player)}, " +
    $"rounds left: {inventory.GetItem(args[1], -1, true)?.m_stack ?? 0}, shots used from the magazine: {used ?? "0"}, " +
    $"stamina: {player.m_stamina}, durability: {weapon.m_durability}");
if (player.m_gameAttacks > 0) Console.WriteLine($"{args[0]} is not a gun: the game's own attack ran.");
return 0;
