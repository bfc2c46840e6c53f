// Stand-in for UnityEngine.Animator: speed is kept; no animation runs.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;

        public void Play(string stateName, int layer, float normalizedTime) { }
    }
}
