using UnityEngine;

namespace CorewoodFortified
{
  // Moves a platform between its 'point_' markers. The platform travels on its own to the
  // next marker, and a switch sends it to the one it stands at.
  internal sealed class Elevator : MonoBehaviour
  {
    // The marker the platform stopped last at, kept on its zdo.
    public static readonly int s_position = "elevatorPosition".GetStableHashCode();

    /// <summary>
    /// Trip state lives on the zdo so every peer reads the same values; the target is -1 while
    /// resting.
    /// </summary>
    private static readonly int s_target = "elevatorTarget".GetStableHashCode();
    private static readonly int s_startTime = "elevatorStart".GetStableHashCode();
    private static readonly int s_speed = "elevatorSpeed".GetStableHashCode();
    private static readonly int s_reverse = "elevatorReverse".GetStableHashCode();
    private static readonly int s_handleStop = "elevatorHandleStop".GetStableHashCode();
    private static readonly int s_handleTime = "elevatorHandleTime".GetStableHashCode();

    // Whether the platform is on its way rather than resting at a marker.
    public bool m_moving = true;

    private const float SoundFadeOut = 0.3f;
    /// <summary>
    /// After stopping, stepping on the platform calls it again only after this many seconds, so a
    /// rider who has just arrived is not sent straight back.
    /// </summary>
    private const float AutoTriggerDelay = 1f;

    private ZNetView m_nview;
    private AudioSource m_sound;
    private float m_soundVolume;
    // When it last came to rest.
    private float m_stoppedTime = float.NegativeInfinity;

    public Transform[] m_points;
    public GameObject m_soundPrefab;

    private bool IsNetworked => m_nview != null && m_nview.IsValid();

    public bool IsOwner() => IsNetworked && m_nview.IsOwner();

    public void Start()
    {
      m_nview = gameObject.GetComponentInParent<ZNetView>();
      if( m_points == null || m_points.Length == 0 )
        return;

      int rest = 0;
      if( IsNetworked )
      {
        // The stored marker is clamped in case the piece now has fewer stops than when it was
        // saved.
        rest = Mathf.Clamp( m_nview.GetZDO().GetInt( s_position, 0 ),
          0, m_points.Length - 1 );
        CreateSound();
      }
      transform.position = m_points[rest].position;
    }

    // Every peer evaluates the same linear motion from the owner's stored target, so the
    // platform stays in step without extra zdo writes.
    public void Update()
    {
      if( m_points == null || m_points.Length == 0 || !IsNetworked || ZNet.instance == null )
        return;

      ZDO zdo = m_nview.GetZDO();
      ReadState( zdo, out int rest, out int target, out float traveled, out float distance );
      // The sound plays only while a trip is under way, not while resting or after arrival.
      UpdateSound( target >= 0 && traveled < distance );

      if( target < 0 )
      {
        transform.position = m_points[rest].position;
        SetStopped();
        return;
      }

      if( traveled >= distance )
      {
        transform.position = m_points[target].position;
        SetStopped();

        // The owner records the arrival so the next trip starts from here.
        if( m_nview.IsOwner() )
        {
          // Only the owner writes the arrival; other peers keep showing the target position until
          // that write reaches them.
          zdo.Set( s_position, target, false );
          zdo.Set( s_target, -1, false );
        }
      }
      else
      {
        // MoveTowards measures traveled in metres from the rest marker, so the trip time is
        // distance divided by speed: 6 m at 2 m/s takes 3 s.
        transform.position = Vector3.MoveTowards( m_points[rest].position, m_points[target].position, traveled );
        m_moving = true;
      }
    }

    private void SetStopped()
    {
      // The time is stamped only on the step from moving to stopped, so repeated calls while
      // resting don't push the delay further out.
      if( m_moving )
        m_stoppedTime = Time.time;
      m_moving = false;
    }

    /// <summary>Whether the platform has been resting long enough to be called again by stepping on it.</summary>
    public bool CanAutoTrigger() => !m_moving && Time.time - m_stoppedTime >= AutoTriggerDelay;

    /// <summary>The marker nearest in height to a point, used to work out where a switch sits.</summary>
    public int GetNearestStop( float y )
    {
      int nearest = -1;
      float distance = float.MaxValue;
      // Returns -1 when there are no markers.
      for( int i = 0; m_points != null && i < m_points.Length; i++ )
      {
        float d = Mathf.Abs( m_points[i].position.y - y );
        if( d < distance )
        {
          distance = d;
          nearest = i;
        }
      }
      return nearest;
    }

