/*
 * Animator state behaviour for the fire-breath states that forwards state enter and exit to the
 * DragonAnimEvents on the animator's object. OnStateUpdate spots a transition out of this state
 * into a state that carries no FireBreathStateBehaviour and closes the fire window at once. A move
 * between two fire states keeps the window open. The clearOnAbort flag is passed to both the early
 * close and the exit.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

internal class FireBreathStateBehaviour : StateMachineBehaviour
{
    [SerializeField]
    private bool clearOnAbort;

    private static readonly int s_attackAbortHash = Animator.StringToHash("attack_abort");

    private DragonAnimEvents _events;
    private int _checkedHash;
    private bool _checkedIsFire;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Clears any pending abort trigger, so one set before this state does not carry into it.
        animator.ResetTrigger(s_attackAbortHash);

        Events(animator)?.EnterFireState();
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        DragonAnimEvents events = Events(animator);
        if (events == null || !events.InFireState)
            return;

        // Leaving means a transition is running, this state is its source (not its destination),
        // and the next state has no fire behaviour.
        bool leavingFireState = animator.IsInTransition(layerIndex)
            && animator.GetCurrentAnimatorStateInfo(layerIndex).fullPathHash == stateInfo.fullPathHash
            && !IsFireState(animator, animator.GetNextAnimatorStateInfo(layerIndex).fullPathHash, layerIndex);
        if (!leavingFireState)
            return;

        events.CloseFireWindow(clearOnAbort);
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        Events(animator)?.ExitFireState(clearOnAbort);
    }

    private DragonAnimEvents Events(Animator animator)
    {
        // The lookup is cached, and retried on each call while nothing was found.
        if (_events == null)
            _events = animator.GetComponent<DragonAnimEvents>();
        return _events;
    }

    private bool IsFireState(Animator animator, int fullPathHash, int layerIndex)
    {
        // A one-entry cache keyed by state hash, so the behaviour scan runs only when the next
        // state changes.
        if (fullPathHash == _checkedHash)
            return _checkedIsFire;

        _checkedHash = fullPathHash;
        _checkedIsFire = false;

        StateMachineBehaviour[] behaviours = animator.GetBehaviours(fullPathHash, layerIndex);
        for (int i = 0; i < behaviours.Length; i++)
        {
            if (behaviours[i] is FireBreathStateBehaviour)
            {
                _checkedIsFire = true;
                break;
            }
        }

        return _checkedIsFire;
    }
}
