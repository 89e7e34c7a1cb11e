using UnityEngine;

namespace Dragonlands.Dragon
{
    /// <summary>
    /// Picks where the head aims: the rider's target when ridden, the AI's target creature while
    /// breathing, or the value shared through the ZDO. Vector3.zero means no target throughout, so
    /// a target exactly at the world origin reads as none.
    /// </summary>
    internal sealed partial class DragonAim
    {
        private bool IsEating()
        {
            if (_animator == null) return false;
            return _animator.GetCurrentAnimatorStateInfo(0).shortNameHash == s_eatHash
                || _animator.IsInTransition(0) && _animator.GetNextAnimatorStateInfo(0).shortNameHash == s_eatHash;
        }
    }
}
