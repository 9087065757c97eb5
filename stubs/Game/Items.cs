// Stand-in for the game's own types (game stand-in): items, recipes, inventories, containers, hits and projectiles.
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i other && this == other;
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Skills
{
    public enum SkillType
    {
        None,
    }
}

[System.Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
    public float m_projectileVel;
    public float m_projectileAccuracy;
    public int m_projectiles = 1;
    public float m_staggerMultiplier = 1f;
}

public class ItemDrop : MonoBehaviour
{
    [System.Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Ammo,
            Tool,
            AmmoNonEquipable,
        }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public string m_ammoType = "";
            public int m_maxStackSize = 1;
            public int m_value;
            public int m_toolTier;
            public float m_attackForce;
            public float m_backstabBonus = 1f;
            public bool m_blockable;
            public bool m_dodgeable;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        // A new stack of the same item; the shared data stays shared, as between the game's items.
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // The clone's own root is not the item's prefab; the prefab is found by name.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        m_itemData.m_dropPrefab = prefab ? prefab : ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in GameHost.LoadPrefabs())
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop)
            {
                drop.m_itemData.m_dropPrefab = prefab;
                m_items.Add(prefab);
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item && item.name == name)
            {
                return item;
            }
        }
        return null;
    }
}

// A grid of item stacks.
public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int room = 0;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (held.m_shared.m_name == item.m_shared.m_name)
            {
                room += Mathf.Max(0, held.m_shared.m_maxStackSize - held.m_stack);
            }
        }
        room += (m_width * m_height - m_inventory.Count) * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return room >= amount;
    }

    // Tops up stacks of the same item first, then fills empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (left > 0 && held != item && held.m_shared.m_name == item.m_shared.m_name)
            {
                int moved = Mathf.Min(left, held.m_shared.m_maxStackSize - held.m_stack);
                if (moved > 0)
                {
                    held.m_stack += moved;
                    left -= moved;
                }
            }
        }
        while (left > 0 && FindEmptySlot(out Vector2i slot))
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            stack.m_gridPos = slot;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData held = GetItemAt(pos.x, pos.y);
        if (held == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            return true;
        }
        if (held.m_shared.m_name != item.m_shared.m_name || held.m_stack + item.m_stack > held.m_shared.m_maxStackSize)
        {
            return false;
        }
        held.m_stack += item.m_stack;
        return true;
    }

    // Puts amount of the item into slot (x, y), merging onto the same item there when it fits.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge)
    {
        ItemDrop.ItemData held = GetItemAt(x, y);
        if (held != null && (!merge || held.m_shared.m_name != item.m_shared.m_name || held.m_stack + amount > held.m_shared.m_maxStackSize))
        {
            return false;
        }
        if (held != null)
        {
            held.m_stack += amount;
            return true;
        }
        ItemDrop.ItemData stack = item.Clone();
        stack.m_stack = amount;
        stack.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(stack);
        return true;
    }

    /// <summary>
    /// The quality and world-level arguments are ignored here, so every stack with this name is
    /// counted; the game's own inventory counts only items that also match the given quality and
    /// world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    /// <summary>
    /// The quality and world-level arguments are ignored here, so stacks are taken from the end of
    /// the list by name alone; the game's own inventory only takes items that also match the given
    /// quality and world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name == name)
            {
                int taken = Mathf.Min(amount, item.m_stack);
                item.m_stack -= taken;
                amount -= taken;
                if (item.m_stack <= 0)
                {
                    m_inventory.RemoveAt(i);
                }
            }
        }
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        if (--item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        return true;
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
            }
        }
        slot = default;
        return false;
    }
}

// The inventory panel's grid: dropping a dragged stack onto a slot moves it there, and an item
// already in that slot goes back to where the dragged stack came from.
public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData occupant = m_inventory.GetItemAt(pos.x, pos.y);
        if (occupant == item)
        {
            return true;
        }
        Vector2i from = item.m_gridPos;
        if (occupant != null && occupant.m_shared.m_name == item.m_shared.m_name && occupant.m_stack + amount <= occupant.m_shared.m_maxStackSize)
        {
            occupant.m_stack += amount;
        }
        else if (occupant != null)
        {
            m_inventory.m_inventory.Remove(occupant);
            fromInventory.m_inventory.Remove(item);
            occupant.m_gridPos = from;
            fromInventory.m_inventory.Add(occupant);
            item.m_gridPos = pos;
            m_inventory.m_inventory.Add(item);
            return true;
        }
        else
        {
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = pos;
            m_inventory.m_inventory.Add(moved);
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            fromInventory.m_inventory.Remove(item);
        }
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    private static Container s_container;
    private static bool s_visible;

    public static bool IsVisible() => s_visible;

    // Host API: the panel opened on a container, and closing it.
    public static void Show(Container container)
    {
        s_container = container;
        s_visible = true;
    }

    public static void Hide()
    {
        s_container = null;
        s_visible = false;
    }

    internal static bool IsShowing(Container container) => s_visible && s_container == container;
}

