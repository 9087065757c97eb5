using System.Text;

namespace CorewoodFortified;

// A zipline post: ropes are tied to its top, and using it starts a ride or handles a carried rope.
public class ZiplineAnchor : MonoBehaviour, Hoverable, Interactable
{
  internal const string GearName = "zipline_gear";

  internal static readonly List<ZiplineAnchor> All = new();
  /// <summary>
  /// Scratch lists, reused so the per-frame and hover calls do not allocate; each caller clears its
  /// own list.
  /// </summary>
  private static readonly List<ZiplineRope> s_ropes = new();
  private static readonly List<ZiplineRope> s_toRemove = new();
  private static readonly List<ZiplineRope> s_count = new();
  private static readonly List<ZiplineRope> s_moved = new();
  private static readonly List<ZiplineRope> s_aim = new();
  private static readonly StringBuilder s_text = new();

  // Where ropes are tied, in the post's local space.
  public Vector3 m_localRopePoint = new(0, 4.495f, 0);

  private ZDOID m_zdoid = ZDOID.None;

  private ZNetView m_nview;
  private WearNTear m_wearNTear;
  private Piece m_piece;
  private bool m_registered;
  private Vector3 m_knownPoint; // where the attached ropes were last seen tied
  private Transform m_gear;
  private float m_nextCheck;

  internal Vector3 RopePoint => transform.TransformPoint(m_localRopePoint);
  internal ZDOID ZdoId => m_zdoid;
  internal bool IsValid => m_registered && m_nview != null && m_nview.IsValid();

  private string Name => m_piece != null ? m_piece.m_name : "$piece_mm_corewood_zipline_post";

  private void Start()
  {
    m_nview = GetComponent<ZNetView>();
    m_piece = GetComponent<Piece>();
    if (m_nview == null || !m_nview.IsValid())
      return;
    All.Add(this);
    m_registered = true;
    m_zdoid = m_nview.GetZDO().m_uid;
    m_wearNTear = GetComponent<WearNTear>();
    if (m_wearNTear != null)
      m_wearNTear.m_onDestroyed += OnPostDestroyed;
    m_knownPoint = RopePoint;
    m_gear = Utils.FindChild(transform, GearName);
  }

  // Moves the ends of every rope tied here when the post has moved, and takes down ropes that no longer fit.
  private void CheckMoved()
  {
    if (!IsValid)
      return;
    Vector3 now = RopePoint;
    Vector3 was = m_knownPoint;
    // 0.0025 is 0.05 squared, so moves under 5 cm are ignored.
    if ((now - m_knownPoint).sqrMagnitude < 0.0025f)
      return; // moved less than 5 cm
    // Advance this either way, so the next move is measured from here.
    m_knownPoint = now;
    if (RopeCarry.Active && RopeCarry.From == this && (now - was).sqrMagnitude <= 0.16f)
      RopeCarry.FromPoint = now; // the drag in progress picks up a shift within 0.4 m; RopeCarry drops it on a bigger one
    // Non-owners still track the new point, so a later move is measured correctly if ownership
    // changes.
    if (!m_nview.IsOwner())
      return; // only the owner updates the ropes
    // Collected first, because DestroyRope may change ZiplineRope.All while it is being
    // enumerated.
    s_moved.Clear();
    foreach (ZiplineRope rope in ZiplineRope.All)
      if (rope != null && rope.Path != null && rope.Path.HasEnd(was, ZiplineRope.EndTolerance))
        s_moved.Add(rope);
    foreach (ZiplineRope rope in s_moved)
    {
      Vector3 other = rope.Path.OtherEnd(was);
      // A rope that no longer fits from the new spot is taken down.
      if (!Fits(now, other, rope.SagFactor, out string problem))
      {
        rope.DestroyRope();
        ZiplineMessages.LogInfo("A moved zipline post's rope no longer fits and was taken down: " + problem);
        Player local = Player.m_localPlayer;
        if (local != null && Vector3.Distance(local.transform.position, now) < 40f)
          ZiplineMessages.Say(local, LocalisedText.Get("text_zipline_rope_taken_down", problem),
            LocalisedText.Get("text_zipline_rope_taken_down_short", problem));
      }
      else
        rope.MoveEnd(was, now);
    }
    s_moved.Clear();
  }

  // Whether a rope between two points with this sag can be built.
  internal static bool Fits(Vector3 a, Vector3 b, float sag, out string problem)
  {
    problem = null;
    float length = Vector3.Distance(a, b);
    // Ropes under 4 m are rejected before the slope, which divides by the length.
    if (length < 4f)
    {
      problem = LocalisedText.Get("text_zipline_too_close");
      return false;
    }
    float maxLength = MainConfig.ziplineMaxRopeLength.Value;
    if (length > maxLength)
    {
      problem = LocalisedText.Get("text_zipline_too_far", length.ToString("0"), maxLength.ToString("0"));
      return false;
    }
    // The angle above horizontal from rise over rope length: a 10 m rise over a 40 m rope gives
    // asin(0.25), about 14 degrees.
    float slope = Mathf.Asin(Mathf.Clamp01(Mathf.Abs(b.y - a.y) / length)) * Mathf.Rad2Deg;
    if (slope > MainConfig.ziplineMaxSlope.Value)
    {
      problem = LocalisedText.Get("text_zipline_too_steep", slope.ToString("0"), MainConfig.ziplineMaxSlope.Value.ToString("0"));
      return false;
    }
    if (MainConfig.ziplineRequireClearance.Value &&
        !RopeCarry.CheckClearance(new RopePath(a, b, sag), out string blocker))
    {
      problem = string.IsNullOrEmpty(blocker) ? LocalisedText.Get("text_zipline_in_the_way") : blocker;
      return false;
    }
    return true;
  }

