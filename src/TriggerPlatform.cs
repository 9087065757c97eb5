using UnityEngine;

namespace CorewoodFortified
{
  // Calls the platform when a character steps into its trigger. The local player acts for
  // itself; any other character only counts on the peer that owns the platform.
  internal sealed class TriggerPlatform : MonoBehaviour
  {
    public Elevator m_platform;

    private void OnTriggerEnter( Collider other )
    {
      if( !MainConfig.autoTriggers.Value || m_platform == null || !m_platform.CanAutoTrigger() )
        return;

      var character = other.GetComponentInParent<Character>();
      if( character == null )
        return;

      if( character is Player player )
      {
        // Each player's own peer handles their trigger, so one step doesn't set off a trip on
        // every peer.
        if( player != Player.m_localPlayer )
          return;
      }
      else if( !m_platform.IsOwner() )
        return;

      m_platform.Activate();
    }
  }
}
