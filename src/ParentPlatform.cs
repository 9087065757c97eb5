using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified
{
  // Makes whatever stands on a platform ride along with it. The bodies are children of a
  // counter-scaled anchor rather than of the platform itself, so whatever scale the platform
  // carries does not skew them.
  internal sealed class ParentPlatform : MonoBehaviour
  {
    // A body on the platform: how many contacts it has and where it was parented before.
    private class Rider
    {
      public int Touching;
      public Transform OriginalParent;
    }

    private static readonly HashSet<ParentPlatform> s_platforms = new HashSet<ParentPlatform>();

    [System.NonSerialized]
    private readonly Dictionary<Transform, Rider> m_riders = new Dictionary<Transform, Rider>();
    private readonly List<Transform> m_gone = new List<Transform>();

    private Piece m_piece;
    private Transform m_anchor;

    private void Start()
    {
      m_piece = gameObject.GetComponentInParent<Piece>();
    }

    private void OnEnable()
    {
      s_platforms.Add( this );
    }

    private void OnDisable()
    {
      s_platforms.Remove( this );
    }

    private void OnCollisionEnter( Collision other )
    {
      Transform rider = other.transform;
      // A body with several colliders enters more than once, so it is parented only on its first
      // contact and the contacts are counted.
      if( !m_riders.TryGetValue( rider, out Rider state ) )
      {
        // The old parent is kept so the body can be put back when it steps off.
        state = new Rider { OriginalParent = rider.parent };
        m_riders[rider] = state;
        rider.SetParent( GetAnchor() );

        // Interpolation is switched off while the body rides along.
        if( other.rigidbody != null )
          other.rigidbody.interpolation = RigidbodyInterpolation.None;
      }
      state.Touching++;
      UpdateRemovable();
    }

    private void OnCollisionExit( Collision other )
    {
      Transform rider = other.transform;
      if( !m_riders.TryGetValue( rider, out Rider state ) )
        return;

      // The body is released only when its last contact ends.
      state.Touching--;
      if( state.Touching <= 0 )
      {
        m_riders.Remove( rider );
        Release( rider, state );
      }
      UpdateRemovable();
    }

    private void FixedUpdate()
    {
      if( m_riders.Count == 0 )
        return;

      m_gone.Clear();
      foreach( Transform rider in m_riders.Keys )
      {
        // Riders that were destroyed or turned off send no exit event, so they are found here and
        // dropped.
        if( rider == null || !rider.gameObject.activeInHierarchy )
          m_gone.Add( rider );
      }
      if( m_gone.Count == 0 )
        return;

      foreach( Transform rider in m_gone )
      {
        if( m_riders.TryGetValue( rider, out Rider state ) )
        {
          m_riders.Remove( rider );
          Release( rider, state );
        }
      }
      // Riders are removed from a separate list because the dictionary can't change while it is
      // being looped over.
      UpdateRemovable();
    }

    /// <summary>Releases everything that is riding back to its original parent.</summary>
    public void DetachAll()
    {
      foreach( KeyValuePair<Transform, Rider> pair in m_riders )
        Release( pair.Key, pair.Value );
      m_riders.Clear();
      UpdateRemovable();
    }

    private void Release( Transform rider, Rider state )
    {
      if( rider == null )
        return;
      // A body that has already been parented elsewhere is left where it is. If it stepped over to
      // another platform, that one puts it back, when it steps off, where this one would have.
      if( rider.parent != m_anchor )
      {
        foreach( ParentPlatform platform in s_platforms )
        {
          if( platform.m_riders.TryGetValue( rider, out Rider other ) && other.OriginalParent == m_anchor )
            other.OriginalParent = state.OriginalParent;
        }
        return;
      }

      rider.SetParent( state.OriginalParent != null ? state.OriginalParent : null );
      var rb = rider.GetComponent<Rigidbody>();
      if( rb != null )
        rb.interpolation = RigidbodyInterpolation.Interpolate;
    }

    /// <summary>Before a view is reset, releases the riders of every platform beneath it.</summary>
    [HarmonyPatch( typeof( ZNetView ), "ResetZDO" )]
    private static class ZNetView_ResetZDO_Patch
    {
      private static void Prefix( ZNetView __instance )
      {
        // Riders would otherwise be parented to a platform whose view is being reset.
        if( s_platforms.Count == 0 || !__instance )
          return;

        Transform root = __instance.transform;
        foreach( ParentPlatform platform in s_platforms )
        {
          if( platform && platform.m_riders.Count > 0 && platform.transform.IsChildOf( root ) )
            platform.DetachAll();
        }
      }
    }

    // Built on first use; its scale is refreshed every time to cancel the platform's.
    private Transform GetAnchor()
    {
      if( !m_anchor )
      {
        m_anchor = new GameObject( "riders" ).transform;
        m_anchor.SetParent( transform, false );
      }
      Vector3 scale = transform.lossyScale;
      // Sets the reverse of the platform's world scale: a platform scaled 2 gets an anchor scaled
      // 0.5, so riders keep their size.
      m_anchor.localScale = new Vector3( 1f / scale.x, 1f / scale.y, 1f / scale.z );
      return m_anchor;
    }

    private void UpdateRemovable()
    {
      if( m_piece != null )
        m_piece.m_canBeRemoved = m_riders.Count == 0;
    }
  }
}
