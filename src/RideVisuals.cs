using System;
using System.Collections.Generic;
using Jotunn;
using UnityEngine;

namespace CorewoodFortified
{
	/// <summary>
	///   Draws the trolley on everyone's client during a ride: a length of chain from the bolt, a bar at the grips,
	///   and the rider's arms raised to hold it.
	/// </summary>
	[DefaultExecutionOrder(10000)]
	public class RideVisuals : MonoBehaviour
	{
		// Ride state lives on the player's ZDO, which replicates like any other, so it works without RPCs; only the owner writes it.
		internal const string KeyRiding = "mm_cf_zl_ride";
		// Travel axis and the bolt's height above the rider's feet
		internal const string KeyAxis = "mm_cf_zl_axis";
		/// <summary>
		/// Stored in world units, and read back with a default of 2.3 when absent.
		/// </summary>
		internal const string KeyHang = "mm_cf_zl_hang";
		// Whether the grips are held at all
		internal const string KeyHands = "mm_cf_zl_hands";

		// How far the strap starts below the bolt when the trolley model doesn't say.
		private const float DefaultStrapDrop = 0.1f;

		// Half the distance between the hands on the bar.
		private const float GripHalfWidth = 0.21f;

		private static readonly Dictionary<Player, Rider> s_riders = new Dictionary<Player, Rider>();
		private static readonly List<Player> s_gone = new List<Player>();
		private static bool s_boneWarning;
		private static bool s_failureLogged;


		/// <summary>
		///   Writes the owner's ride state to their ZDO so every client can draw it.
		/// </summary>
		internal static void MarkRiding(Player player, bool riding, Vector3 axis, float hang, bool hands)
		{
			try
			{
				var nview = player != null ? player.GetComponent<ZNetView>() : null;
				if (nview == null || !nview.IsValid() || !nview.IsOwner())
				{
					return;
				}
				var zdo = nview.GetZDO();
				// When the ride ends only the flag is written, and the other keys keep their last
				// values.
				zdo.Set(KeyRiding, riding);
				if (riding)
				{
					zdo.Set(KeyAxis, axis);
					zdo.Set(KeyHang, hang);
					zdo.Set(KeyHands, hands);
				}
			}
			catch (Exception e)
			{
				ZiplineMessages.LogWarning("Marking the zipline rider failed: " + e.Message);
			}
		}


		private void LateUpdate()
		{
			try
			{
				foreach (var player in Player.GetAllPlayers())
				{
					if (player == null)
					{
						continue;
					}
					var riding = IsRiding(player);
					// A rider is created on the first frame the flag is seen and reused for every
					// later frame of the same ride.
					var known = s_riders.TryGetValue(player, out var rider);
					if (riding && !known)
					{
						rider = Create(player);
						s_riders[player] = rider;
					}
					else if (!riding && known)
					{
						Remove(player, rider);
						// The entry was just removed, so posing is skipped for this player.
						continue;
					}
					if (riding && rider != null)
					{
						Pose(rider);
					}
				}
				// Dispose of the trolley of anyone who left or died before the ride ended.
				s_gone.Clear();
				// Dead or removed players are collected first and removed afterwards, because
				// removing entries while enumerating the dictionary would throw.
				foreach (var pair in s_riders)
				{
					if (pair.Key == null || !IsRiding(pair.Key))
					{
						s_gone.Add(pair.Key);
					}
				}
				foreach (var lost in s_gone)
				{
					Remove(lost, s_riders[lost]);
				}
			}
			catch (Exception e)
			{
				// This runs every frame, so a repeating fault is logged only once.
				if (!s_failureLogged)
				{
					s_failureLogged = true;
					ZiplineMessages.LogWarning("Drawing zipline riders failed (reported once): " + e);
				}
			}
		}


		private static bool IsRiding(Player player)
		{
			if (player == null)
			{
				return false;
			}
			var nview = player.GetComponent<ZNetView>();
			// A dead player counts as not riding even if the flag is still set.
			return nview != null && nview.IsValid() && nview.GetZDO().GetBool(KeyRiding, false) && !player.IsDead();
		}


		private static Rider Create(Player player)
		{
			var rider = new Rider { Player = player, NView = player.GetComponent<ZNetView>() };
			rider.Trolley = ZiplineVisuals.MakeTrolley(out rider.Strap, out rider.Bar);
			if (rider.Strap != null)
			{
				// How far the strap's origin sits below the bolt.
				rider.StrapDrop = -rider.Strap.localPosition.y;
			}
			return rider;
		}


		private static void Remove(Player player, Rider rider)
		{
			if (rider != null && rider.Trolley != null)
			{
				Destroy(rider.Trolley);
			}
			s_riders.Remove(player);
		}