    /// <summary>Starts a trip, to a marker or to the next one over.</summary>
    public bool Activate( int stop = -1 )
    {
      // At least two markers are needed to have anywhere to go.
      if( !MainConfig.enableElevators.Value || m_points == null || m_points.Length < 2
        || !IsNetworked || ZNet.instance == null )
        return false;

      ZDO zdo = m_nview.GetZDO();
      ReadState( zdo, out int rest, out int target, out float traveled, out float distance );

      // A trip under way can't be changed; a finished one starts from where it arrived.
      if( target >= 0 )
      {
        if( traveled < distance )
          return false;
        rest = target;
      }

      bool reverse = zdo.GetBool( s_reverse, false );
      // At the ends of the stops the direction flips, so with no switch the platform goes back and
      // forth through every marker in turn.
      if( rest >= m_points.Length - 1 )
        reverse = true;
      else if( rest <= 0 )
        reverse = false;

      int next = reverse ? rest - 1 : rest + 1;
      // A switch sends it straight to its own marker.
      if( stop >= 0 && stop < m_points.Length && stop != rest )
      {
        next = stop;
        reverse = stop < rest;
      }
      long now = ZNet.instance.GetTime().Ticks;

      // Ownership is claimed first so this peer's writes are the ones kept, and later the owner is
      // the one that records the arrival.
      m_nview.ClaimOwnership();
      zdo.Set( s_position, rest, false );
      zdo.Set( s_reverse, reverse );
      // Speed is stored with the trip so every peer works out the same position even if their own
      // settings differ.
      zdo.Set( s_speed, MainConfig.elevatorSpeed.Value );
      zdo.Set( s_target, next, false );
      // The start time comes from the network clock, which all peers share, so elapsed time agrees
      // across them.
      zdo.Set( s_startTime, now );
      m_moving = true;
      return true;
    }

    /// <summary>The switch at a marker was pressed. The zdo's times agree across peers, so
    /// the lever tracks the same press for every player near it.</summary>
    public void SetHandlePulled( int stop )
    {
      // Only the owner writes the press; Activate has just claimed ownership, so the pressing peer
      // is the owner.
      if( !IsOwner() )
        return;

      ZDO zdo = m_nview.GetZDO();
      zdo.Set( s_handleStop, stop, false );
      zdo.Set( s_handleTime, ZNet.instance.GetTime().Ticks );
    }

    /// <summary>Seconds since the switch at a marker was last pressed, or negative.</summary>
    public float GetHandlePullAge( int stop )
    {
      if( !IsNetworked || ZNet.instance == null )
        return -1f;

      ZDO zdo = m_nview.GetZDO();
      if( zdo.GetInt( s_handleStop, -1 ) != stop )
        return -1f;
      // Ticks are 100 ns, so 10,000,000 of them make one second.
      return (float)( ( ZNet.instance.GetTime().Ticks - zdo.GetLong( s_handleTime, 0L ) ) / (double)TimeSpan.TicksPerSecond );
    }

    /// <summary>Where the current trip stands: from marker 'rest' it has travelled 'traveled'
    /// metres of 'distance' towards marker 'target', which is -1 when there is no trip.</summary>
    private void ReadState( ZDO zdo, out int rest, out int target, out float traveled, out float distance )
    {
      rest = Mathf.Clamp( zdo.GetInt( s_position, 0 ), 0, m_points.Length - 1 );
      target = zdo.GetInt( s_target, -1 );
      traveled = 0f;
      distance = 0f;
      // A target outside the markers is treated as no trip.
      if( target < 0 || target >= m_points.Length )
      {
        target = -1;
        return;
      }

      double elapsed = ( ZNet.instance.GetTime().Ticks - zdo.GetLong( s_startTime, 0L ) ) / (double)TimeSpan.TicksPerSecond;
      // Elapsed time is not allowed to go negative when a peer's clock reads slightly behind the
      // start time.
      traveled = (float)System.Math.Max( 0d, elapsed ) * zdo.GetFloat( s_speed, MainConfig.elevatorSpeed.Value );
      distance = Vector3.Distance( m_points[rest].position, m_points[target].position );
    }

    private void CreateSound()
    {
      m_sound = LoopingSound.Create( m_soundPrefab, transform, "elevator_sound", out m_soundVolume );
    }

    private void UpdateSound( bool playing )
    {
      LoopingSound.Update( m_sound, playing, m_soundVolume * MainConfig.elevatorSoundVolume.Value, SoundFadeOut );
    }
  }
}
