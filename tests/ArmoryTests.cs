/*
 * Tests the Stormrune armory plug-in end to end: loading, registration of guns and ammunition,
 * aiming the held gun, firing rules, magazines and reloads, config tuning, unloading, model
 * mounting and resource errors. The constructor deletes the config file, creates the plug-in,
 * loads the game and spawns a local player at the origin. Dispose destroys everything in the
 * scene. Tests then step simulated time in 0.02 s frames through Frames and Tap, setting the
 * player's attack flags. They count shots as the projectiles the player owns.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Welvoto.Assets;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StormruneArmory.Tests;

// Each test starts as the host does: the plug-in, then the game, load; a local player spawns at the origin.
public sealed class ArmoryTests : IDisposable
{
    private const string ConfigPath = "BepInEx/config/welvoto.stormrunearmory.cfg";
    private readonly Player player;
    /// <summary>
    /// Not readonly because the tuning and unload tests destroy the plug-in and put a new one here.
    /// </summary>
    private GameObject host;

    public ArmoryTests()
    {
        // Deleting the file makes the plug-in write default tuning, so every test starts from the
        // same values.
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        // The plug-in is created before Game.Load; the unload test shows that a plug-in destroyed
        // before the load registers nothing.
        host = Plugin();
        Game.Load();
        player = Game.SpawnPlayer(true);
    }

    public void Dispose()
    {
        // Destroys every object that has any component, so the next test starts from an empty
        // scene.
        foreach (Component part in Object.FindObjectsOfType<Component>()) Object.Destroy(part.gameObject);
    }

    [Fact]
    public void Load_DefinesTheGunsBindsTheirTuningAndPatches()
    {
        Assert.Equal(4, ArmoryPlugin.Weapons.Count);
        // The rifle's default section as written to disk, line breaks included.
        Assert.Contains("[HailweaverRifle]\nCapacity = 12\nReload = 2\nInterval = 0.25\nPellets = 1\nSpread = 1.6\n", File.ReadAllText(ConfigPath));
        Assert.True(Harmony.HasAnyPatches("welvoto.stormrunearmory"));
    }

    [Fact]
    public void Register_MakesTheBoltAndCraftableGunsAndAmmunition()
    {
        var bolt = ArmoryPlugin.ProjectilePrefab.GetComponent<Projectile>();
        Assert.Equal(("Welvoto_StormruneBolt", 1.2f, 3.5f, (ItemDrop)null), (bolt.name, bolt.m_gravity, bolt.m_ttl, bolt.m_spawnItem));
        ItemDrop.SharedData gun = Prefab("FenbreakerShotgun").m_itemData.m_shared;
        Assert.Equal(("Fenbreaker Shotgun", 22f, 1), (gun.m_name, gun.m_damages.m_pierce, gun.m_icons.Length));
        // Indexes depend on registration order in the item manager.
        var shells = ItemManager.Instance.Items[3].ItemConfig;
        Assert.Equal(("Fenbreaker Shells", "forge", 2, 10), (shells.Name, shells.CraftingStation, shells.MinStationLevel, shells.Amount));
        Assert.Equal("Iron 8+4 True,ElderBark 8+3 True,Ooze 2+0 True", string.Join(",",
            ItemManager.Instance.Items[2].ItemConfig.Requirements.Select(r => $"{r.Item} {r.Amount}+{r.AmountPerLevel} {r.Recover}")));
    }

    [Fact]
    public void Hold_AimsAlongTheLookARemoteTargetNeverBackwardAndRestoresTheAnimator()
    {
        Player remote = Game.SpawnPlayer(false);
        // The expected barrel direction (8,3,4) is this look target seen from a point 1.6 above
        // the origin.
        remote.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_lookTarget, new Vector3(8f, 4.6f, 4f));
        remote.EquipItem(remote.GetInventory().AddItem(Prefab("BirchfirePistol").gameObject, 1));
        var animator = player.GetComponent<Animator>();
        animator.cullingMode = AnimatorCullingMode.CullCompletely;
        var gun = Equip("HailweaverRifle", 0);
        // Holding a gun forces the animator to always animate, and unequipping restores the
        // earlier mode.
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, animator.cullingMode);
        player.m_lookDir = new Vector3(0.3f, 0.4f, 1f);
        Frames(1);
        AssertAlong(player.m_lookDir, Barrel(player));
        AssertAlong(new Vector3(8f, 3f, 4f), Barrel(remote));
        // A look behind the player is not followed: the barrel stays along world forward.
        player.m_lookDir = new Vector3(0f, 0.2f, -1f);
        Frames(1);
        AssertAlong(Vector3.forward, Barrel(player));
        player.UnequipItem(gun);
        Assert.Equal(AnimatorCullingMode.CullCompletely, animator.cullingMode);
    }

    [Fact]
    public void Fire_NeedsStaminaDurabilityAFreeStateAndRounds()
    {
        var gun = Equip("BirchfirePistol", 1);
        // Just under the two stamina a pistol shot costs (100 falls to 98 below), so this press
        // fires nothing.
        player.m_stamina = 1.9f;
        Tap(1);
        (player.m_stamina, gun.m_durability) = (100f, 0f);
        Tap(1);
        (gun.m_durability, player.m_blocking) = (50f, true);
        Tap(1);
        player.m_blocking = false;
        // The first press spends the only round; the second finds none. Only that shows a message,
        // because the earlier refusals were silent.
        Tap(2);
        Assert.Equal((1, 0, "Needs Birchfire Rounds"), (Shots(), Rounds(), player.m_messages.Single()));
    }

    [Fact]
    public void Fire_UsesARoundStaminaAndDurabilityAutomaticWhileHeldSemiAutomaticPerPress()
    {
        var gun = Equip("BirchfirePistol", 3);
        // Holding for 50 frames fires the semi-automatic pistol once. The game's own attack never
        // runs.
        Frames(50, true, true);
        Assert.Equal((1, 2, 98f, 99f, 0), (Shots(), Rounds(), player.m_stamina, gun.m_durability, player.m_gameAttacks));
        Frames(1, true, true);
        // The second press comes 0.02 s after the first, inside the pistol's interval, so only the
        // first shot counts.
        Frames(1, true, true);
        Assert.Equal(2, Shots());
        Frames(40);
        Equip("HailweaverRifle", 10);
        // 50 frames of 0.02 s span one second, room for four rifle shots at its 0.25 s interval,
        // giving 2 + 4 = 6.
        Frames(50, true, true);
        Assert.Equal((6, 91.2f), (Shots(), MathF.Round(player.m_stamina, 3)));
    }

    [Fact]
    public void Shot_SpreadsPelletsFromBothMuzzlesInsideTheCone()
    {
        Equip("FenbreakerShotgun", 1);
        Frames(1, true, true);
        Transform[] markers = Held(player).GetComponentsInChildren<Transform>();
        Projectile[] pellets = Pellets();
        for (int i = 0; i < 6; i++)
        {
            Vector3 origin = pellets[i].transform.position, sight = player.GetEyePoint() + Vector3.forward * 260f - origin;
            // Pellets come out alternately from Muzzle and Muzzle2, with odd indexes from Muzzle2.
            Assert.Equal(i % 2 == 1 ? "Muzzle2" : "Muzzle", markers.Single(m => (m.position - origin).magnitude < 1e-4f).name);
            // Each pellet stays within 5 degrees of the line from its muzzle to a point 260 ahead
            // of the eye.
            Assert.InRange(Vector3.Dot(pellets[i].m_vel.normalized, sight.normalized), Math.Cos(5.001 * Math.PI / 180), 1.0001);
        }
        // All pellets share one damage value.
        Assert.Equal(22f, pellets.Select(p => p.m_damage).Distinct().Single().m_damage.m_pierce);
    }

    [Fact]
    public void Shot_SightsOnTheNearestColliderThatIsNotTheShooters()
    {
        // The sphere parented to the player is the shooter's own and must be skipped. Of the free
        // ones, the nearer sphere at z 10 is hit on its near face at 9.5.
        foreach (var (parent, z) in new (Transform, float)[] { (player.transform, 1f), (null, 20f), (null, 10f) })
        {
            Transform sphere = new GameObject("sphere").AddComponent<SphereCollider>().transform;
            sphere.SetParent(parent, false);
            sphere.position = new Vector3(0f, 1.6f, z);
        }
        Assert.InRange((HeldGun.SightTarget(player, Vector3.forward) - new Vector3(0f, 1.6f, 9.5f)).magnitude, 0f, 1e-4f);
    }

    [Fact]
    public void Magazine_ReloadsAfterCapacityShots()
    {
        Equip("BirchfirePistol", 20);
        // Capacity is 6, so the sixth shot starts a reload.
        Tap(6);
        Assert.Equal("Reloading Birchfire Pistol", player.m_messages.Single());
        Tap(1);
        Assert.Equal(6, Shots());
        // 100 frames are 2 s, enough to finish the reload, so the next tap fires again.
        Frames(100);
        Tap(1);
        Assert.Equal(7, Shots());
    }

    [Fact]
    public void Magazine_KeepsShotsOnTheItemReloadsOnlyWithRoundsAndRestartsAfterABlock()
    {
        var gun = Equip("BirchfirePistol", 10);
        Tap(5);
        // The shot count lives on the item, so after re-equipping, one more tap is the sixth shot
        // and starts a reload.
        player.UnequipItem(gun);
        Frames(1);
        player.EquipItem(gun);
        Tap(1);
        Frames(25);
        // A dodge interrupts the reload, which starts over. The tap after 70 more frames therefore
        // adds no shot.
        player.m_dodging = true;
        Frames(1);
        player.m_dodging = false;
        Frames(70);
        Tap(1);
        Equip("FenbreakerShotgun", 2);
        Tap(3);
        // Six pistol shots plus two shotgun shots of six pellets each.
        Assert.Equal((6 + 2 * 6, 2), (Shots(), player.m_messages.Count));
    }

    [Fact]
    public void Other_WeaponsLeaveTheGameAttackToRun()
    {
        // Bow is not an armory weapon, so the game's attack runs and no armory projectile appears.
        Equip("Bow", 0);
        Frames(1, true, true);
        Assert.Equal((1, 0), (player.m_gameAttacks, Shots()));
    }

    [Fact]
    public void Tune_EditedValuesTakeEffectAtTheNextLoad()
    {
        // Every "Capacity = 6" line becomes 1. The new plug-in reads the edited file.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("Capacity = 6", "Capacity = 1"));
        Object.Destroy(host);
        host = Plugin();
        Assert.Equal(1, ArmoryPlugin.Weapons["BirchfirePistol"].Capacity.Value);
    }

    [Fact]
    public void Unload_RemovesThePatchClearsTheGunsAndUnsubscribes()
    {
        Object.Destroy(host);
        Assert.False(Harmony.HasAnyPatches("welvoto.stormrunearmory"));
        Assert.Empty(ArmoryPlugin.Weapons);
        // A plug-in destroyed before the load registers no bolt prefab.
        Object.Destroy(Plugin());
        Game.Load();
        Assert.Null(PrefabManager.Instance.GetPrefab("Welvoto_StormruneBolt"));
        host = Plugin();
        Game.Load();
        // A fresh plug-in and load register eight items, with nothing left over from the destroyed
        // ones.
        Assert.Equal(8, ItemManager.Instance.Items.Count);
    }

    [Fact]
    public void Mount_PutsTheGripOnThePivotTheBoreAlongZAndSightUpAlongY()
    {
        Transform pivot = Prefab("HailweaverRifle").transform.Find("attach").Find("Stormrune grip");
        Vector3 At(string marker) => pivot.InverseTransformPoint(pivot.GetComponentsInChildren<Transform>().Single(t => t.name == marker).position);
        // The Grip marker sits on the pivot's origin, the bore from BoreRear to Muzzle points
        // along +Z, and SightUp points along +Y.
        Assert.InRange(At("Grip").magnitude, 0f, 1e-5f);
        AssertAlong(Vector3.forward, At("Muzzle") - At("BoreRear"));
        AssertAlong(Vector3.up, At("SightUp") - At("BoreRear"));
        Assert.Equal("Test has no Grip marker.", Assert.Throws<InvalidDataException>(() => HeldGun.Mount(pivot, new GameObject("model").transform, "Test")).Message);
    }

    [Fact]
    public void ModAssets_NamesAMissingResourceInFull()
    {
        var error = Assert.Throws<FileNotFoundException>(() => ModAssets.Icon(typeof(ArmoryPlugin).Assembly, "Missing"));
        // The missing resource is reported by its full embedded name, built from the namespace,
        // Icons, the given name and .png.
        Assert.Equal("StormruneArmory.Icons.Missing.png", error.Message);
    }

    private static GameObject Plugin() => new GameObject("BepInEx_Manager").AddComponent<ArmoryPlugin>().gameObject;

    private static ItemDrop Prefab(string name) => PrefabManager.Instance.GetPrefab(name).GetComponent<ItemDrop>();

    // Gives the item and its rounds, and equips the item.
    private ItemDrop.ItemData Equip(string item, int rounds)
    {
        var equipped = player.GetInventory().AddItem(Prefab(item).gameObject, 1);
        // Ammunition is looked up only when rounds are asked for, so weapons outside the armory,
        // such as Bow, work with zero.
        if (rounds > 0) player.GetInventory().AddItem(Prefab(ArmoryPlugin.Weapons[item].AmmoId).gameObject, rounds);
        player.EquipItem(equipped);
        return equipped;
    }

    // The trigger is pressed on the first frame, and held throughout when held.
    private void Frames(int count, bool pressed = false, bool held = false)
    {
        for (int i = 0; i < count; i++)
        {
            (player.m_attack, player.m_attackHold) = (pressed && i == 0, held);
            // Each frame advances 0.02 s.
            Time.Step(0.02f);
        }
    }

    // A press, then a wait longer than any gun's interval.
    private void Tap(int presses)
    {
        // 51 frames are 1.02 s, longer than any gun's interval, so each press can fire.
        for (int i = 0; i < presses; i++) Frames(51, true);
    }

    private Projectile[] Pellets() => Object.FindObjectsOfType<Projectile>().Where(p => p.m_owner == player).ToArray();

    private int Shots() => Pellets().Length;

    /// <summary>
    /// Zero when the player holds no rounds.
    /// </summary>
    private int Rounds() => player.GetInventory().GetItem("BirchfireRounds", -1, true)?.m_stack ?? 0;

    /// <summary>
    /// The held gun is found under the left-hand visual attachment.
    /// </summary>
    private static HeldGun Held(Player wielder) => wielder.GetVisEquipment().m_leftHand.GetComponentInChildren<HeldGun>();

    private static Vector3 Barrel(Player wielder) => Held(wielder).BarrelRotation * Vector3.forward;

    /// <summary>
    /// A dot product of at least 0.9999 allows about 0.8 degrees between the two directions.
    /// </summary>
    private static void AssertAlong(Vector3 expected, Vector3 actual) =>
        Assert.InRange(Vector3.Dot(expected.normalized, actual.normalized), 0.9999f, 1.0001f);
}
