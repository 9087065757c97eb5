/*
 * Adds and drives three behaviours on trap pieces. Each static AddTo helper attaches a component
 * and, where given, records a config entry in a static dictionary keyed by prefab name, which
 * instances look up when they start. TrapProximity sits on a trigger collider and tells the parent
 * TrapEnabler when a Character enters or stays, optionally filtered through ITrapTargets.
 * TrapSpinner turns a named child while the trap runs, easing its speed in and out. TrapStabSound
 * spawns a sound prefab at the Aoe hit area whenever that area switches on or off.
 */
namespace CorewoodFortified;

internal sealed class TrapProximity : MonoBehaviour
{
  /// <summary>
  /// Keyed by prefab name, so every copy of a trap shares one radius entry found through its
  /// TrapEnabler's prefab name.
  /// </summary>
  private static readonly Dictionary<string, BepInEx.Configuration.ConfigEntry<float>> s_radiusConfigs = new();

  private TrapEnabler m_trap;
  private ITrapTargets m_targets;
  private SphereCollider m_sphere;
  private BepInEx.Configuration.ConfigEntry<float> m_radiusConfig;

  private void Awake()
  {
    m_trap = GetComponentInParent<TrapEnabler>();
    m_targets = m_trap ? m_trap.GetComponent<ITrapTargets>() : null;
    m_sphere = GetComponent<SphereCollider>();
    // Without both a TrapEnabler parent and a sphere collider, m_radiusConfig stays null and no
    // handler is attached.
    if (m_trap && m_sphere)
      s_radiusConfigs.TryGetValue(Utils.GetPrefabName(m_trap.gameObject), out m_radiusConfig);
    if (m_radiusConfig != null)
    {
      ApplyRadius();
      // Paired with the unsubscribe in OnDestroy so the config event stops calling into destroyed
      // components.
      m_radiusConfig.SettingChanged += OnRadiusChanged;
    }
  }

  private void OnDestroy()
  {
    if (m_radiusConfig != null)
      m_radiusConfig.SettingChanged -= OnRadiusChanged;
  }

  private void OnRadiusChanged(object sender, EventArgs e) => ApplyRadius();

  // Keep the trigger's world-space size whatever the trigger piece is scaled to.
  private void ApplyRadius()
  {
    Vector3 s = transform.lossyScale;
    float largest = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
    // With a setting of 3 and lossyScale (2, 1, -4), the largest absolute axis is 4, the local
    // radius 0.75, and the world radius stays 3. A zero scale divides by 1 instead.
    m_sphere.radius = m_radiusConfig.Value / (largest > 0 ? largest : 1);
  }

  private void OnTriggerEnter(Collider other) => Check(other);
  private void OnTriggerStay(Collider other) => Check(other);

  private void Check(Collider other)
  {
    if (!m_trap)
      return;
    Rigidbody body = other.attachedRigidbody;
    // Prefers the Character on the collider's rigidbody and searches parents only when there is
    // none.
    Character c = body ? body.GetComponent<Character>() : other.GetComponentInParent<Character>();
    if (!c)
      return;
    // With no ITrapTargets, any Character sets the trap off.
    if (m_targets == null || m_targets.Springs(c))
      m_trap.OnCharacterNear();
  }

  public static void AddTo(GameObject trigger, string prefabName,
    BepInEx.Configuration.ConfigEntry<float> radiusConfig)
  {
    trigger.AddComponent<TrapProximity>();
    if (radiusConfig == null)
      return;
    if (!trigger.GetComponent<SphereCollider>())
      Jotunn.Logger.LogWarning($"[CorewoodFortified] {prefabName}'s trigger is not a sphere, its radius setting does nothing.");
    // Stored even when the trigger is not a sphere, but Awake then never reads it.
    s_radiusConfigs[prefabName] = radiusConfig;
  }
}

internal sealed class TrapSpinner : MonoBehaviour
{
  public Transform m_part;
  public float m_speed = 1080;
  public float m_spinUpTime = 0.3f;
  public float m_spinDownTime = 0.3f;

  private ZNetView m_nview;
  private TrapEnabler m_trap;
  private Quaternion m_rest;
  private float m_spin; // 0 = stopped, 1 = full speed
  private float m_angle;

  private void Awake()
  {
    m_nview = GetComponent<ZNetView>();
    m_trap = GetComponent<TrapEnabler>();
    if (m_part)
      m_rest = m_part.localRotation;
  }

