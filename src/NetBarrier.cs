using UnityEngine;

namespace CorewoodFortified;

// A target on the net that monsters may pick at random; the damage it takes is passed on to the net.
internal sealed class NetBarrier : StaticTarget, IDestructible
{
    public ChainNet Net;

    private void Awake()
    {
        // Monsters never seek out the net first, but may pick it as a random target.
        m_primaryTarget = false;
        m_randomTarget = true;
    }

    public void Damage(HitData hit)
    {
        // Until Net is set, hits are dropped.
        if (Net != null)
        {
            Net.TakeHit(hit);
        }
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Default;
    }
}
