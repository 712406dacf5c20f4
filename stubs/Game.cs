// Stand-in for the game: what the plug-in calls, and the prefabs it clones, made when the game loads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Game
{
    public static float m_durabilityRate = 1f;
    internal static readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

    // Makes the game's prefabs, then the mod library announces them.
    public static void Load()
    {
        m_prefabs.Clear();
        ItemDrop arrow = Item("ArrowWood"), bow = Item("Bow");
        arrow.m_itemData.m_shared.m_attack.m_attackProjectile = new GameObject("projectile_wood");
        arrow.m_itemData.m_shared.m_attack.m_attackProjectile.AddComponent<Projectile>().m_spawnItem = arrow;
        bow.m_itemData.m_shared.m_attack.m_attackAnimation = "bow_fire";
        new GameObject("attach").transform.SetParent(bow.transform, false);
        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
    }

    private static ItemDrop Item(string name)
    {
        ItemDrop item = (m_prefabs[name] = new GameObject(name)).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = name;
        return item;
    }

    public static Player SpawnPlayer(bool local)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        if (local) Player.m_localPlayer = player;
        return player;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool m_attack, m_attackHold, m_dodging, m_blocking;
    public float m_stamina = 100f;
    public Vector3 m_lookDir = Vector3.forward;
    public int m_gameAttacks; // frames the game's own attack ran
    public readonly List<string> m_messages = new List<string>();
    private readonly Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_weapon;
    private GameObject m_weaponInstance;

    private void Awake()
    {
        Transform hand = gameObject.AddComponent<VisEquipment>().m_leftHand = new GameObject("LeftHand").transform;
        hand.SetParent(transform, false);
        hand.localPosition = new Vector3(-0.3f, 1.3f, 0.3f);
        gameObject.AddComponent<ZNetView>();
        gameObject.AddComponent<ZSyncAnimation>();
        gameObject.AddComponent<Animator>();
    }

    private void Update() => PlayerAttackInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput()
    {
        // This stub only counts frames that have attack input, while the game's method starts the
        // equipped weapon's attack.
        if (m_attack || m_attackHold) m_gameAttacks++;
    }

    // The item's "attach" child is copied under the left hand, where bows go.
    public void EquipItem(ItemDrop.ItemData item)
    {
        UnequipItem(m_weapon);
        m_weapon = item;
        m_weaponInstance = Instantiate(item.m_dropPrefab.transform.Find("attach").gameObject);
        m_weaponInstance.transform.SetParent(GetVisEquipment().m_leftHand, false);
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != m_weapon) return;
        Destroy(m_weaponInstance);
        m_weapon = null;
    }

    public void Message(MessageHud.MessageType type, string msg) { m_messages.Add(msg); Console.WriteLine("Message: " + msg); }

    public ItemDrop.ItemData GetCurrentWeapon() => m_weapon;
    public VisEquipment GetVisEquipment() => GetComponent<VisEquipment>();
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// A new, empty SEMan comes back on every call here, and its ModifyAttack does nothing; the
    /// game returns the player's own status-effect manager, which applies active effects to the
    /// attack.
    /// </summary>
    public SEMan GetSEMan() => new SEMan();
    public ZDOID GetZDOID() => default;
    public bool InPlaceMode() => false;
    public bool IsAttached() => false;
    public bool IsSwimming() => false;
    public bool InDodge() => m_dodging;
    public bool IsStaggering() => false;
    public bool IsKnockedBack() => false;
    public bool IsBlocking() => m_blocking;
    public bool InMinorAction() => false;
    public bool CanMove() => true;
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float amount) => m_stamina -= amount;
    /// <summary>
    /// Skill level is fixed at 0 and the random skill factor at 1 in this stub, whereas the game
    /// derives both from the player's skills.
    /// </summary>
    public float GetSkillLevel(Skills.SkillType skill) => 0f;
    public float GetRandomSkillFactor(Skills.SkillType skill) => 1f;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public void FaceLookDirection() => transform.rotation = Quaternion.LookRotation(new Vector3(m_lookDir.x, 0f, m_lookDir.z));
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public float m_durability;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
    }

    public class SharedData
    {
        public string m_name;
        public float m_maxDurability = 100f, m_useDurabilityDrain = 1f, m_attackForce;
        public HitData.DamageTypes m_damages;
        public Attack m_attack = new Attack();
        public EffectList m_triggerEffect = new EffectList();
        public Sprite[] m_icons;
    }
}

public class Attack { public string m_attackAnimation; public GameObject m_attackProjectile; }

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    // Stacks onto an item of the same prefab; a new item starts at full durability.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        // Stacks have no size limit or grid slot here, unlike the game's inventory, which caps
        // each stack and places items on a grid.
        ItemDrop.ItemData item = GetItem(prefab.name, -1, true);
        if (item == null)
        {
            ItemDrop.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            m_inventory.Add(item = new ItemDrop.ItemData { m_shared = shared, m_stack = 0, m_durability = shared.m_maxDurability, m_dropPrefab = prefab });
        }
        item.m_stack += amount;
        return item;
    }

    /// <summary>
    /// Quality is ignored here, while the game's lookup also matches on quality when one is given.
    /// </summary>
    public ItemDrop.ItemData GetItem(string name, int quality, bool isPrefabName) =>
        m_inventory.Find(item => (isPrefabName ? item.m_dropPrefab.name : item.m_shared.m_name) == name);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item.m_stack < amount) return false;
        if ((item.m_stack -= amount) == 0) m_inventory.Remove(item);
        return true;
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity, m_ttl = 4f;
    public ItemDrop m_spawnItem;
    public Player m_owner;
    public Vector3 m_vel;
    public HitData m_damage;

    public void Setup(Player owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) =>
        (m_owner, m_vel, m_damage) = (owner, velocity, hitData);
}

public class HitData
{
    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel, m_skillRaiseAmount, m_backstabBonus, m_pushForce;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    /// <summary>
    /// Does nothing in this stub; the game records the attacker on the hit.
    /// </summary>
    public void SetAttacker(Player attacker) { }

    public enum HitType { PlayerHit }

    public struct DamageTypes { public float m_pierce; public void Modify(float multiplier) => m_pierce *= multiplier; }
}

public class Skills { public enum SkillType { Bows } }

public class SEMan { public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { } }

/// <summary>
/// Creates no effect objects here, unlike the game, which spawns the list's effect prefabs.
/// </summary>
public class EffectList { public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID owner) => new GameObject[0]; }

public class MessageHud { public enum MessageType { Center } }

public class VisEquipment : MonoBehaviour { public Transform m_leftHand, m_rightHand; }

public class ZSyncAnimation : MonoBehaviour { public void SetTrigger(string name) { } }

public class GameCamera : MonoBehaviour { public static GameCamera instance; }

public class ZNet : MonoBehaviour { public static ZNet instance; public bool IsDedicated() => false; }

public class ZNetView : MonoBehaviour { private readonly ZDO m_zdo = new ZDO(); public bool IsValid() => true; public ZDO GetZDO() => m_zdo; }

public class ZDO : Dictionary<int, Vector3>
{
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => TryGetValue(hash, out Vector3 value) ? value : defaultValue;
    public void Set(int hash, Vector3 value) => this[hash] = value;
}

public static class ZDOVars { public static readonly int s_lookTarget = 1; }

public struct ZDOID { }
