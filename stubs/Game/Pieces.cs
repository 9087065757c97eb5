// Stand-in for the game's own types (game stand-in): build pieces, piece tables, wear, doors, fires and wards.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IPlaced
{
    void OnPlaced();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Max,
        All = 100,
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public bool m_canBeRemoved = true;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_groundOnly;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public HashSet<Piece> m_enabledPieces = new HashSet<Piece>();
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    // Enabled pieces are those whose Piece is enabled; available ones are also known (or free to build)
    // and, with hideUnavailable, affordable. The tabs follow m_categories.
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_enabledPieces.Clear();
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        foreach (Piece.PieceCategory unused in m_categories)
        {
            m_availablePiecesByCategory.Add(new List<Piece>());
        }
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece || !piece.enabled)
            {
                continue;
            }
            m_enabledPieces.Add(piece);
            bool known = noPlacementCost || knownRecipies == null || knownRecipies.Contains(piece.m_name);
            if (!known || (hideUnavailable && !noPlacementCost && player && !player.HaveRequirements(piece)))
            {
                continue;
            }
            m_availablePieces.Add(piece);
            int tab = m_categories.IndexOf(piece.m_category);
            if (tab >= 0)
            {
                m_availablePiecesByCategory[tab].Add(piece);
            }
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
    }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public Action m_onDestroyed;
    public List<Collider> m_colliders;
    public Heightmap m_connectedHeightMap;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void ClearCachedSupport()
    {
        m_colliders = null;
    }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        // Takes the raw total in this stub, while the game's piece first scales the hit by its
        // damage modifiers.
        float damage = hit.m_damage.GetTotalDamage();
        if (!m_nview || !m_nview.IsValid() || damage <= 0f)
        {
            return;
        }
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Remove();
        }
    }

    public void Remove()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
}

// Opens and closes on use; the state lives in the ZDO.
public class Door : MonoBehaviour, Interactable
{
    public string m_name = "door";
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid())
        {
            return false;
        }
        if (!PrivateArea.CheckAccess(transform.position))
        {
            return true;
        }
        // Opens only to 1 in this stub. The game's door opens to 1 or -1 depending on which side
        // the user stands, and some doors need a key item.
        SetState(m_nview.GetZDO().GetInt(ZDOVars.s_state) == 0 ? 1 : 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void SetState(int state)
    {
        m_nview.GetZDO().Set(ZDOVars.s_state, state);
        (state == 0 ? m_closeEffects : m_openEffects).Create(transform.position, transform.rotation);
    }
}

// Burns its fuel item: using the fire, or the item on it, adds one from the user's inventory.
public class Fireplace : MonoBehaviour, Interactable
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public EffectList m_fuelAddedEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_fuelItem)
        {
            return false;
        }
        return AddFuelFrom(user, m_fuelItem.m_itemData.m_shared.m_name);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_fuelItem && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name && AddFuelFrom(user, item.m_shared.m_name);
    }

    private bool AddFuelFrom(Humanoid user, string fuel)
    {
        if (!m_nview || !m_nview.IsValid() || GetFuel() > m_maxFuel - 1f || user.GetInventory().CountItems(fuel) == 0)
        {
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        return true;
    }
}

// A ward: while enabled, only its builder may build or use things within its radius.
public class PrivateArea : MonoBehaviour, Interactable
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();
    public CircleProjector m_areaMarker;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview && m_nview.IsValid())
        {
            m_allAreas.Add(this);
        }
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    /// <summary>
    /// Only the builder has access in this stub, whereas the game's ward also admits the players
    /// its builder has permitted.
    /// </summary>
    private bool HaveLocalAccess() => Player.m_localPlayer && m_piece && m_piece.GetCreator() == Player.m_localPlayer.GetPlayerID();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid() || !HaveLocalAccess())
        {
            return false;
        }
        bool enabled = !IsEnabled();
        m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
        (enabled ? m_activateEffect : m_deactivateEffect).Create(transform.position, transform.rotation);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are ignored in this stub. In the game, with flash set, the ward that
        // refuses access flashes.
        foreach (PrivateArea area in m_allAreas)
        {
            if (area && area.IsEnabled() && Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius && !area.HaveLocalAccess())
            {
                return false;
            }
        }
        return true;
    }
}

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}

// A ledge trigger: a character touching it is helped up and over it, along the ledge's forward.
public class AutoJumpLedge : MonoBehaviour
{
    public float m_upVel = 1f;
    public float m_forwardVel = 1f;

    public void OnTriggerStay(Collider collider)
    {
        Character character = collider.GetComponent<Character>();
        if (character)
        {
            character.OnAutoJump(transform.forward, m_upVel, m_forwardVel);
        }
    }
}

// Runs the game's batched per-step updates; the stand-in has none of its own.
public class MonoUpdaters : MonoBehaviour
{
    public void FixedUpdate()
    {
    }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location && location.m_noBuild && Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius)
            {
                return true;
            }
        }
        return false;
    }
}

public enum LiquidType
{
    Water,
    Tar,
    All = 10,
}

public static class Floating
{
    // Only water here, at the zone system's level; with no zone system there is none.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance && type != LiquidType.Tar ? ZoneSystem.instance.m_waterLevel : float.MinValue;
    }
}
