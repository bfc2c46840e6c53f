// Stand-in for the three Clipper 6 types that src/ClipperLib/PolyTree.cs builds on (no clipping is done).
using System.Collections.Generic;

namespace ClipperLib
{
    public class PolyNode
    {
        protected List<PolyNode> m_Childs = new List<PolyNode>();
    }

    public struct IntPoint
    {
        public long Y;
    }

    public class TEdge
    {
    }
}
