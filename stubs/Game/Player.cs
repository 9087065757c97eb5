// Stand-in for the game's own types (game stand-in): characters, the local player and the player's camera.
using System.Collections.Generic;
using UnityEngine;

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class Character : MonoBehaviour, IDestructible
{
    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly RaycastHit[] s_hits = new RaycastHit[16];
    private static int s_groundMask;

    public float m_health = 100f;
    public float m_swimDepth = 1.4f;
    public bool m_running;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position;

    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;

    public bool IsDead() => m_health <= 0f;

    public virtual bool IsAttached() => false;

    public bool IsSwimming() => ZoneSystem.instance && transform.position.y < ZoneSystem.instance.m_waterLevel - m_swimDepth;

    // Standing on something solid within a few centimetres below the feet.
    public bool IsOnGround()
    {
        if (s_groundMask == 0)
        {
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }
        int count = Physics.RaycastNonAlloc(transform.position + Vector3.up * 0.1f, Vector3.down, s_hits, 0.2f, s_groundMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            if (!s_hits[i].collider.transform.IsChildOf(transform))
            {
                return true;
            }
        }
        return false;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    // Jumps the character up and over a ledge: its body gets the ledge's forward and upward speed.
    public void OnAutoJump(Vector3 dir, float upVel, float forwardVel)
    {
        if (m_body)
        {
            m_body.linearVelocity = dir * forwardVel + Vector3.up * upVel;
        }
    }

    public void Damage(HitData hit)
    {
        // Subtracts the raw total from a plain field in this stub. The game's character keeps its
        // health in its ZDO and applies its resistances first.
        if (!IsDead())
        {
            m_health -= hit.m_damage.GetTotalDamage();
        }
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly RaycastHit[] s_rayHits = new RaycastHit[32];

    public Transform m_eye;
    public GameObject m_placementGhost;
    public GameObject m_hovering;
    public Transform m_attachPoint;
    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 8f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public bool m_teleporting;
    public bool m_inCutscene;
    public bool m_encumbered;

    // The messages shown to this player, localised, oldest first; the last 50 are kept.
    public readonly List<(MessageHud.MessageType Type, string Text)> m_messages = new List<(MessageHud.MessageType Type, string Text)>();

    // The controls last given by SetControls.
    public Vector3 m_moveDir;
    public bool m_attack;
    public bool m_attackHold;
    public bool m_secondaryAttack;
    public bool m_secondaryAttackHold;
    public bool m_block;
    public bool m_blockHold;
    public bool m_run;
    public bool m_autoRun;

    private IDoodadController m_doodadController;
    private Vector3 m_detachOffset;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static bool IsPlacementGhost(GameObject obj) => m_localPlayer && obj && m_localPlayer.m_placementGhost == obj;

    /// <summary>
    /// Returns the session id in this stub, so every Player gets the same id, while the game gives
    /// each player character its own id.
    /// </summary>
    public long GetPlayerID() => ZDOMan.GetSessionID();

    private void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        UpdateHover();
        // Use lets go of what the player controls.
        if (m_doodadController != null && ZInput.GetButtonDown("Use"))
        {
            StopDoodadControl();
        }
        if (InPlaceMode())
        {
            UpdatePlacementGhost(false);
        }
    }

    private void LateUpdate()
    {
        if (m_attachPoint)
        {
            transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        }
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add((type, Localization.instance != null ? Localization.instance.Localize(msg) : msg));
        if (m_messages.Count > 50)
        {
            m_messages.RemoveAt(0);
        }
    }

    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool IsEncumbered() => m_encumbered;
    public bool InPlaceMode() => m_placementGhost;

    public bool TakeInput()
    {
        return !IsDead() && !InCutscene() && !IsTeleporting() && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
            && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !(Chat.instance && Chat.instance.HasFocus());
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public GameObject GetHoverObject() => m_hovering;

    // The object under the camera's crosshair within reach.
    private void UpdateHover()
    {
        Transform eye = GameCamera.instance ? GameCamera.instance.transform : null;
        if (eye)
        {
            m_hovering = Look(eye, m_maxInteractDistance, out RaycastHit hit) ? hit.collider.gameObject : null;
        }
    }

    private bool Look(Transform eye, float distance, out RaycastHit nearest)
    {
        nearest = default;
        int count = Physics.RaycastNonAlloc(eye.position, eye.forward, s_rayHits, distance, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            Transform t = s_rayHits[i].collider.transform;
            if (s_rayHits[i].distance < best && !t.IsChildOf(transform) && !(m_placementGhost && t.IsChildOf(m_placementGhost.transform)))
            {
                best = s_rayHits[i].distance;
                nearest = s_rayHits[i];
            }
        }
        return nearest.collider;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public bool UseItem(GameObject go, ItemDrop.ItemData item)
    {
        Interactable interactable = go ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.UseItem(this, item);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        // jump and crouch are ignored in this stub, unlike the game's player, which jumps and
        // crouches on them.
        m_moveDir = movedir;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_block = block;
        m_blockHold = blockHold;
        m_run = run;
        m_autoRun = autoRun;
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            Transform eye = GameCamera.instance ? GameCamera.instance.transform : transform;
            m_doodadController.ApplyControlls(movedir, eye.forward, run, autoRun, blockHold);
        }
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        controller?.OnUseStop(this);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // Keeps only the attach point and detach offset in this stub. The game also plays
        // attachAnimation and hides weapons when hideWeapons is set.
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public override bool IsAttached() => m_attachPoint;

    public void AttachStop()
    {
        if (m_attachPoint)
        {
            transform.position += m_detachOffset;
        }
        m_attachPoint = null;
    }

    public bool HaveRequirements(Piece piece)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    // Host API: the ghost of the piece to build (none for null), made as the game makes it: a
    // copy without a network view.
    public void SetupPlacementGhost(Piece piece)
    {
        if (m_placementGhost)
        {
            Object.Destroy(m_placementGhost);
        }
        m_placementGhost = null;
        if (!piece)
        {
            return;
        }
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Object.Instantiate(piece.gameObject, transform.position, transform.rotation);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
    }

    // What the camera points at within placing reach.
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        // waterSurface stays null and water is ignored in this stub, while the game fills it in
        // when water is set and the ray meets a water surface.
        waterSurface = null;
        Transform eye = GameCamera.instance ? GameCamera.instance.transform : null;
        if (!eye || !Look(eye, m_maxPlaceDistance, out RaycastHit hit))
        {
            return false;
        }
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        return true;
    }

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        // flashGuardStone is ignored and the ghost only moves to the aimed point in this stub. The
        // game also turns and snaps the ghost and marks spots where it cannot be placed.
        if (!m_placementGhost)
        {
            return;
        }
        bool hit = PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false);
        m_placementGhost.SetActive(hit);
        if (hit)
        {
            m_placementGhost.transform.position = point;
        }
    }

    // Host API: builds the piece as the game does: a new networked copy at the spot, made by
    // this player, with its place effect, told that it was placed.
    public GameObject PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece)
        {
            placedPiece.SetCreator(GetPlayerID());
        }
        piece.m_placeEffect.Create(pos, rot, placed.transform);
        foreach (IPlaced placedPart in placed.GetComponentsInChildren<IPlaced>())
        {
            placedPart.OnPlaced();
        }
        return placed;
    }
}

public class PlayerProfile
{
    public bool m_haveLogoutPoint;
    public Vector3 m_logoutPoint;

    public void SetLogoutPoint(Vector3 point)
    {
        m_haveLogoutPoint = true;
        m_logoutPoint = point;
    }

    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer && !Player.m_localPlayer.IsDead())
        {
            SetLogoutPoint(Player.m_localPlayer.transform.position);
        }
    }
}

// The player's view: it sits at the local player's eye; the host turns it to look around.
[DefaultExecutionOrder(1000)]
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        if (Player.m_localPlayer && Player.m_localPlayer.m_eye)
        {
            transform.position = Player.m_localPlayer.m_eye.position;
        }
    }
}

public class Game : MonoBehaviour
{
    public static bool isModded;
    public static int m_worldLevel;
}
