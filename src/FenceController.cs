/*
 * Decides whether a controller piece is live from a ZDO-synced power counter that it refills by
 * taking Eitr out of its own container. Each valid instance joins a shared static list and runs
 * CheckState on a repeating timer. Only the ZDO owner changes the stored power and the live flag;
 * every client then mirrors the live flag on its "_enabled" child. Alt+use sends a toggle RPC to
 * the owner, which flips the off flag, broadcasts the switch effect to everybody and checks again
 * at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// The fence controller: holds a store of Eitr and, while Eitr is loaded into its store, powers
/// the Corewood Fences inside Radius. The power counts down visibly until it runs out,
/// and then the fence loses its lightning until the next Eitr is put in. Use the block
/// for its store, alt+use to switch its power off entirely.
/// </summary>
internal sealed class FenceController : MonoBehaviour, Hoverable, Interactable
{
	/// <summary>
	/// The store's container gets this name, and FencePatches compares inventory names with it to
	/// refuse anything but Eitr.
	/// </summary>
	public const string ContainerName = "$piece_mm_corewood_fence_controller";
	private const string EitrName = "$item_eitr";
	private const string KeyLive = "cwf_fence_live";
	private const string KeyTurnedOff = "cwf_fence_turned_off";
	private const string KeyPower = "cwf_fence_power";
	/// <summary>
	/// Power drops by this much on each live check, so it counts seconds of live time. For example,
	/// fenceEitrMinutes 2 gives 120 seconds, which is 240 checks.
	/// </summary>
	private const float CheckInterval = 0.5f;
	private const float MarkerShowTime = 0.5f;
	public CircleProjector m_areaMarker;
	public EffectList m_activateEffect = new();
	public EffectList m_deactivateEffect = new();

	public static float Radius => MainConfig.fenceControllerRadius.Value;

	/// <summary>
	/// Instances are added in Awake only when the view is valid, and removed in OnDestroy.
	/// </summary>
	public static readonly List<FenceController> s_all = new();

	private ZNetView m_nview;
	private Piece m_piece;
	private Container m_container;
	private GameObject m_onVisual;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_piece = GetComponent<Piece>();
		m_container = GetComponentInChildren<Container>(true);
		m_onVisual = transform.Find("_enabled")?.gameObject;

		// The marker radius is set before the validity check, so it matches the config even when
		// the view is not valid.
		if (m_areaMarker)
		{
			m_areaMarker.m_radius = Radius;
		}
		if (!m_nview || !m_nview.IsValid())
		{
			return;
		}
		if (m_areaMarker)
		{
			m_areaMarker.gameObject.SetActive(false);
		}
		m_nview.Register("CWF_ToggleFenceController", RPC_Toggle);
		m_nview.Register<bool>("CWF_FenceControllerEffect", RPC_SwitchEffect);
		s_all.Add(this);
		UpdateVisuals();
		// The random first delay spreads controllers that load together across the interval.
		InvokeRepeating(nameof(CheckState), Random.Range(0f, CheckInterval), CheckInterval);
	}

	private void Update()
	{
		if (m_areaMarker && m_areaMarker.gameObject.activeSelf)
		{
			m_areaMarker.m_radius = Radius;
		}
	}

	private void OnDestroy()
	{
		s_all.Remove(this);
	}

	private void CheckState()
	{
		if (!m_nview.IsValid())
		{
			return;
		}
		if (m_nview.IsOwner())
		{
			ZDO zdo = m_nview.GetZDO();
			// power left, in seconds; each loaded Eitr adds fenceEitrMinutes
			float power = zdo.GetFloat(KeyPower, 0f);
			bool wanted = !IsTurnedOff() && HasFenceInRange();
			// Eitr is taken only once power has run out and a fence is wanted. A full store
			// therefore drains one item at a time, and a switched-off controller keeps its
			// remaining power.
			if (wanted && power <= 0f && TakeEitr())
			{
				power += MainConfig.fenceEitrMinutes.Value * 60f;
			}
			bool live = wanted && power > 0f;
			if (live)
			{
				// For example, 0.3 seconds left clamps to 0 here, and the next wanted check takes
				// another Eitr.
				power = Mathf.Max(0f, power - CheckInterval);
			}
			// The value is written only when it changed, so a controller that is not live does not
			// set the same value every check.
			if (!Mathf.Approximately(power, zdo.GetFloat(KeyPower, 0f)))
			{
				zdo.Set(KeyPower, power);
			}
			if (live != IsLive())
			{
				zdo.Set(KeyLive, live);
			}
		}
		// Non-owners skip the block above and only show the live flag that the owner wrote.
		UpdateVisuals();
	}

	private bool HasFenceInRange()
	{
		foreach (ElectricFence fence in ElectricFence.s_all)
		{
			if (fence && InRange(fence.transform.position))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Takes one Eitr out of the store. Owner only.
	/// </summary>
	private bool TakeEitr()
	{
		Inventory inventory = m_container ? m_container.GetInventory() : null;
		if (inventory == null)
		{
			return false;
		}
		// This removes a single item from the first Eitr stack found and returns whether that
		// removal succeeded.
		foreach (ItemDrop.ItemData item in inventory.GetAllItems())
		{
			if (IsEitr(item))
			{
				return inventory.RemoveOneItem(item);
			}
		}
		return false;
	}

	private int CountEitr()
	{
		Inventory inventory = m_container ? m_container.GetInventory() : null;
		return inventory == null ? 0 : inventory.CountItems(EitrName);
	}

	/// <summary>
	/// Only Eitr, by name so it is not tied to one item's instance.
	/// </summary>
	public static bool IsEitr(ItemDrop.ItemData item)
	{
		return item != null && item.m_shared.m_name == EitrName;
	}

	private void UpdateVisuals()
	{
		if (m_onVisual)
		{
			m_onVisual.SetActive(IsLive());
		}
	}

	public bool IsLive()
	{
		return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyLive, false);
	}

	public bool IsTurnedOff()
	{
		return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyTurnedOff, false);
	}

	public bool InRange(Vector3 position)
	{
		return Utils.DistanceXZ(position, transform.position) <= Radius;
	}

	private void RPC_Toggle(long sender)
	{
		if (!m_nview.IsOwner())
		{
			return;
		}
		// The new state is read from the ZDO, so repeated toggles alternate.
		bool turnedOff = !IsTurnedOff();
		m_nview.GetZDO().Set(KeyTurnedOff, turnedOff);
		m_nview.InvokeRPC(ZNetView.Everybody, "CWF_FenceControllerEffect", turnedOff);
		CheckState();
	}

	private void RPC_SwitchEffect(long sender, bool turnedOff)
	{
		(turnedOff ? m_deactivateEffect : m_activateEffect).Create(
			transform.position, transform.rotation);
	}

	public string GetHoverText()
	{
		ShowAreaMarker();
		string pieceName = GetHoverName();
		if (!PrivateArea.CheckAccess(transform.position))
		{
			return Localization.instance.Localize(pieceName + "\n$piece_noaccess");
		}
		string state = IsTurnedOff() ? "$text_trap_controller_off" : IsLive() ? "$piece_guardstone_active" : "$text_fence_no_power";
		string verb = IsTurnedOff() ? "$piece_guardstone_activate" : "$piece_guardstone_deactivate";
		int eitr = CountEitr();
		return Localization.instance.Localize(pieceName + " (" + state + ")" +
			"\n$item_eitr: " + eitr + "\n" + PowerLine(eitr) +
			"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open" +
			"\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + verb);
	}

	private string PowerLine(int eitr)
	{
		// The estimate counts every Eitr still in the store at full value. For example, 90 seconds
		// stored plus 2 Eitr at 5 minutes gives 690 seconds, shown as "11m 30s".
		float power = m_nview.GetZDO().GetFloat(KeyPower, 0f) + eitr * MainConfig.fenceEitrMinutes.Value * 60f;
		if (power <= 0f)
		{
			return "<color=#FF8080>$text_fence_no_power</color>";
		}
		return "<color=#A8D8FF>$text_fence_power_lasts " + Duration(power) + "</color>";
	}

	/// <summary>
	/// "1h 05m" or "3m 12s".
	/// </summary>
	private static string Duration(float seconds)
	{
		// The ceiling makes 0.4 seconds show as "1s". For example, 3900 seconds gives 1 hour and 5
		// minutes, shown as "1h 05m".
		int total = Mathf.CeilToInt(seconds);
		int hours = total / 3600;
		int minutes = total % 3600 / 60;
		if (hours > 0)
		{
			return hours + "h " + minutes.ToString("00") + "m";
		}
		return minutes > 0 ? minutes + "m " + (total % 60).ToString("00") + "s" : (total % 60) + "s";
	}

	public string GetHoverName()
	{
		return m_piece ? m_piece.m_name : "";
	}

	public float GetHoverOffset()
	{
		return 0f;
	}

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		if (hold)
		{
			return false;
		}
		if (!alt)
		{
			return m_container && m_container.Interact(user, hold, alt);
		}
		// A refused alt+use still counts as handled, but it shows no message and sends no toggle.
		if (!PrivateArea.CheckAccess(transform.position, 0f, true))
		{
			return true;
		}
		// The message reads the state from before the toggle, because the owner flips it later
		// when the RPC arrives.
		user.Message(MessageHud.MessageType.Center,
			IsTurnedOff() ? "$text_fence_controller_turned_on" : "$text_fence_controller_turned_off");
		m_nview.InvokeRPC("CWF_ToggleFenceController");
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		return false;
	}

	public void ShowAreaMarker()
	{
		if (!m_areaMarker)
		{
			return;
		}
		m_areaMarker.gameObject.SetActive(true);
		// Each hover restarts the hide timer, so the marker stays up while hovered and hides
		// MarkerShowTime after hovering stops.
		CancelInvoke(nameof(HideAreaMarker));
		Invoke(nameof(HideAreaMarker), MarkerShowTime);
	}

	private void HideAreaMarker()
	{
		if (m_areaMarker)
		{
			m_areaMarker.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Sets a fence controller piece up: its store and its switch effects.
	/// </summary>
	public static void AddTo(GameObject piece, EffectList activate, EffectList deactivate)
	{
		Container container = piece.GetComponentInChildren<Container>(true);
		if (!container)
		{
			Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no Container, it cannot hold Eitr.");
		}
		else
		{
			// The container is tied to the piece's own view, named for the Eitr-only checks, and
			// left open to everyone.
			container.m_rootObjectOverride = piece.GetComponent<ZNetView>();
			container.m_name = ContainerName;
			container.m_privacy = Container.PrivacySetting.Public;
		}
		FenceController controller = piece.AddComponent<FenceController>();
		controller.m_activateEffect = activate;
		controller.m_deactivateEffect = deactivate;
	}
}
