/*
 * Lets a player use a button or handle to send an elevator, and swings a handle's lever the same
 * way on every peer. Start works out which marker the switch sits at. Interact passes that marker
 * to Elevator.Activate and, for a lever, stamps the press on the zdo. Update turns that stamp's
 * age into a lever angle.
 */
using UnityEngine;

namespace CorewoodFortified
{
  // The button beside an elevator, or the lever of a handle on the pole.
  internal sealed class ElevatorSwitch : MonoBehaviour, Hoverable, Interactable
  {
    private const float PullAngle = 40f;
    private const float PullTime = 0.2f;
    private const float HoldTime = 0.4f;
    private const float ReturnTime = 0.4f;

    private string m_name;
    private Piece m_piece;
    private int m_stop = -1;
    private Quaternion m_leverRest;

    public Elevator m_elevator;
    public Transform m_lever;

    private void Start()
    {
      // Update writes m_lever with no null check, so a switch without a lever disables itself and
      // never animates.
      if( m_lever )
        m_leverRest = m_lever.localRotation;
      else
        enabled = false;

      m_piece = gameObject.GetComponentInParent<Piece>();
      m_name = m_piece.m_name;

      // Skipped for the switch on the platform itself, whose height changes as it moves; that
      // switch keeps m_stop at -1 and so calls the next marker.
      if( m_elevator != null && m_elevator.gameObject != gameObject )
      {
        var colliders = GetComponentsInChildren<Collider>();
        if( colliders.Length > 0 )
        {
          Bounds bounds = colliders[0].bounds;
          foreach( Collider other in colliders )
            bounds.Encapsulate( other.bounds );
          m_stop = m_elevator.GetNearestStop( bounds.center.y );
        }
      }
    }

    public string GetHoverText()
    {
      if( !MainConfig.enableElevators.Value )
        return Localization.instance.Localize( m_name + "\n$text_elevators_disabled" );
      return Localization.instance.Localize( m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $text_use_elevator" );
    }

    public string GetHoverName() => m_name;

    public bool Interact( Humanoid human, bool hold, bool alt )
    {
      if( hold || m_elevator == null )
        return false;

      // Activate claims ownership before it returns true, and SetHandlePulled needs that
      // ownership; the interaction still counts as handled when the trip is refused.
      if( m_elevator.Activate( m_stop ) && m_lever )
        m_elevator.SetHandlePulled( m_stop );
      return true;
    }

    // Locally derived from a zdo stamp every peer agrees on.
    private void Update()
    {
      float age = m_stop >= 0 && m_elevator != null ? m_elevator.GetHandlePullAge( m_stop ) : -1f;
      float pull = 0f;
      // The lever pulls for 0.2 s, holds for 0.4 s and returns over 0.4 s. At age 0.1 the pull is
      // SmoothStep(0,1,0.5) = 0.5, a 20 degree tilt; outside 0 to 1 s, or with no stamp, the lever
      // rests.
      if( age >= 0f && age < PullTime )
      {
        pull = Mathf.SmoothStep( 0f, 1f, age / PullTime );
      }
      else if( age >= PullTime && age < PullTime + HoldTime )
      {
        pull = 1f;
      }
      else if( age >= PullTime + HoldTime && age < PullTime + HoldTime + ReturnTime )
      {
        pull = Mathf.SmoothStep( 1f, 0f, ( age - PullTime - HoldTime ) / ReturnTime );
      }

      m_lever.localRotation = m_leverRest * Quaternion.Euler( pull * PullAngle, 0f, 0f );
    }

    public bool UseItem( Humanoid user, ItemDrop.ItemData item ) => false;

    public float GetHoverOffset() => 0f;
  }
}
