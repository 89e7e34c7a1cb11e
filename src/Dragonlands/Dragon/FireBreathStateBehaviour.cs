/*
 * Forwards animator callbacks of fire-breath states to the DragonAnimEvents component on the
 * animator's object, so its fire window follows the state machine. Each state's clearOnAbort
 * setting is passed through on both close paths.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// Opens the fire window when a fire state is entered and closes it when the state transitions to a
/// state that is not a fire state, or when the state is exited.
/// </summary>
internal class FireBreathStateBehaviour : StateMachineBehaviour
{
    private static readonly int s_attackAbortHash = Animator.StringToHash("attack_abort");

    [SerializeField] private bool clearOnAbort;

    // The DragonAnimEvents component of the animator, looked up on first use.
    private DragonAnimEvents _events;
    private int _checkedHash;
    private bool _checkedIsFire;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Clears any attack_abort trigger still set when the state is entered.
        animator.ResetTrigger(s_attackAbortHash);
        Events(animator)?.EnterFireState();
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        DragonAnimEvents events = Events(animator);
        // Closes at the start of an outgoing transition only while this state is still the current
        // one and the next state carries no FireBreathStateBehaviour; a fire-to-fire transition
        // keeps the window open.
        bool leavingFire = events != null && events.InFireState && animator.IsInTransition(layerIndex)
            && animator.GetCurrentAnimatorStateInfo(layerIndex).fullPathHash == stateInfo.fullPathHash
            && !IsFireState(animator, animator.GetNextAnimatorStateInfo(layerIndex).fullPathHash, layerIndex);
        if (leavingFire)
            events.CloseFireWindow(clearOnAbort);
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        Events(animator)?.ExitFireState(clearOnAbort);
    }

    private DragonAnimEvents Events(Animator animator)
    {
        // A missing component is looked up again on every call.
        if (_events == null)
            _events = animator.GetComponent<DragonAnimEvents>();
        return _events;
    }

    // A fire state is any state that carries this behaviour. Cached per full-path hash.
    private bool IsFireState(Animator animator, int fullPathHash, int layerIndex)
    {
        // One-entry cache: repeated queries for the same next state skip GetBehaviours.
        if (fullPathHash == _checkedHash)
            return _checkedIsFire;
        _checkedHash = fullPathHash;
        _checkedIsFire = false;
        foreach (StateMachineBehaviour behaviour in animator.GetBehaviours(fullPathHash, layerIndex))
            if (behaviour is FireBreathStateBehaviour)
            {
                _checkedIsFire = true;
                break;
            }
        return _checkedIsFire;
    }
}
