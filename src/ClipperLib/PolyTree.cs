/*
 * Defines the root of a clipping result tree and the small records the clipping engine links
 * together. Local minima and scanbeams chain through Next, output points link both ways through
 * Next and Prev, joins pair two output points, and intersection nodes come with a comparer.
 * PolyTree keeps a flat list of all nodes beside its own children.
 */
using System;
using System.Collections.Generic;

namespace ClipperLib
{
    public class PolyTree : PolyNode
    {
        internal List<PolyNode> m_AllPolys = new List<PolyNode>();
        
        ~PolyTree(){Clear();} 

        public void Clear()
        {
            // Each slot is nulled before the list is cleared, and the child list is emptied too,
            // so the tree ends up with no nodes.
            for (int i = 0; i < m_AllPolys.Count; i++)
                m_AllPolys[i] = null;
            m_AllPolys.Clear();
            m_Childs.Clear();
        }

        public PolyNode GetFirst()
        {
            // Returns null when the tree has no children.
            if (m_Childs.Count > 0)
                return m_Childs[0]; 
            else
                return null;
        }
 
        public int Total 
        {
            get { 
                int result = m_AllPolys.Count;
                //with negative offsets, ignore the hidden outer polygon ...
                if (result > 0 && m_Childs[0] != m_AllPolys[0]) result--;
                return result;
            }
        }

    } //end PolyTree
} //end ClipperLib namespace

namespace ClipperLib
{
    public class IntersectNode
    {
        internal TEdge Edge1, Edge2;
        internal IntPoint Pt;
    };
    
	public class MyIntersectNodeSort : IComparer<IntersectNode>
	{
		public int Compare(IntersectNode node1, IntersectNode node2)
		{
			// This orders nodes by descending Y. For example, node1.Y 3 and node2.Y 7 give 4,
			// which returns 1, so node1 sorts after node2.
			Int64 i = node2.Pt.Y - node1.Pt.Y;
			if (i > 0) return 1;
			else if (i < 0) return -1;
			else return 0;
		}
	}
	
    internal class LocalMinima
    {
        internal Int64 Y;
        internal TEdge LeftBound;
        internal TEdge RightBound;
        internal LocalMinima Next;
    };

    internal class Scanbeam
    {
        internal Int64 Y; 
        internal Scanbeam Next; 
    };

    internal class OutPt
    {
        internal int Idx;
        internal IntPoint Pt;
        internal OutPt Next;
        internal OutPt Prev;
    };

    internal class Join
    {
        internal OutPt OutPt1;
        internal OutPt OutPt2; 
        internal IntPoint OffPt;
    };

    internal class ClipperException : Exception
    {
        public ClipperException(string description):base(description){}
    }

} //end ClipperLib namespace
