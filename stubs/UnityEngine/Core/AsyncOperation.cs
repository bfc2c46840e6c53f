// Stand-in for UnityEngine.AsyncOperation: the progress of a scene load or unload.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;

        internal void Complete() { isDone = true; progress = 1f; }
    }
}