public class Vagon : MonoBehaviour
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();

    public Character m_attachedTo;

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);

    public bool IsAttached(Character character) => m_attachedTo && m_attachedTo == character;
}

public class TombStone : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Vagon m_wagon;
    public Piece m_piece;
    private Inventory m_inventory;

    public void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponentInParent<Piece>();
        m_inventory = new Inventory(m_name, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => InventoryGui.IsShowing(this);

    public bool CheckAccess(long playerID)
    {
        return m_privacy == PrivacySetting.Public || !m_piece || m_piece.GetCreator() == playerID;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        Player player = character as Player;
        if (!player || !CheckAccess(player.GetPlayerID()) || !PrivateArea.CheckAccess(transform.position))
        {
            character.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        InventoryGui.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public string GetHoverName() => m_name;
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        Turret,
    }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_lightning;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_lightning;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
            m_lightning *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_fire += other.m_fire * multiplier;
            m_lightning += other.m_lightning * multiplier;
        }
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable;
    public bool m_dodgeable;
    public Skills.SkillType m_skill;
    public byte m_itemWorldLevel;
    public HitType m_hitType;
    public Vector3 m_point;

    public HitData Clone() => (HitData)MemberwiseClone();
}

public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
}

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

// Flies from where it was set up, falling by its gravity, and hits the first collider that its
// path enters.
public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity;
    public float m_ttl = 4f;
    public Vector3 m_vel;
    public HitData.DamageTypes m_damage;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public bool m_attachToRigidBody;
    public bool m_attachToClosestBone;
    public bool m_respawnItemOnHit = true;
    public GameObject m_spawnOnHit;
    public GameObject m_hideOnHit;
    public ZNetView m_nview;
    private HitData m_hitData;
    private bool m_didHit;
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// The owner, hit noise, item and ammo arguments are ignored here; only the velocity and hit
    /// data are kept. The game's own projectile stores its owner and uses it when it applies a hit.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_vel = velocity;
        m_hitData = hitData;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
        }
    }

    private void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position;
        Vector3 step = m_vel * dt;
        float length = step.magnitude;
        if (length > 0f)
        {
            int count = Physics.RaycastNonAlloc(from, step / length, s_hits, length);
            RaycastHit nearest = default;
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider c = s_hits[i].collider;
                if (c && !c.isTrigger && !c.bounds.Contains(from) && !c.transform.IsChildOf(transform) && s_hits[i].distance < best)
                {
                    best = s_hits[i].distance;
                    nearest = s_hits[i];
                }
            }
            if (nearest.collider)
            {
                transform.position = nearest.point;
                OnHit(nearest.collider, nearest.point, false, nearest.normal);
                return;
            }
            transform.position = from + step;
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Remove();
        }
    }

    public static GameObject FindHitObject(Collider collider)
    {
        IDestructible destructible = collider.GetComponentInParent<IDestructible>();
        if (destructible is Component component)
        {
            return component.gameObject;
        }
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view ? view.gameObject : collider.gameObject;
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        GameObject hitObject = collider ? FindHitObject(collider) : null;
        IDestructible destructible = hitObject ? hitObject.GetComponent<IDestructible>() : null;
        if (destructible != null)
        {
            HitData hit = m_hitData != null ? m_hitData.Clone() : new HitData();
            hit.m_damage = m_damage;
            hit.m_point = hitPoint;
            destructible.Damage(hit);
        }
        if (m_spawnOnHit)
        {
            Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.LookRotation(normal));
        }
        if (m_hideOnHit)
        {
            m_hideOnHit.SetActive(false);
        }
        bool stays = destructible == null ? m_stayAfterHitStatic : m_stayAfterHitDynamic;
        if (!stays)
        {
            Remove();
        }
    }

    private void Remove()
    {
        if (m_nview && m_nview.IsValid() && ZNetScene.instance)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}

public class GrapplingPoint : MonoBehaviour
{
    public GameObject m_pullSound;
}

// Deals its damage to what enters its trigger, again every hit interval while it stays.
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_hitInterval = 1f;
    private readonly Dictionary<IDestructible, float> m_lastHit = new Dictionary<IDestructible, float>();

    private void OnTriggerEnter(Collider other) => Hit(other);
    private void OnTriggerStay(Collider other) => Hit(other);

    private void Hit(Collider other)
    {
        IDestructible target = other.GetComponentInParent<IDestructible>();
        if (target == null || (target is Component c && transform.IsChildOf(c.transform)))
        {
            return;
        }
        if (m_lastHit.TryGetValue(target, out float last) && Time.time - last < m_hitInterval)
        {
            return;
        }
        m_lastHit[target] = Time.time;
        target.Damage(new HitData { m_damage = m_damage, m_point = other.bounds.center });
    }
}
