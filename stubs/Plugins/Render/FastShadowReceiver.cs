// Stand-in for the Fast Shadow Receiver render plug-in: components hold their settings; no shadow mesh is built.
using UnityEngine;

namespace FastShadowReceiver
{
    public class BinaryMeshTree : ScriptableObject
    {
    }

    public class ReceiverBase : MonoBehaviour
    {
        public void UpdateManual() { }
    }

    public class MeshShadowReceiver : ReceiverBase
    {
        public Transform meshTransform;
        public BinaryMeshTree meshTree;
        public Rect uvRect;
        public int uvID;
        public int uvWidthCount;
        public int uvHeightCount;
    }
}
