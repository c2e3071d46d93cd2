// Stand-in for the game's AI types (Il2CppSLZ.Marrow.AI): an NPC's brain and the behaviour it runs.
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI;

public class AIBrain : MonoBehaviour
{
    public BehaviourBaseNav behaviour;
}
