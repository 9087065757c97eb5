/*
 * Wires a built elevator piece together. It strips same-named components that other assemblies
 * left on the prefab and finds the platform and the point_ markers. It then puts an Elevator,
 * ParentPlatform, TriggerPlatform and ElevatorSwitch on the platform, and an ElevatorSwitch on
 * each switch or handle child, all pointing at that one Elevator. The links are set on the
 * prefab's own components, so they reach every copy made from it afterwards.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CorewoodFortified
{
  // The elevator pieces take their behaviour from components on their 'platform' and
  // 'switch' children. Added here, where MainConfig is known, rather than declared in
  // the prefab.
  internal static class ElevatorSetup
  {
    // Components of these names that come from another assembly are stripped from the prefab.
    private static readonly HashSet<string> s_extrasComponents = new HashSet<string>
    {
      "Elevator",
      "ElevatorSwitch",
      "ParentPlatform",
      "TriggerPlatform",
    };

    private const string SoundPrefab = "sfx_elevator_cwf";
    private const string HandleName = "elevator_handle";
    private const string LeverName = "Lever";

    public static void Prepare( GameObject piece )
    {
      RemoveExtrasComponents( piece );

      Transform platform = FindChild( piece.transform, "platform" );
      Transform[] stops = FindStops( piece.transform );
      // Without a platform or at least two markers, the piece is left with no elevator components
      // at all.
      if( !platform || stops.Length < 2 )
      {
        Jotunn.Logger.LogWarning( "[CorewoodFortified] " + piece.name
          + " is missing its platform or has fewer than two point_ stops, the elevator will not move." );
        return;
      }

      // GetOrAdd keeps a second Prepare on the same prefab from stacking duplicate components.
      var elevator = GetOrAdd<Elevator>( platform.gameObject );
      elevator.m_points = stops;
      elevator.m_soundPrefab = PrefabManager.Instance.GetPrefab( SoundPrefab );
      if( !elevator.m_soundPrefab )
        Jotunn.Logger.LogWarning( "[CorewoodFortified] Sound prefab '" + SoundPrefab
          + "' not found, " + piece.name + " will move silently." );

      GetOrAdd<ParentPlatform>( platform.gameObject );
      GetOrAdd<TriggerPlatform>( platform.gameObject ).m_platform = elevator;
      // This platform switch ends up with no stop, because ElevatorSwitch.Start skips the lookup
      // when it sits on the elevator's own object, so using it sends the platform to the next
      // marker.
      GetOrAdd<ElevatorSwitch>( platform.gameObject ).m_elevator = elevator;

      foreach( Transform t in piece.GetComponentsInChildren<Transform>( true ) )
      {
        // Plain switches get no lever, so their ElevatorSwitch turns itself off in Start, which
        // stops only its Update animation.
        if( t.name == "switch" || t.name.StartsWith( "switch_" ) )
        {
          GetOrAdd<ElevatorSwitch>( t.gameObject ).m_elevator = elevator;
          continue;
        }

        if( t.name != HandleName && !t.name.StartsWith( "elevator_handle_" ) )
          continue;

        var handle = GetOrAdd<ElevatorSwitch>( t.gameObject );
        handle.m_elevator = elevator;
        handle.m_lever = t.Find( LeverName );
        if( !handle.m_lever )
          Jotunn.Logger.LogWarning( "[CorewoodFortified] " + piece.name + "'s "
            + t.name + " has no " + LeverName + " child, it will work but not move." );
      }
    }

    private static void RemoveExtrasComponents( GameObject piece )
    {
      foreach( MonoBehaviour mb in piece.GetComponentsInChildren<MonoBehaviour>( true ) )
      {
        // Matching is by type name plus a different assembly, so this assembly's own Elevator and
        // the others survive; DestroyImmediate with true is allowed to remove components from an
        // asset.
        if( mb && mb.GetType().Assembly != typeof( Elevator ).Assembly
          && s_extrasComponents.Contains( mb.GetType().Name ) )
          UnityEngine.Object.DestroyImmediate( mb, true );
      }
    }

    private static T GetOrAdd<T>( GameObject gameObject ) where T : Component
    {
      T component = gameObject.GetComponent<T>();
      return component ? component : gameObject.AddComponent<T>();
    }

    private static Transform[] FindStops( Transform root )
    {
      var stops = new List<Transform>();
      foreach( Transform t in root.GetComponentsInChildren<Transform>( true ) )
      {
        if( t.name.StartsWith( "point_" ) )
          stops.Add( t );
      }
      // Sorted by world height, lowest first, so index 0 is the bottom marker; Elevator's
      // direction flip at the ends and GetNearestStop both work on these indices.
      stops.Sort( ( a, b ) => a.position.y.CompareTo( b.position.y ) );
      return stops.ToArray();
    }

    private static Transform FindChild( Transform root, string name )
    {
      // GetComponentsInChildren includes the root and inactive children, and the first match in
      // its order wins.
      foreach( Transform t in root.GetComponentsInChildren<Transform>( true ) )
      {
        if( t.name == name )
          return t;
      }
      return null;
    }
  }
}