  private void Update()
  {
    if (!m_part || !m_trap || !m_nview || !m_nview.IsValid())
      return;
    bool running = m_trap.IsRunning;
    // Once stopped and fully spun down, the part keeps its last angle.
    if (!running && m_spin <= 0)
      return; // nothing to animate
    // The spin factor moves by deltaTime over the ramp time, so it reaches full speed in
    // m_spinUpTime seconds, for example 0.3 s to reach 1080 degrees per second.
    m_spin = Mathf.MoveTowards(m_spin, running ? 1 : 0, Time.deltaTime / (running ? m_spinUpTime : m_spinDownTime));
    m_angle = Mathf.Repeat(m_angle + m_speed * m_spin * Time.deltaTime, 360);
    // Rotates about the parent's up axis on top of the rest rotation captured in Awake, keeping
    // the part's original tilt.
    m_part.localRotation = Quaternion.AngleAxis(m_angle, Vector3.up) * m_rest;
  }

  public static void AddTo(GameObject piece, string partName, float speed)
  {
    Transform part = null;
    // Searches inactive children too, and the first name match wins.
    foreach (Transform t in piece.GetComponentsInChildren<Transform>(true))
      if (t.name == partName) { part = t; break; }
    if (!part)
    {
      Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no '{partName}' child, it will not spin.");
      return;
    }
    TrapSpinner spinner = piece.AddComponent<TrapSpinner>();
    spinner.m_part = part;
    spinner.m_speed = speed;
  }
}

internal sealed class TrapStabSound : MonoBehaviour
{
  private static readonly Dictionary<string, BepInEx.Configuration.ConfigEntry<float>> s_volumeConfigs = new();

  public GameObject m_soundPrefab;

  private GameObject m_enabledObject;
  private GameObject m_hitArea;
  private BepInEx.Configuration.ConfigEntry<float> m_volumeConfig;
  private bool m_wasStriking;

  private void Start()
  {
    ZNetView view = GetComponent<ZNetView>();
    m_enabledObject = TrapEnabler.FindEnabledObject(transform);
    Aoe aoe = m_enabledObject ? m_enabledObject.GetComponentInChildren<Aoe>(true) : null;
    if (!aoe || !view || !view.IsValid())
    {
      // Disabling the component stops Update from running with unset fields.
      enabled = false; // not built like a trap this knows about, do nothing
      return;
    }
    m_hitArea = aoe.gameObject;
    s_volumeConfigs.TryGetValue(Utils.GetPrefabName(gameObject), out m_volumeConfig);
  }

  private void Update()
  {
    bool striking = m_hitArea.activeInHierarchy;
    // Plays on each switch of the hit area. A switch-off only sounds while the enabled object is
    // still active, so turning the whole trap off stays silent.
    if (striking != m_wasStriking && (striking || m_enabledObject.activeInHierarchy))
      Play();
    m_wasStriking = striking;
  }

  private void Play()
  {
    float volume = m_volumeConfig != null ? m_volumeConfig.Value : 1f;
    if (volume <= 0f)
      return;
    // Set only for this Instantiate so the copy's ZNetView skips its setup. The finally block
    // clears it even if instantiation throws.
    ZNetView.m_forceDisableInit = true;
    GameObject hit;
    try { hit = Instantiate(m_soundPrefab, m_hitArea.transform.position, Quaternion.identity); }
    finally { ZNetView.m_forceDisableInit = false; }
    foreach (ZSFX sfx in hit.GetComponentsInChildren<ZSFX>())
      sfx.SetVolumeModifier(volume);
    if (!hit.GetComponent<TimedDestruction>())
    {
      AudioSource audio = hit.GetComponentInChildren<AudioSource>();
      // Lives for the clip length plus 0.5 s, or 5 s without a clip. Prefabs with their own
      // TimedDestruction are left to it.
      Destroy(hit, audio && audio.clip ? audio.clip.length + 0.5f : 5f);
    }
  }

  public static void AddTo(GameObject piece, string soundPrefabName, BepInEx.Configuration.ConfigEntry<float> volumeConfig)
  {
    GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(soundPrefabName);
    if (!prefab)
    {
      Jotunn.Logger.LogWarning($"[CorewoodFortified] Sound prefab '{soundPrefabName}' not found, {piece.name} will be silent.");
      return;
    }
    piece.AddComponent<TrapStabSound>().m_soundPrefab = prefab;
    // May store null, and Play then uses full volume.
    s_volumeConfigs[piece.name] = volumeConfig;
  }
}