  private void Update()
  {
    // Throttles both checks to twice a second; AimGear may shorten this while a rope is being
    // carried.
    if (!m_registered || Time.time < m_nextCheck)
      return;
    m_nextCheck = Time.time + 0.5f;
    // Each check is caught on its own, so a failing move check does not stop the gear aiming.
    try { CheckMoved(); } catch (Exception ex) { ZiplineMessages.LogDebug("Moved zipline post check failed: " + ex.Message); }
    try { AimGear(); }    catch (Exception ex) { ZiplineMessages.LogDebug("Zipline pulley aim failed: " + ex.Message); }
  }

  // Turns the pulley gear toward the player carrying a rope from here, or along the first rope tied here.
  private void AimGear()
  {
    if (m_gear == null)
      return;
    Vector3 post = RopePoint;
    // A rope carried from here points the gear at the player.
    Vector3 dir = Vector3.zero;
    if (RopeCarry.IsSource(this) && Player.m_localPlayer != null)
    {
      dir = Player.m_localPlayer.transform.position - post;
      // Follow the player more often while they carry the rope.
      m_nextCheck = Time.time + 0.1f;
    }
    else
    {
      List<ZiplineRope> ropes = GetRopes(s_aim);
      if (ropes.Count > 0 && ropes[0].Path != null)
        dir = ropes[0].Path.OtherEnd(post) - post;
    }
    // Keep the gear level.
    dir.y = 0;
    if (dir.sqrMagnitude < 0.01f)
      return; // leave the gear where it was rather than folding it down when nothing is near
    m_gear.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
  }

  private void OnDestroy()
  {
    if (m_registered)
      All.Remove(this);
    if (m_wearNTear != null)
      m_wearNTear.m_onDestroyed -= OnPostDestroyed;
    // Only a post that a rope is being carried from needs the checks below.
    if (!m_registered || !RopeCarry.IsSource(this))
      return;
    // A post whose ZDO is gone was removed, not just unloaded.
    bool removed = false;
    try
    {
      // Tells an unload apart from a removal: after an unload the ZDO remains.
      removed = ZDOMan.instance != null && !m_zdoid.IsNone() && ZDOMan.instance.GetZDO(m_zdoid) == null;
    }
    catch (Exception ex) { ZiplineMessages.LogWarning("Checking a removed zipline post failed: " + ex.Message); }
    if (removed)
      RopeCarry.SourceDestroyed(this);
    else
      RopeCarry.SourceUnloaded(this); // out of range: keep the rope, to put back or retrieve later
  }

  // Called when the post is destroyed: drops a rope carried from it and takes down the ropes tied to it.
  private void OnPostDestroyed()
  {
    try { RopeCarry.SourceDestroyed(this); }
    catch (Exception ex) { ZiplineMessages.LogWarning("Dropping the carried rope from a destroyed zipline post failed: " + ex.Message); }
    try
    {
      // Collected before destroying, because DestroyRope may change ZiplineRope.All while it is
      // being enumerated.
      List<ZiplineRope> ropes = GetRopes(s_toRemove);
      foreach (ZiplineRope rope in ropes)
        rope.DestroyRope();
      s_toRemove.Clear();
    }
    catch (Exception ex) { ZiplineMessages.LogWarning("Removing ropes from a destroyed zipline post failed: " + ex.Message); }
  }

  // The valid post whose rope point lies within tolerance of a point.
  internal static ZiplineAnchor FindAt(Vector3 point, float tolerance)
  {
    float tolSqr = tolerance * tolerance;
    foreach (ZiplineAnchor anchor in All)
      if (anchor != null && anchor.IsValid && (anchor.RopePoint - point).sqrMagnitude <= tolSqr)
        return anchor;
    return null;
  }

  internal List<ZiplineRope> GetRopes(List<ZiplineRope> result)
  {
    result.Clear();
    Vector3 point = RopePoint;
    foreach (ZiplineRope rope in ZiplineRope.All)
      if (rope != null && rope.Path != null && rope.Path.HasEnd(point, ZiplineRope.EndTolerance))
        result.Add(rope);
    return result;
  }

  internal int RopeCount() => GetRopes(s_count).Count;

