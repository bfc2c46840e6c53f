// Stand-in for UnityEngine.LayerMask: Unity's built-in layers plus the project's named layers (its TagManager is not here).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // Built-in layers at Unity's indices; the project's layers in user slots from 8 (their real slots are unknown).
        static readonly string[] s_Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "Players", "Ghost", "Ground", "GroundMesh", "DynamicObjects"
        };

        int m_Mask;

        public int value { get { return m_Mask; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

        public static int NameToLayer(string layerName) { return layerName == null ? -1 : Array.IndexOf(s_Names, layerName); }

    }
}
