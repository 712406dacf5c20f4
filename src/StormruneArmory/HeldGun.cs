/*
 * Places a gun model in a character's hand, points its barrel, and runs firing for the local
 * player. Mount re-parents the model under a pivot so that its bore lies along the pivot's forward
 * axis and its grip sits at the pivot origin. The HeldGun on the hand socket then turns that pivot
 * every LateUpdate. Magazine, added to the player by the plugin's attack prefix, decides each
 * frame whether to reload or fire. On a shot it spends ammo, stamina and durability and then
 * spawns pellets through Shoot. Shoot calls AimForShot so the barrel holds the shot's aim briefly.
 * EquippedGunAnimation counts the held guns on a player so that the animator culling change is
 * made once and undone once.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace StormruneArmory
{
    public sealed class HeldGun : MonoBehaviour
    {
        [SerializeField] private string itemId;
        [SerializeField] private Transform gripPivot;
        [SerializeField] private Transform muzzle;
        [SerializeField] private Transform secondMuzzle;
        private Player wielder;
        private ZNetView view;
        private EquippedGunAnimation animationLease;
        private Vector3 shotTarget;
        private Vector3 shotSightDirection;
        private float holdAimUntil;
        internal string ItemId { get { return itemId; } }
        internal Quaternion BarrelRotation { get { return gripPivot.rotation; } }
        /// <summary>
        /// Odd pellet indices use the second muzzle when there is one, so six pellets alternate: 0,
        /// 2 and 4 from the first muzzle, 1, 3 and 5 from the second. Index 0 is always the first
        /// muzzle.
        /// </summary>
        internal Transform Muzzle(int pellet)
        {
            return secondMuzzle && (pellet & 1) == 1 ? secondMuzzle : muzzle;
        }

        /// <summary>
        /// Markers Grip, BoreRear, Muzzle and SightUp are required. Marker throws
        /// InvalidDataException when one is missing, and SingleOrDefault throws when a name occurs
        /// more than once, including the optional Muzzle2.
        /// </summary>
        internal static void Mount(Transform socket, Transform model, string id)
        {
            var parts = model.GetComponentsInChildren<Transform>(true);
            Transform Marker(string name)
            {
                return parts.SingleOrDefault(u => u.name == name) ??
                    throw new InvalidDataException(id + " has no " + name + " marker.");
            }
            var grip = Marker("Grip");
            var boreRear = Marker("BoreRear");
            var muzzleMarker = Marker("Muzzle");
            // Both axes are taken in the model's own space before re-parenting, so they do not
            // depend on its current world pose; sightAxis only serves as the up hint and need not
            // be perpendicular to the bore.
            Vector3 boreAxis = model.InverseTransformPoint(muzzleMarker.position) -
                model.InverseTransformPoint(boreRear.position);
            Vector3 sightAxis = model.InverseTransformPoint(Marker("SightUp").position) -
                model.InverseTransformPoint(boreRear.position);
            var pivot = new GameObject("Stormrune grip").transform;
            pivot.SetParent(socket, false);
            model.SetParent(pivot, false);
            // LookRotation maps forward to the bore and up toward the sight. Its inverse turns the
            // model so that the bore points along the pivot's +Z and the sight along +Y.
            model.localRotation = Quaternion.Inverse(Quaternion.LookRotation(boreAxis, sightAxis));
            // This must follow the rotation, because the grip's position in pivot space depends on
            // it; subtracting that offset moves the grip onto the pivot origin.
            model.localPosition -= pivot.InverseTransformPoint(grip.position);
            HeldGun gun = socket.gameObject.AddComponent<HeldGun>();
            gun.itemId = id;
            gun.gripPivot = pivot;
            gun.muzzle = muzzleMarker;
            gun.secondMuzzle = parts.SingleOrDefault(t => t.name == "Muzzle2");
        }

        private void OnEnable() { BindHand(); }
        private void OnTransformParentChanged() { BindHand(); }
        private void OnDisable() { ReleaseHand(); }

        /// <summary>
        /// A gun counts as wielded only when its socket is directly the left or right hand of a
        /// VisEquipment. On any other parent the owner is null and the previous hold is released.
        /// </summary>
        private void BindHand()
        {
            var equipment = GetComponentInParent<VisEquipment>();
            bool inHand = equipment && (transform.parent == equipment.m_leftHand ||
                transform.parent == equipment.m_rightHand);
            var owner = inHand ? equipment.GetComponent<Player>() : null;
            // An unchanged owner, or a call arriving while disabled, does nothing; OnDisable has
            // already released in the second case.
            if (wielder == owner || !isActiveAndEnabled) return;
            ReleaseHand();
            if (!owner) return;
            wielder = owner;
            view = owner.GetComponent<ZNetView>();
            // On a dedicated server the wielder is recorded but no animation lease is taken.
            if (ZNet.instance && ZNet.instance.IsDedicated()) return;
            animationLease = owner.GetComponent<EquippedGunAnimation>() ??
                owner.gameObject.AddComponent<EquippedGunAnimation>();
            animationLease.Acquire();
        }

        private void ReleaseHand()
        {
            if (animationLease) animationLease.Release();
            animationLease = null;
            wielder = null;
            view = null;
        }

        /// <summary>
        /// Runs after animation, so the pivot rotation set here overrides the animated hand pose.
        /// </summary>
        private void LateUpdate()
        {
            if (!wielder || !gripPivot) return;
            Vector3 facing = wielder.transform.forward;
            // During the hold window after a shot, the local player's barrel stays on the shot
            // target instead of following the view.
            if (wielder == Player.m_localPlayer && Time.time < holdAimUntil)
            {
                PointAt(shotTarget, shotSightDirection);
                return;
            }
            Vector3 look = view && view.IsValid() ? view.GetZDO().GetVec3(ZDOVars.s_lookTarget, Vector3.zero) : Vector3.zero;
            // The local player uses its own look direction. Others use the synced look target
            // relative to the eye point, and fall back to body facing when no target is stored.
            Vector3 direction = wielder == Player.m_localPlayer ? wielder.GetLookDir() :
                look != Vector3.zero ? (look - wielder.GetEyePoint()).normalized : facing;
            // A direction at or behind the body's sideways plane is replaced by facing, so the
            // barrel never swings backward.
            if (Vector3.Dot(direction, facing) <= 0f) direction = facing;
            gripPivot.rotation = Quaternion.LookRotation(direction, wielder.transform.up);
        }

        internal void AimForShot(Vector3 target, Vector3 sightDirection)
        {
            shotTarget = target;
            shotSightDirection = sightDirection;
            // The aim is held for 0.35 seconds after a shot; LateUpdate re-applies it during that
            // time.
            holdAimUntil = Time.time + 0.35f;
            PointAt(target, sightDirection);
        }

        /// <summary>
        /// The pivot is first turned along the sight line to find where the bore end lies off that
        /// line. For two muzzles their midpoint is used. The pivot is then turned so a bore shifted
        /// by that offset runs to the target. If the target lies no more than 0.02 ahead along the
        /// sight, the plain sight rotation is kept.
        /// </summary>
        private void PointAt(Vector3 target, Vector3 sightDirection)
        {
            Vector3 up = wielder.transform.up;
            gripPivot.rotation = Quaternion.LookRotation(sightDirection, up);
            Vector3 boreEnd = secondMuzzle ? (muzzle.position + secondMuzzle.position) * 0.5f : muzzle.position;
            Vector3 boreOffset = Vector3.ProjectOnPlane(boreEnd - gripPivot.position, sightDirection);
            Vector3 bore = target - (gripPivot.position + boreOffset);
            if (Vector3.Dot(bore, sightDirection) > 0.02f)
                gripPivot.rotation = Quaternion.LookRotation(bore, up);
        }

        private static readonly int SightLayers = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character",
            "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

        internal static Vector3 SightTarget(Player player, Vector3 direction)
        {
            Vector3 eye = player.GetEyePoint();
            Vector3 start = eye;
            GameCamera gameCamera = GameCamera.instance;
            // When the shot direction is within about 5.7 degrees of the camera's forward, the ray
            // runs along the camera axis. It starts at the eye's depth along that axis, so the hit
            // point matches what the crosshair shows.
            if (gameCamera && Vector3.Dot(gameCamera.transform.forward, direction) > 0.995f)
            {
                Vector3 cameraPosition = gameCamera.transform.position;
                direction = gameCamera.transform.forward;
                start = cameraPosition + direction * Vector3.Dot(eye - cameraPosition, direction);
            }
            float distance = 260f;
            Vector3 target = start + direction * distance;
            // RaycastAll returns hits in no set order, so the loop keeps the nearest one by
            // shrinking distance. Hits on the shooter's own colliders are skipped. With no hit,
            // the point 260 units out is returned.
            foreach (RaycastHit hit in Physics.RaycastAll(start, direction, distance, SightLayers,
                QueryTriggerInteraction.Ignore))
            {
                if (hit.distance >= distance || hit.collider.transform.IsChildOf(player.transform)) continue;
                distance = hit.distance;
                target = hit.point;
            }
            return target;
        }
    }

    internal sealed class Magazine : MonoBehaviour
    {
        /// <summary>
        /// The shots fired since the last reload are kept as an invariant-culture integer string in
        /// the item's custom data, so the count stays with the item itself.
        /// </summary>
        private const string UsedKey = "Welvoto.Stormrune.ShotsUsed";
        private ItemDrop.ItemData equipped;
        private HeldGun equippedModel;
        private double readyAt, reloadAt;
        private bool reloading, triggerDown;

        /// <summary>
        /// Clears the tracked item and trigger state but keeps readyAt, so a shot's cooldown still
        /// applies after re-equipping.
        /// </summary>
        internal void Holster() { equipped = null; equippedModel = null; reloading = false; triggerDown = false; }

        internal void UpdateFire(Player player, ItemDrop.ItemData item, Weapon gun,
            bool pressed, bool held)
        {
            if (equipped != item) { Holster(); equipped = item; }
            // The HeldGun is looked up under the left hand by matching ItemId; until the model
            // exists, the frame returns without firing.
            if (!equippedModel)
            {
                foreach (var model in player.GetVisEquipment().m_leftHand.GetComponentsInChildren<HeldGun>())
                    if (model.ItemId == gun.Id) { equippedModel = model; break; }
                if (!equippedModel) return;
            }
            // Automatic guns fire while the button is held. Others fire on a press, or when held
            // only if the trigger was up the previous frame.
            bool trigger = gun.Automatic ? pressed || held : pressed || (held && !triggerDown);
            // Recorded before the blocking check, so a press made while blocked cannot fire later
            // as a fresh edge.
            triggerDown = pressed || held;
            if (player.InPlaceMode() || player.IsAttached() || player.IsSwimming() || player.InDodge() ||
                player.IsStaggering() || player.IsKnockedBack() || player.IsBlocking() ||
                player.InMinorAction() || !player.CanMove() || item.m_durability <= 0f)
            {
                // Any blocking state cancels a reload in progress. The next frame that gets past
                // this check starts it again with a new reloadAt.
                reloading = false;
                return;
            }
            double now = Time.fixedTimeAsDouble;
            int used = 0;
            // A missing or unparsable value leaves used at 0.
            if (item.m_customData.TryGetValue(UsedKey, out string value)) int.TryParse(value, out used);
            if (used >= gun.Capacity.Value)
            {
                if (!reloading)
                {
                    if (player.GetInventory().GetItem(gun.AmmoId, -1, true) == null) return;
                    // A reload waits for the last shot's cooldown first. With readyAt 10.5, now
                    // 10.2 and a reload of 2, it finishes at 12.5. It starts only if at least one
                    // round is carried.
                    reloadAt = System.Math.Max(readyAt, now) + gun.Reload.Value;
                    reloading = true;
                    player.Message(MessageHud.MessageType.Center, "Reloading " + gun.Title);
                }
                // The 0.0001 margin absorbs rounding when comparing fixed-step times, here and for
                // readyAt below.
                if (now + 0.0001 < reloadAt) return;
                used = 0;
                item.m_customData.Remove(UsedKey);
                reloading = false;
            }
            if (!trigger || now + 0.0001 < readyAt) return;
            Inventory inventory = player.GetInventory();
            var ammo = inventory.GetItem(gun.AmmoId, -1, true);
            if (ammo == null)
            {
                // The message appears only on a fresh press, not on every held frame.
                if (pressed) player.Message(MessageHud.MessageType.Center, "Needs " + gun.AmmoTitle);
                return;
            }
            float cost = gun.Automatic ? 1.2f : 2f;
            // The stamina check comes first, so no ammo is removed when stamina is short. Stamina
            // is spent only after the item removal succeeds.
            if (player.HaveStamina(cost) && inventory.RemoveItem(ammo, 1))
            {
                item.m_customData[UsedKey] = (used + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                readyAt = now + gun.Interval.Value;
                // Durability is clamped at 0; at 0 the blocking check above stops further shots.
                item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_useDurabilityDrain *
                    Game.m_durabilityRate);
                player.UseStamina(cost);
                Shoot(player, item, ammo, gun, equippedModel);
            }
        }

        /// <summary>
        /// One HitData template is shared by all pellets. Each pellet carries the full template
        /// damage, while skill gain and push force are divided by the pellet count.
        /// </summary>
        private static void Shoot(Player player, ItemDrop.ItemData gunItem, ItemDrop.ItemData ammo,
            Weapon gun, HeldGun held)
        {
            player.FaceLookDirection();
            Vector3 aim = player.GetAimDir(player.GetEyePoint()).normalized;
            Vector3 sightTarget = HeldGun.SightTarget(player, aim);
            held.AimForShot(sightTarget, aim);
            player.GetComponent<ZSyncAnimation>().SetTrigger(gunItem.m_shared.m_attack.m_attackAnimation);
            Transform visibleMuzzle = held.Muzzle(0);
            gunItem.m_shared.m_triggerEffect.Create(visibleMuzzle.position, held.BarrelRotation, null, 1f, -1,
                player.GetZDOID());
            HitData template = new HitData
            {
                m_damage = gunItem.GetDamage(),
                m_dodgeable = true,
                m_blockable = true,
                m_ranged = true,
                m_hitType = HitData.HitType.PlayerHit,
                m_skill = Skills.SkillType.Bows,
                m_skillLevel = player.GetSkillLevel(Skills.SkillType.Bows),
                m_skillRaiseAmount = Mathf.Min(1f, (gun.Interval.Value + gun.Reload.Value / gun.Capacity.Value) / 1.5f) / gun.Pellets.Value,
                m_itemLevel = (short)gunItem.m_quality,
                m_itemWorldLevel = (byte)gunItem.m_worldLevel,
                m_backstabBonus = 1f,
                m_pushForce = gunItem.m_shared.m_attackForce / gun.Pellets.Value
            };
            template.SetAttacker(player);
            template.m_damage.Modify(player.GetRandomSkillFactor(Skills.SkillType.Bows));
            player.GetSEMan().ModifyAttack(Skills.SkillType.Bows, ref template);
            for (int i = 0; i < gun.Pellets.Value; i++)
            {
                Vector3 origin = held.Muzzle(i).position;
                // Each pellet aims from its own muzzle to the shared sight target, so two muzzles
                // converge. If the target is not at least 0.02 ahead along the aim, the raw aim
                // direction is used.
                Vector3 toward = sightTarget - origin;
                Quaternion orientation = Quaternion.LookRotation(
                    Vector3.Dot(toward, aim) > 0.02f ? toward.normalized : aim,
                    player.transform.up);
                // A random point in the unit circle scaled by tan(spread) at unit forward distance
                // gives a cone with spread as its half-angle. At 5 degrees, offsets reach about
                // 0.087.
                Vector2 circle = Random.insideUnitCircle * Mathf.Tan(gun.Spread.Value * Mathf.Deg2Rad);
                Vector3 direction = orientation * new Vector3(circle.x, circle.y, 1f).normalized;
                var spawned = Instantiate(ArmoryPlugin.ProjectilePrefab, origin, Quaternion.LookRotation(direction));
                var projectile = spawned.GetComponent<Projectile>();
                projectile.Setup(player, direction * 75f, 12f, template, gunItem, ammo);
            }
        }
    }

    /// <summary>
    /// Counts the HeldGun instances on one player. The first Acquire saves the animator's culling
    /// mode and forces AlwaysAnimate; the last Release restores the saved mode, unless something
    /// has changed it since.
    /// </summary>
    internal sealed class EquippedGunAnimation : MonoBehaviour
    {
        private Animator rig;
        private AnimatorCullingMode originalMode;
        private int holders;
        internal void Acquire()
        {
            // The count rises even when no Animator is found, so each Acquire still pairs with one
            // Release.
            if (holders++ != 0) return;
            rig = GetComponentInChildren<Animator>();
            if (!rig) return;
            originalMode = rig.cullingMode;
            rig.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
        internal void Release()
        {
            if (--holders == 0 && rig && rig.cullingMode == AnimatorCullingMode.AlwaysAnimate)
                rig.cullingMode = originalMode;
        }
    }
}
