// Stand-in for the game's NPC types (Il2CppSLZ.Marrow.PuppetMasta): the navigating behaviour, its
// health and the puppet rig that drives the character's body.
using UnityEngine;

namespace Il2CppSLZ.Marrow.PuppetMasta;

public class BehaviourBaseNav : MonoBehaviour
{
    public SubBehaviourHealth health;
    public PuppetMaster puppetMaster;
}

public class SubBehaviourHealth
{
    public float cur_hp;
    public float maxHitPoints;
}

public class PuppetMaster : MonoBehaviour
{
    public Transform targetRoot;
    public Animator targetAnimator;
}
