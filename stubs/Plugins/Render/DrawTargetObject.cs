// Stand-in for the Dynamic Shadow Projector's DrawTargetObject: holds its target; nothing is drawn.
using UnityEngine;

namespace DynamicShadowProjector
{
    public class DrawTargetObject : MonoBehaviour
    {
        public Transform target;
    }
}
