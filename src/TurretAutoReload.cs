/*
 * Tops up turrets from nearby containers over RPCs. Init records, per turret prefab, an on-switch,
 * a range and the allowed ammo names. It keys them by prefab name hash, and Awake matches that key
 * to the ZDO's prefab. Every five seconds the turret's owner asks the closest usable chest for the
 * missing count. The chest's owner removes what it can and answers through RPC_GiveAmmo. If the
 * turret changed owner meanwhile, the ammo is passed on or dropped at the turret. m_waitingUntil
 * blocks new requests until an answer or the timeout.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified
{
	// Refills a turret from the closest chest in range that its builder may open.
	internal sealed class TurretAutoReload : MonoBehaviour
	{
		private const string RpcTakeAmmo = "CF_TurretTakeAmmo";
		private const string RpcGiveAmmo = "CF_TurretGiveAmmo";
		private const string RpcPassAmmo = "CF_TurretPassAmmo";

		private const float CheckInterval = 5f;
		private const float ReplyTimeout = 10f;
		private const float RangeTolerance = 1f;

		public static void Init(GameObject prefab, System.Func<bool> isOn, System.Func<float> range)
		{
			Turret turret = prefab.GetComponent<Turret>();

			if (!turret)
			{
				Jotunn.Logger.LogWarning($"[CorewoodFortified] {prefab.name} has no Turret component, it will not reload from chests.");
				return;
			}

			Kind kind = new Kind { m_isOn = isOn, m_range = range };

			foreach (Turret.AmmoType ammo in turret.m_allowedAmmo)
			{
				if (ammo.m_ammo) {
					kind.m_ammo.Add(ammo.m_ammo.name);
				}
			}

			// Registering the same prefab again replaces its earlier Kind.
			s_kinds[prefab.name.GetStableHashCode()] = kind;
			prefab.AddComponent<TurretAutoReload>();
		}

		private sealed class Kind
		{
			public System.Func<bool> m_isOn;
			public System.Func<float> m_range;
			public readonly HashSet<string> m_ammo = new HashSet<string>();
		}

		private static readonly Dictionary<int, Kind> s_kinds = new Dictionary<int, Kind>();

		private Turret m_turret;
		private Kind m_kind;
		private ZNetView m_nview;
		private float m_nextCheck;
		private float m_waitingUntil;

		private void Awake()
		{
			m_turret = GetComponent<Turret>();
			m_nview = GetComponent<ZNetView>();

			// A turret whose prefab was never passed to Init keeps the component disabled.
			if (!m_turret || !m_nview || m_nview.GetZDO() == null || !s_kinds.TryGetValue(m_nview.GetZDO().GetPrefab(), out m_kind))
			{
				enabled = false;
				return;
			}

			// RpcTakeAmmo is not registered here. Containers register it in the Container_Awake
			// postfix.
			m_nview.Register<string, int>(RpcGiveAmmo, RPC_GiveAmmo);
			m_nview.Register<string, int>(RpcPassAmmo, RPC_PassAmmo);

			// Stagger the turrets spawned together on load, they all ask within seconds
			m_nextCheck = Time.time + Random.Range(1f, CheckInterval);
		}

		private void Update()
		{
			if (Time.time < m_nextCheck) {
				return;
			}

			// The timer moves on before the checks below, so a skipped turret also waits a full
			// interval.
			m_nextCheck = Time.time + CheckInterval;

			if (!m_kind.m_isOn() || !m_nview.IsValid() || !m_nview.IsOwner() || Time.time < m_waitingUntil) {
				return;
			}

			// For example, with a maximum of 20 and 7 loaded, 13 are requested.
			int space = m_turret.m_maxAmmo - m_turret.GetAmmo();

			if (space > 0) {
				RequestAmmo(space);
			}
		}

		private void RequestAmmo(int space)
		{
			// Only more of the loaded ammo, or any allowed ammo when empty
			string loaded = m_turret.GetAmmo() > 0 ? m_turret.GetAmmoType() : null;

			// Only a chest the turret's builder may open
			long creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
			float range = m_kind.m_range();
			Vector3 position = transform.position;

			Container best = null;
			string bestAmmo = null;
			float bestDistance = float.MaxValue;

			// The closest chest in range that holds usable ammo
			s_containers.RemoveAll(container => !container);

			foreach (Container container in s_containers)
			{
				float distance = Vector3.Distance(position, container.transform.position);

				// Distance is compared first, so the access and inventory checks run only for
				// chests closer than the best so far.
				if (distance <= range && distance < bestDistance && CanTakeFrom(container, creator))
				{
					string ammo = FindAmmo(container.GetInventory(), loaded);

					if (ammo != null)
					{
						best = container;
						bestAmmo = ammo;
						bestDistance = distance;
					}
				}
			}

			if (!best) {
				return;
			}

			// The chest's owner does the taking
			m_waitingUntil = Time.time + ReplyTimeout;
			best.m_nview.InvokeRPC(RpcTakeAmmo, m_nview.GetZDO().m_uid, bestAmmo, space);
		}

		// The first allowed ammo in the chest, limited to the loaded type when there is one.
		private string FindAmmo(Inventory inventory, string loaded)
		{
			foreach (Turret.AmmoType ammo in m_turret.m_allowedAmmo)
			{
				if (ammo.m_ammo && (loaded == null || ammo.m_ammo.name == loaded) && inventory.CountItems(ammo.m_ammo.m_itemData.m_shared.m_name, -1, true) > 0) {
					return ammo.m_ammo.name;
				}
			}

			return null;
		}

		private static readonly List<Container> s_containers = new List<Container>();

		[HarmonyPatch(typeof(Container), "Awake")]
		private static class Container_Awake
		{
			private static void Postfix(Container __instance)
			{
				if (!__instance.m_nview || __instance.m_nview.GetZDO() == null) {
					return;
				}

				s_containers.Add(__instance);
				// The lambda captures this container, so one shared method serves every chest.
				__instance.m_nview.Register<ZDOID, string, int>(RpcTakeAmmo, (sender, turretId, ammo, amount) => RPC_TakeAmmo(__instance, sender, turretId, ammo, amount));
			}
		}

		// A built chest, not a wagon, ship or tombstone, that the given player may open.
		private static bool CanTakeFrom(Container container, long creator)
		{
			return container.m_nview && container.m_nview.IsValid() && !container.m_wagon && container.GetComponent<Piece>() && !container.GetComponent<TombStone>() && !container.GetComponentInParent<Ship>() && container.CheckAccess(creator);
		}

		// Runs on the chest's owner. The count taken is always answered, zero included.
		private static void RPC_TakeAmmo(Container container, long sender, ZDOID turretId, string ammo, int amount)
		{
			// The answer goes to the turret's current owner
			ZDO turret = ZDOMan.instance.GetZDO(turretId);
			// Without a turret owner there is nobody to answer, so nothing is taken.
			long reply = turret != null ? turret.GetOwner() : 0L;

			if (reply == 0) {
				return;
			}

			int taken = 0;
			GameObject prefab = ZNetScene.instance.GetPrefab(ammo);
			ItemDrop itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;

			// The chest side repeats the checks: it must be the owner and not in use. The ammo
			// must be listed for the turret's prefab, and the chest must be within the turret's
			// range plus one unit and open to the turret's builder.
			if (container.m_nview.IsOwner() && !container.IsInUse() && amount > 0 && itemDrop && s_kinds.TryGetValue(turret.GetPrefab(), out Kind kind) && kind.m_ammo.Contains(ammo) && Vector3.Distance(turret.GetPosition(), container.transform.position) <= kind.m_range() + RangeTolerance && CanTakeFrom(container, turret.GetLong(ZDOVars.s_creator, 0L)))
			{
				string item = itemDrop.m_itemData.m_shared.m_name;

				// For example, 13 requested from a chest holding 5 takes 5.
				taken = Mathf.Min(amount, container.GetInventory().CountItems(item, -1, true));
				if (taken > 0) {
					container.GetInventory().RemoveItem(item, taken, -1, true);
				}
			}

			// Addressed to the turret's ZDO, this runs RPC_GiveAmmo on that turret at the owner
			// peer.
			ZRoutedRpc.instance.InvokeRoutedRPC(reply, turretId, RpcGiveAmmo, ammo, taken);
		}

		private void RPC_GiveAmmo(long sender, string ammo, int count)
		{
			if (m_nview.IsOwner())
			{
				LoadAmmo(ammo, count);
			}
			else if (count > 0)
			{
				// Ownership moved meanwhile: pass the ammo on to the current owner
				long owner = m_nview.GetZDO().GetOwner();
				// With no owner to pass to, the ammo is spawned at the turret so it is not lost.
				if (owner != 0) {
					ZRoutedRpc.instance.InvokeRoutedRPC(owner, m_nview.GetZDO().m_uid, RpcPassAmmo, ammo, count);
				} else {
					DropAmmo(ammo, count);
				}
			}
		}

		private void RPC_PassAmmo(long sender, string ammo, int count)
		{
			if (m_nview.IsOwner()) {
				LoadAmmo(ammo, count);
			} else if (count > 0) {
				// A second change of owner is not passed on again. The ammo is dropped.
				DropAmmo(ammo, count);
			}
		}

		private void LoadAmmo(string ammo, int count)
		{
			m_waitingUntil = 0f;

			if (count <= 0) {
				return;
			}

			int loaded = m_turret.GetAmmo();
			int added = 0;

			// Only what fits, and only onto the same ammo type
			if (m_turret.IsItemAllowed(ammo) && (loaded == 0 || m_turret.GetAmmoType() == ammo)) {
				// For example, with a maximum of 20, 7 loaded and 15 received, 13 are loaded and 2
				// are dropped.
				added = Mathf.Clamp(m_turret.m_maxAmmo - loaded, 0, count);
			}

			if (added > 0)
			{
				ZDO zdo = m_nview.GetZDO();
				zdo.Set(ZDOVars.s_ammo, loaded + added);
				zdo.Set(ZDOVars.s_ammoType, ammo);

				Transform body = m_turret.m_turretBody.transform;
				m_turret.m_addAmmoEffect.Create(body.position, body.rotation);
				m_turret.UpdateVisualBolt();
			}

			// What did not fit is dropped at the turret
			if (count > added) {
				DropAmmo(ammo, count - added);
			}
		}

		private void DropAmmo(string ammo, int count)
		{
			GameObject prefab = ZNetScene.instance.GetPrefab(ammo);
			ItemDrop itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;

			if (!itemDrop) {
				return;
			}

			// A stack of at least 1 keeps the loop finite. With 45 items and a stack of 20, it
			// drops stacks of 20, 20 and 5.
			int stack = Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);

			while (count > 0)
			{
				int dropping = Mathf.Min(count, stack);
				// Each stack appears one unit above the turret's position.
				GameObject drop = Instantiate(prefab, transform.position + Vector3.up, Quaternion.identity);

				drop.GetComponent<ItemDrop>().SetStack(dropping);

				count -= dropping;
			}
		}
	}
}
