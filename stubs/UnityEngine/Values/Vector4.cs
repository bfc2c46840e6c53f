// Stand-in for UnityEngine.Vector4: nothing reads its four floats, so none are kept.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Vector4
    {
        public Vector4(float x, float y, float z, float w) { }
    }
}