		private static void Pose(Rider r)
		{
			// Without a valid ZDO there is no ride state to read; the trolley keeps its last pose.
			var zdo = r.NView != null && r.NView.IsValid() ? r.NView.GetZDO() : null;
			if (zdo == null || r.Trolley == null)
			{
				return;
			}
			var player = r.Player;
			var tr = player.transform;
			var feet = tr.position;
			// The stored axis is flattened to horizontal, and it falls back to the rider's facing
			// when nothing usable is left after flattening.
			float hang = zdo.GetFloat(KeyHang, 2.3f);
			var axis = zdo.GetVec3(KeyAxis, tr.forward);
			axis.y = 0f;
			if (axis.sqrMagnitude < 0.0001f)
			{
				axis = tr.forward;
			}
			axis.Normalize();
			// The bone search runs once per ride, even when it fails.
			if (!r.BonesSearched)
			{
				FindBones(r, feet);
			}
			// The bolt hangs the stored height above the rider's feet, facing along the wire.
			var bolt = feet + Vector3.up * hang;
			r.Trolley.transform.SetPositionAndRotation(bolt, Quaternion.LookRotation(axis, Vector3.up));
			// The grips sit at the arms' reach, or just below the bolt when no bones were found; the clamp keeps them under the strap's start.
			float reach = r.Reach > 0.5f ? r.Reach : hang - 0.3f;
			// With a hang of 2.3 and a drop of 0.1, the reach stays between 1.1 and 2.12.
			reach = Mathf.Clamp(reach, hang - 1.2f, hang - r.StrapDrop - 0.08f);
			var grips = feet + Vector3.up * reach;
			if (r.Bar != null)
			{
				// The bar turns with the rider.
				r.Bar.SetPositionAndRotation(grips, tr.rotation);
			}
			if (r.Strap != null)
			{
				// The strap stretches from its origin down to the grips.
				r.Strap.localScale = new Vector3(1f, Mathf.Max(0.05f, bolt.y - r.StrapDrop - grips.y), 1f);
			}
			bool hands = zdo.GetBool(KeyHands, true);
			if (hands && r.Left != null && r.Right != null)
			{
				var right = tr.right;
				var back = -tr.forward;
				// One hand either side of the grips, elbows bent out to the side, back and down.
				SolveArm(r.Left, grips - right * GripHalfWidth, -right + back * 0.35f + Vector3.down * 0.2f);
				SolveArm(r.Right, grips + right * GripHalfWidth, right + back * 0.35f + Vector3.down * 0.2f);
			}
		}


		// Finds the arm bones through the humanoid avatar, or else by name.
		private static void FindBones(Rider r, Vector3 feet)
		{
			// This is set first so that a failed or throwing search is not retried every frame.
			r.BonesSearched = true;
			try
			{
				var anim = r.Player.GetComponentInChildren<Animator>();
				if (anim != null && anim.isHuman)
				{
					r.Left = Bones(anim.GetBoneTransform(HumanBodyBones.LeftUpperArm), anim.GetBoneTransform(HumanBodyBones.LeftLowerArm),
						anim.GetBoneTransform(HumanBodyBones.LeftHand));
					r.Right = Bones(anim.GetBoneTransform(HumanBodyBones.RightUpperArm), anim.GetBoneTransform(HumanBodyBones.RightLowerArm),
						anim.GetBoneTransform(HumanBodyBones.RightHand));
				}
				// The name search covers rigs that are not humanoid and avatars that lack one of
				// the arm bones.
				if (r.Left == null || r.Right == null)
				{
					var scope = anim != null ? anim.transform : r.Player.transform;
					r.Left = Bones(Find(scope, "LeftArm"), Find(scope, "LeftForeArm"), Find(scope, "LeftHand"));
					r.Right = Bones(Find(scope, "RightArm"), Find(scope, "RightForeArm"), Find(scope, "RightHand"));
				}
				if (r.Left == null || r.Right == null)
				{
					if (!s_boneWarning)
					{
						s_boneWarning = true;
						ZiplineMessages.LogWarning("Could not find the arm bones; zipline riders hang without raised arms.");
					}
					return;
				}
				var shoulders = (r.Left[0].position.y + r.Right[0].position.y) * 0.5f;
				// How high the hands reach: shoulder height above the feet plus most of the arm's length.
				float extension = shoulders - feet.y;
				// With shoulders 1.5 above the feet and an arm 0.6 long, the reach is 1.5 + 0.564
				// = 2.064.
				r.Reach = extension + Length(r.Left) * 0.94f;
			}
			catch (Exception e)
			{
				r.Left = r.Right = null;
				ZiplineMessages.LogWarning("Looking up the arm bones failed: " + e.Message);
			}
		}


		private static Transform[] Bones(Transform upper, Transform lower, Transform hand)
		{
			// The three bones must form a parent chain, or the rotations below would not carry the
			// hand.
			if (upper == null || lower == null || hand == null || !lower.IsChildOf(upper) || !hand.IsChildOf(lower))
			{
				return null;
			}
			return new[] { upper, lower, hand };
		}


