/*
 * Describes one gun and its ammunition. The constructor fixes the stats and builds both crafting
 * recipes. Bind makes config entries for five of those stats under a section named by Id. Register
 * turns the pair into game items, and Materials must be set before it runs because Register copies
 * Materials into the gun's recipe. The gun is a clone of the game's bow whose "attach" child is
 * replaced by a socket holding the bundle model of the same Id, and the ammo is a clone of the
 * wood arrow.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Welvoto.Assets;

namespace StormruneArmory
{
    internal sealed class Weapon
    {
        private readonly ItemConfig gunRecipe, ammoRecipe;
        private readonly float damage, spread, interval, reload;
        private readonly int pellets, capacity;

        internal Weapon(string id, string title, string ammoId, string ammoTitle, string station, int stationLevel,
            float damage, int pellets, float spread, float interval, int capacity, float reload, int batch,
            params RequirementConfig[] ammoCosts)
        {
            Id = id;
            Title = title;
            AmmoId = ammoId;
            AmmoTitle = ammoTitle;
            gunRecipe = new ItemConfig { Name = title, CraftingStation = station, MinStationLevel = stationLevel };
            // One craft of the ammo gives batch rounds and pays ammoCosts once; for example, batch
            // 20 gives 20 rounds.
            ammoRecipe = new ItemConfig
            {
                Name = ammoTitle, CraftingStation = station, MinStationLevel = stationLevel, Amount = batch, Requirements = ammoCosts
            };
            (this.damage, this.pellets, this.spread, this.interval, this.capacity, this.reload) =
                (damage, pellets, spread, interval, capacity, reload);
        }

        internal string Id { get; }
        internal string Title { get; }
        internal string AmmoId { get; }
        internal string AmmoTitle { get; }
        // Guns that fire more than twice a second fire while the trigger is held.
        internal bool Automatic { get { return interval < 0.5f; } }
        internal RequirementConfig[] Materials { get; set; }
        /// <summary>
        /// These stay null until Bind runs. Each starts from the constructor's value, and a value
        /// already in the config file takes its place.
        /// </summary>
        internal ConfigEntry<int> Capacity, Pellets;
        internal ConfigEntry<float> Reload, Interval, Spread;

        internal void Bind(ConfigFile config)
        {
            Capacity = config.Bind(Id, "Capacity", capacity);
            Reload = config.Bind(Id, "Reload", reload);
            Interval = config.Bind(Id, "Interval", interval);
            Pellets = config.Bind(Id, "Pellets", pellets);
            Spread = config.Bind(Id, "Spread", spread);
        }

        internal void Register(AssetBundle bundle)
        {
            gunRecipe.Requirements = Materials;
            gunRecipe.Icon = ModAssets.Icon(typeof(Weapon).Assembly, Id);
            ammoRecipe.Icon = ModAssets.Icon(typeof(Weapon).Assembly, AmmoId);
            // The bow is a left-hand item, where Magazine and HeldGun look for guns.
            var gun = new CustomItem(Id, "Bow", gunRecipe);
            // This is a new DamageTypes with only pierce set, so every other damage the cloned bow
            // had becomes zero.
            gun.ItemDrop.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_pierce = damage };
            // A new "attach" holds the gun's model in the hand.
            Object.Destroy(gun.ItemPrefab.transform.Find("attach").gameObject);
            var socket = new GameObject("attach").transform;
            socket.SetParent(gun.ItemPrefab.transform, false);
            HeldGun.Mount(socket, Object.Instantiate(bundle.LoadAsset<GameObject>(Id)).transform, Id);
            ItemManager.Instance.AddItem(gun);
            ItemManager.Instance.AddItem(new CustomItem(AmmoId, "ArrowWood", ammoRecipe));
        }
    }
}
