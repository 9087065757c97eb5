/*
 * Moves a placed turret or organ cannon on every peer and rebuilds its building support at the new
 * spot. MoveTo checks CanBeMoved, claims ownership and broadcasts the move. Each peer's RPC_Moved
 * sets the transform, and the owner also stores the position and rotation in the ZDO. ResetSupport
 * then clears the WearNTear's cached colliders and support and moves its cache-clear handler to
 * the heightmap under the new position.
 */
using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified
{
	// Lets an installed turret or organ cannon be moved, and syncs the move to every peer.
	internal sealed class MovableTurret : MonoBehaviour
	{
		private const string RpcMoved = "CWF_TurretMoved";

		private ZNetView m_nview;
		private Turret m_turret;
		private WearNTear m_wear;

		public Turret Turret => m_turret;

		private static readonly AccessTools.FieldRef<Heightmap, System.Action> s_clearCache =
			AccessTools.FieldRefAccess<Heightmap, System.Action>("m_clearConnectedWearNTearCache");

		private void Awake()
		{
			m_nview = GetComponent<ZNetView>();
			m_turret = GetComponent<Turret>();
			m_wear = GetComponent<WearNTear>();

			if (m_nview && m_nview.GetZDO() != null)
			{
				// The RPC is registered only when a ZDO exists, so MoveTo has no effect on a peer
				// where Awake found none.
				m_nview.Register<Vector3, Quaternion>(RpcMoved, RPC_Moved);
			}
		}

		public bool Allowed() {
			return GetComponent<OrganCannon>()
				? MainConfig.enableOrganCannon.Value && MainConfig.cannonAllowMoving.Value
				: MainConfig.enableTurrets.Value && MainConfig.turretAllowMoving.Value;
		}

		public bool CanBeMoved()
		{
			return m_nview && m_nview.IsValid() && m_turret && Allowed();
		}

		public void MoveTo(Vector3 position, Quaternion rotation)
		{
			if (!CanBeMoved()) { return; }

			// Ownership is claimed first so that this peer, as owner, writes the ZDO when its own
			// copy of the broadcast runs.
			m_nview.ClaimOwnership();
			m_nview.InvokeRPC(ZNetView.Everybody, RpcMoved, position, rotation);
		}

		private void RPC_Moved(long sender, Vector3 position, Quaternion rotation)
		{
			if (!CanBeMoved()) { return;
			}

			transform.SetPositionAndRotation(position, rotation);

			if (m_nview.IsOwner())
			{
				m_nview.GetZDO().SetPosition(position);
				m_nview.GetZDO().SetRotation(rotation);
			}

			Physics.SyncTransforms();

			ResetSupport();
		}

		private void ResetSupport()
		{
			if (!m_wear) { return; }

			m_wear.m_colliders = null;
			m_wear.ClearCachedSupport();

			System.Action clear = m_wear.ClearCachedSupport;

			if (m_wear.m_connectedHeightMap)
			{
				// The handler leaves the old heightmap's event before joining the new one, so a
				// moved turret is not cleared by both.
				s_clearCache(m_wear.m_connectedHeightMap) -= clear;
			}

			m_wear.m_connectedHeightMap = Heightmap.FindHeightmap(transform.position);

			if (m_wear.m_connectedHeightMap)
			{
				s_clearCache(m_wear.m_connectedHeightMap) += clear;
			}
		}
	}
}