		private static float Length(Transform[] arm)
		{
			return (arm[1].position - arm[0].position).magnitude + (arm[2].position - arm[1].position).magnitude;
		}


		/// <summary>
		/// This matches the part of a bone name after its last colon, ignoring case, so
		/// "mixamorig:LeftHand" matches "LeftHand".
		/// </summary>
		private static Transform Find(Transform root, string name)
		{
			foreach (var t in root.GetComponentsInChildren<Transform>(true))
			{
				var n = t.name;
				int colon = n.LastIndexOf(':');
				if (colon >= 0)
				{
					n = n.Substring(colon + 1);
				}
				if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
				{
					return t;
				}
			}
			return null;
		}


		/// <summary>
		///   Two-bone IK: turns the upper and lower arm so the hand reaches the target,
		///   then rolls the arm about the shoulder-to-target line so the elbow bends toward the pole direction.
		/// </summary>
		private static void SolveArm(Transform[] arm, Vector3 target, Vector3 pole)
		{
			var root = arm[0];
			var elbow = arm[1];
			var tip = arm[2];
			var rootPos = root.position;
			var elbowPos = elbow.position;
			var tipPos = tip.position;
			float upperLen = (elbowPos - rootPos).magnitude;
			float lowerLen = (tipPos - elbowPos).magnitude;
			if (upperLen < 0.0001f || lowerLen < 0.0001f)
			{
				return;
			}
			// Never past a fully straight arm nor short of a fully folded one.
			float dist = Mathf.Clamp((target - rootPos).magnitude, Mathf.Abs(upperLen - lowerLen) + 0.001f, upperLen + lowerLen - 0.001f);
			float rootAngle = Angle(tipPos - rootPos, elbowPos - rootPos);
			float tipAngle = Angle(rootPos - elbowPos, tipPos - elbowPos);
			float targetRoot = Mathf.Acos(Mathf.Clamp((lowerLen * lowerLen - upperLen * upperLen - dist * dist) / (-2f * upperLen * dist), -1f, 1f));
			float targetTip = Mathf.Acos(Mathf.Clamp((dist * dist - upperLen * upperLen - lowerLen * lowerLen) / (-2f * upperLen * lowerLen), -1f, 1f));
			// A straight arm gives no bend plane, so the pole is used to choose one instead.
			var plane = Vector3.Cross(tipPos - rootPos, elbowPos - rootPos);
			if (plane.sqrMagnitude < 0.00000001f)
			{
				plane = Vector3.Cross(tipPos - rootPos, pole);
			}
			if (plane.sqrMagnitude < 0.00000001f)
			{
				return;
			}
			plane.Normalize();
			// Bend the elbow and shoulder to the lengths the target needs, then swing the arm onto the target.
			elbow.rotation = Quaternion.AngleAxis((targetTip - tipAngle) * Mathf.Rad2Deg, plane) * elbow.rotation;
			root.rotation = Quaternion.AngleAxis((targetRoot - rootAngle) * Mathf.Rad2Deg, plane) * root.rotation;
			// Measured from the hand's new position after both bends, this aims the now-correct
			// arm length at the target.
			root.rotation = Quaternion.FromToRotation(tip.position - rootPos, target - rootPos) * root.rotation;
			var toTarget = target - rootPos;
			if (toTarget.sqrMagnitude < 0.00000001f)
			{
				return;
			}
			toTarget.Normalize();
			// Roll the arm about the shoulder-to-target line so the elbow points toward the pole.
			var bend = Vector3.ProjectOnPlane(elbow.position - rootPos, toTarget);
			var wanted = Vector3.ProjectOnPlane(pole, toTarget);
			if (bend.sqrMagnitude >= 0.00000001f && wanted.sqrMagnitude >= 0.00000001f)
			{
				root.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(bend, wanted, toTarget), toTarget) * root.rotation;
			}
		}


		private static float Angle(Vector3 u, Vector3 v)
		{
			float mags = u.magnitude * v.magnitude;
			return mags < 0.00000001f ? 0f : Mathf.Acos(Mathf.Clamp(Vector3.Dot(u, v) / mags, -1f, 1f));
		}


		private void OnDestroy()
		{
			// Clean up every trolley still drawn.
			foreach (var pair in s_riders)
			{
				var rider = pair.Value;
				if (rider != null && rider.Trolley != null)
				{
					Destroy(rider.Trolley);
				}
			}
			s_riders.Clear();
		}


		private sealed class Rider
		{
			public Player Player;
			public ZNetView NView;
			public GameObject Trolley;
			public Transform Strap;
			public Transform Bar;
			public bool BonesSearched;
			public Transform[] Left, Right;
			public float Reach;
			public float StrapDrop = DefaultStrapDrop;
		}
	}
}
