/*
 * Adds four weapons to the game through Jotunn and takes over attack input while one of them is
 * held. Awake builds each Weapon, attaches its materials and config, and stores it by Id in the
 * shared Weapons table. Once vanilla prefabs exist, Register clones the wooden arrow's projectile
 * into one shared bolt and lets each weapon register from the embedded bundle. A Harmony prefix on
 * the player's attack input then passes every frame with a listed gun to a per-player Magazine,
 * and lets vanilla input run otherwise.
 */
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;
using Jotunn.Utils;
using Welvoto.Assets;

namespace StormruneArmory
{
    [BepInPlugin("welvoto.stormrunearmory", "Stormrune Armory", "1.0.1")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class ArmoryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// UpdateFiring looks weapons up by the held item's drop prefab name with ordinal
        /// comparison, so an Id must match that name exactly.
        /// </summary>
        internal static readonly Dictionary<string, Weapon> Weapons =
            new Dictionary<string, Weapon>(System.StringComparer.Ordinal);
        /// <summary>
        /// Set in Register before any weapon registers; Magazine.Shoot instantiates every pellet
        /// from it.
        /// </summary>
        internal static GameObject ProjectilePrefab;
        private Harmony harmony;

        private void Awake()
        {
            // The two Cost calls inside the Weapon constructor go to the weapon itself; only the
            // Costs after its closing parenthesis become the materials passed to Add.
            Add(new Weapon("BirchfirePistol", "Birchfire Pistol", "BirchfireRounds", "Birchfire Rounds",
                "piece_workbench", 2, 42f, 1, 1f, 0.75f, 6, 2, 20,
                Cost("Flint", 2), Cost("Resin", 1)), Cost("Bronze", 4, 2), Cost("FineWood", 6, 2), Cost("DeerHide", 2));
            Add(new Weapon("FenbreakerShotgun", "Fenbreaker Shotgun", "FenbreakerShells", "Fenbreaker Shells",
                "forge", 2, 22f, 6, 5f, 1f, 2, 2.8f, 10,
                Cost("Iron", 1), Cost("Ooze", 2)), Cost("Iron", 8, 4), Cost("ElderBark", 8, 3), Cost("Ooze", 2));
            Add(new Weapon("HailweaverRifle", "Hailweaver Automatic Rifle", "HailweaverRounds", "Hailweaver Rounds",
                "forge", 3, 23f, 1, 1.6f, 0.25f, 12, 2, 60,
                Cost("Iron", 1), Cost("Resin", 3)), Cost("Iron", 12, 6), Cost("Chain", 2, 1), Cost("FineWood", 8, 2));
            Add(new Weapon("NorthwatchRifle", "Northwatch Sniper Rifle", "NorthwatchRounds", "Northwatch Rounds",
                "blackforge", 4, 284f, 1, 0.15f, 1, 3, 2, 5,
                Cost("Gold", 1), Cost("FreezeGland", 1)), Cost("Gold", 20, 10), Cost("Frostwood", 8, 3), Cost("OrbFrostFire", 1, 1));
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            harmony = new Harmony("welvoto.stormrunearmory");
            harmony.PatchAll(typeof(ArmoryPlugin));
        }

        /// <summary>
        /// A repeated Id makes Dictionary.Add throw, after Bind has already run for that weapon.
        /// </summary>
        private void Add(Weapon weapon, params RequirementConfig[] materials)
        {
            weapon.Materials = materials;
            weapon.Bind(Config);
            Weapons.Add(weapon.Id, weapon);
        }

        /// <summary>
        /// With upgrade left at 0, the material adds nothing per upgrade level; the final true
        /// marks it recoverable.
        /// </summary>
        private static RequirementConfig Cost(string item, int count, int upgrade = 0)
        {
            return new RequirementConfig(item, count, upgrade, true);
        }

        private void Register()
        {
            // Unsubscribing first means a second firing of the event does not register everything
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            var bundle = ModAssets.OpenBundle(System.Reflection.Assembly.GetExecutingAssembly(), "arms");
            // The finally block unloads the bundle with false even if registration throws, which
            // frees the bundle but keeps assets already loaded from it.
            try
            {
                GameObject shotPrefab = PrefabManager.Instance.GetPrefab("ArrowWood")
                    .GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
                var prefab = new CustomPrefab(PrefabManager.Instance.CreateClonedPrefab("Welvoto_StormruneBolt",
                    shotPrefab), false);
                var projectile = prefab.Prefab.GetComponent<Projectile>();
                projectile.m_gravity = 1.2f;
                projectile.m_ttl = 3.5f;
                projectile.m_spawnItem = null;
                PrefabManager.Instance.AddPrefab(prefab);
                ProjectilePrefab = prefab.Prefab;
                foreach (var weapon in Weapons.Values) weapon.Register(bundle);
            }
            finally { bundle.Unload(false); }
        }

        /// <summary>
        /// Returning false skips vanilla attack input for a listed gun. The triple-underscore
        /// parameters are Harmony's injection of the player's private m_attack and m_attackHold
        /// fields.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        [HarmonyPrefix]
        private static bool UpdateFiring(Player __instance, bool ___m_attack, bool ___m_attackHold)
        {
            var item = __instance.GetCurrentWeapon();
            var magazine = __instance.GetComponent<Magazine>();
            if (item?.m_dropPrefab == null || !Weapons.TryGetValue(item.m_dropPrefab.name, out Weapon gun))
            {
                if (magazine) magazine.Holster();
                return true;
            }
            // The Magazine is added on first use and then stays on the player, so its shot
            // cooldown carries over across weapon swaps.
            if (!magazine) magazine = __instance.gameObject.AddComponent<Magazine>();
            magazine.UpdateFire(__instance, item, gun, ___m_attack, ___m_attackHold);
            return false;
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            harmony?.UnpatchSelf();
            Weapons.Clear();
        }
    }
}
