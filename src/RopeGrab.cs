using System;
using UnityEngine;

namespace CorewoodFortified
{
    /// <summary>
    /// Catches the local player when they jump or fall onto a rope,
    /// away from its posts.
    /// </summary>
    public class RopeGrab : MonoBehaviour
    {
        // How close the player's middle must be to the rope to be caught.
        private const float Reach = 0.6f;

        // Keeps the grab off the two posts: anything nearer a rope end than
        // this is not caught.
        private const float PostClearance = 2.5f;

        private void Update()
        {
            try
            {
                if (!MainConfig.enableZiplines.Value
                    || !MainConfig.ziplineGrabOnTouch.Value
                    || ZiplineRider.Current != null
                    || RopeCarry.Active
                    || Time.time < ZiplineRider.NoGrabUntil
                    || ZiplineRope.All.Count == 0)
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                // Only airborne players can be caught, so walking under a low rope does nothing.
                if (player == null || player.IsDead() || player.IsOnGround() || player.IsSwimming()
                    || player.IsAttached() || player.InPlaceMode() || player.GetDoodadController() != null
                    || player.IsTeleporting())
                {
                    return;
                }

                // Grabbing happens while still airborne, so the grip point is
                // up near the hands rather than at the middle of the body.
                Vector3 pos = player.transform.position;
                float hang = MainConfig.ziplineHangHeight.Value;
                // Reach is reused here as a fraction of the hang height. For example, with a 2.5 m
                // hang the grip point is 1.5 m above the feet.
                Vector3 gripPoint = pos + Vector3.up * (hang * Reach);

                foreach (ZiplineRope rope in ZiplineRope.All)
                {
                    RopePath path = rope != null ? rope.Path : null;
                    if (path == null)
                    {
                        continue;
                    }
                    float t = path.ClosestT(gripPoint);
                    Vector3 curve = path.PointT(t);

                    float above = curve.y - pos.y;
                    // The rope must be between 0.6 m and the hang height plus 0.4 m above the
                    // feet.
                    if (above < Reach || above > hang + 0.4f)
                    {
                        continue;
                    }
                    // Straight down onto it: no swinging into a rope alongside.
                    Vector3 offset = curve - pos;
                    offset.y = 0f;
                    if (offset.sqrMagnitude > Reach * Reach)
                    {
                        continue;
                    }
                    // The clearance is measured along the curve, not as a straight distance to the
                    // posts.
                    float along = path.DistanceAtT(t);
                    if (along < PostClearance || along > path.Length - PostClearance)
                    {
                        continue;
                    }

                    if (ZiplineRider.TryGrab(player, rope, along, player.GetVelocity()))
                    {
                        break;
                    }
                    // Not caught on this pass. Wait a moment before trying
                    // again, so the rope does not flash on every frame.
                    ZiplineRider.NoGrabUntil = Time.time + 1f;
                    break;
                }
            }
            catch (Exception ex)
            {
                ZiplineMessages.LogDebug("Zipline rope grab check failed: " + ex.Message);
                // A failure pauses grabbing for 2 s, so one exception is not thrown again every
                // frame.
                ZiplineRider.NoGrabUntil = Time.time + 2f;
            }
        }
    }
}
