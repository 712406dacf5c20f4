// Stand-in for the Jotunn mod library: cloned prefabs, custom items, their managers and PNG icons.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
public static class Main { public const string ModGuid = "jotunn"; }
}

namespace Jotunn.Utils
{
public enum CompatibilityLevel { EveryoneMustHaveMod }
public enum VersionStrictness { Patch }

public sealed class NetworkCompatibilityAttribute : Attribute { public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { } }

public static class AssetUtils
{
    // Sizes the texture from the PNG header; what is not a PNG is refused.
    public static bool LoadImage(Texture2D texture, byte[] data)
    {
        if (data.Length < 24 || !data.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return false;
        texture.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
        texture.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        return true;
    }
}
}

namespace Jotunn.Configs
{
public sealed class RequirementConfig
{
    public string Item;
    public int Amount, AmountPerLevel;
    public bool Recover;
    public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) =>
        (Item, Amount, AmountPerLevel, Recover) = (item, amount, amountPerLevel, recover);
}

public sealed class ItemConfig
{
    public string Name, CraftingStation;
    public int MinStationLevel, Amount = 1;
    public Sprite Icon;
    public RequirementConfig[] Requirements;
}
}

namespace Jotunn.Entities
{
public class CustomPrefab
{
    public GameObject Prefab;
    /// <summary>
    /// fixReference is ignored here; Jotunn uses it to resolve mock references in the prefab at
    /// runtime.
    /// </summary>
    public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
}

// A clone of a game prefab with the config's name and icon; the config is its recipe.
public class CustomItem
{
    public GameObject ItemPrefab;
    public ItemDrop ItemDrop;
    public ItemConfig ItemConfig;

    public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
    {
        var prefabs = Managers.PrefabManager.Instance;
        ItemPrefab = prefabs.CreateClonedPrefab(name, prefabs.GetPrefab(basePrefabName));
        ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        (ItemDrop.m_itemData.m_shared.m_name, ItemDrop.m_itemData.m_shared.m_icons) = (itemConfig.Name, new[] { itemConfig.Icon });
        ItemConfig = itemConfig;
    }
}
}

namespace Jotunn.Managers
{
public sealed class PrefabManager
{
    private readonly Dictionary<string, GameObject> added = new Dictionary<string, GameObject>();
    public static PrefabManager Instance { get; private set; } = new PrefabManager();
    public static event Action OnVanillaPrefabsAvailable;

    // Each game load starts the registries anew.
    internal static void VanillaPrefabsAvailable()
    {
        (Instance, ItemManager.Instance) = (new PrefabManager(), new ItemManager());
        OnVanillaPrefabsAvailable?.Invoke();
    }

    public GameObject GetPrefab(string name) =>
        added.TryGetValue(name, out GameObject prefab) || Game.m_prefabs.TryGetValue(name, out prefab) ? prefab : null;

    public GameObject CreateClonedPrefab(string name, GameObject original)
    {
        GameObject clone = UnityEngine.Object.Instantiate(original);
        clone.name = name;
        return clone;
    }

    public void AddPrefab(CustomPrefab prefab) => added[prefab.Prefab.name] = prefab.Prefab;
}

public sealed class ItemManager
{
    public static ItemManager Instance { get; internal set; } = new ItemManager();
    public readonly List<CustomItem> Items = new List<CustomItem>();

    /// <summary>
    /// Adds the item without any check in this stub, unlike Jotunn, which refuses an item whose
    /// name is already registered and reports that through a bool result.
    /// </summary>
    public void AddItem(CustomItem item)
    {
        Items.Add(item);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(item.ItemPrefab, false));
    }
}
}