  // The rope whose far end is closest to straight ahead.
  internal ZiplineRope PickRope(List<ZiplineRope> ropes, out int index)
  {
    index = -1;
    if (ropes.Count == 0)
      return null;
    Vector3 aim = GameCamera.instance != null ? GameCamera.instance.transform.forward
      : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.forward : Vector3.forward);
    aim.y = 0;
    // When looking straight up or down, the flattened aim is near zero, so it falls back to world
    // forward.
    aim = aim.sqrMagnitude >= 1e-4f ? aim.normalized : Vector3.forward;
    Vector3 point = RopePoint;
    float best = float.MinValue;
    for (int i = 0; i < ropes.Count; ++i)
    {
      Vector3 to = ropes[i].Path.OtherEnd(point) - point;
      to.y = 0; // horizontal only, so steep and level ropes are treated alike
      // A rope tied straight overhead reads as neither way, so it loses to one that actually is.
      float score = to.sqrMagnitude > 1e-4f ? Vector3.Dot(to.normalized, aim) : -2f;
      if (score > best) { best = score; index = i; }
    }
    return index >= 0 ? ropes[index] : null;
  }

  public string GetHoverName() => Localization.instance.Localize(Name);
  public float GetHoverOffset() => 0.5f;

  public string GetHoverText()
  {
    try
    {
      s_text.Clear();
      s_text.Append(Name);
      if (!MainConfig.enableZiplines.Value)
      {
        s_text.Append("\n$text_ziplines_disabled");
        return Localization.instance.Localize(s_text.ToString());
      }
      if (!IsValid)
        return Localization.instance.Localize(s_text.ToString());
      if (RopeCarry.Active)
      {
        if (RopeCarry.IsSource(this))
          s_text.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $text_zipline_put_back");
        else if (RopeCarry.CanTieTo(this, out float length, out string why))
          s_text.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + LocalisedText.Get("text_zipline_tie_here", length.ToString("0")));
        else
          s_text.Append("\n<color=#ff9a7a>" + why + "</color>");
        return Localization.instance.Localize(s_text.ToString());
      }
      List<ZiplineRope> ropes = GetRopes(s_ropes);
      Vector3 point = RopePoint;
      ZiplineRope aimed = PickRope(ropes, out int index);
      if (aimed != null)
      {
        float drop = aimed.Path.OtherEnd(point).y - point.y;
        // Drops under 1 m read as level; otherwise the rounded height change is shown as up or
        // down.
        string direction = Mathf.Abs(drop) < 1f ? LocalisedText.Get("text_zipline_level")
          : LocalisedText.Get(drop < 0 ? "text_zipline_down" : "text_zipline_up", Mathf.Abs(drop).ToString("0"));
        s_text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] " + LocalisedText.Get("text_zipline_ride", aimed.Path.Length.ToString("0"), direction));
        if (ropes.Count > 1)
          s_text.Append("\n<color=#c0c0c0>" + LocalisedText.Get("text_zipline_rope_of", (index + 1).ToString(), ropes.Count.ToString()) + "</color>");
      }
      int room = MainConfig.ziplineMaxRopesPerPost.Value;
      // Offered only while the post has room for another rope.
      if (ropes.Count < room)
        s_text.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $text_zipline_take_rope");
      else
        s_text.Append("\n<color=#c0c0c0>" + (room == 1 ? LocalisedText.Get("text_zipline_slot_used") : LocalisedText.Get("text_zipline_slots_used", room.ToString())) + "</color>");
      return Localization.instance.Localize(s_text.ToString());
    }
    catch (Exception ex)
    {
      // Fall back to the name alone if anything fails.
      ZiplineMessages.LogDebug("Zipline hover text failed: " + ex.Message);
      return Localization.instance.Localize(Name);
    }
  }

  // Alt-use handles a carried rope, plain use starts a ride, holding does nothing.
  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    if (hold)
      return false;
    Player player = user as Player;
    if (player == null || player != Player.m_localPlayer || !IsValid || !MainConfig.enableZiplines.Value)
      return false;
    try
    {
      if (alt)
        return RopeCarry.AltInteract(this, player);
      if (RopeCarry.Active)
      {
        if (RopeCarry.IsSource(this))
          ZiplineMessages.Say(player, "$text_zipline_holding_this",
            "$text_zipline_holding_this_short", MessageHud.MessageType.Center);
        else
          ZiplineMessages.Say(player, "$text_zipline_tie_hint",
            "$text_zipline_tie_hint_short", MessageHud.MessageType.Center);
        return false;
      }
      ZiplineRope rope = PickRope(GetRopes(s_ropes), out _);
      if (rope == null)
      {
        ZiplineMessages.Say(player, "$text_zipline_no_rope",
          "$text_zipline_no_rope_short", MessageHud.MessageType.Center);
        return false;
      }
      if (!ZiplineRider.TryStart(player, this, rope, out string problem) && !string.IsNullOrEmpty(problem))
        ZiplineMessages.Say(player, problem, problem, MessageHud.MessageType.Center);
      // Returns false even when a ride starts.
      return false;
    }
    catch (Exception ex)
    {
      ZiplineMessages.LogWarning("Zipline interaction failed: " + ex);
      return false;
    }
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
