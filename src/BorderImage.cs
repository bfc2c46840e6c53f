/*
 * Draws a hollow rectangular frame as a UI graphic. OnPopulateMesh places four vertices on the
 * pixel-adjusted rect and four more inset by borderWidth, then joins them with eight triangles
 * into four border strips, leaving the centre empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class BorderImage : MaskableGraphic
{
 
	UIVertex m_v0, m_v1, m_v2, m_v3, m_v4, m_v5, m_v6, m_v7;
	public float borderWidth = 2;
	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear();

		var rect = GetPixelAdjustedRect();

		m_v0.position = new Vector2(rect.x, rect.yMax);
		m_v1.position = new Vector2(rect.xMax, rect.yMax);
		m_v5.position = new Vector2(rect.xMax, rect.y);
		m_v7.position = new Vector2(rect.x, rect.y);

		// Inner corners are inset by borderWidth on both axes: for a 100x50 rect at the origin
		// with borderWidth 2, they span (2,2) to (98,48).
		m_v2.position = new Vector2(rect.x + borderWidth, rect.yMax - borderWidth);
		m_v3.position = new Vector2(rect.xMax - borderWidth, rect.yMax - borderWidth);
		m_v4.position = new Vector2(rect.xMax - borderWidth, rect.y + borderWidth);
		m_v6.position = new Vector2(rect.x + borderWidth, rect.y + borderWidth);

		m_v0.color = color;
		m_v1.color = color;

		m_v2.color = color;
		m_v3.color = color;
		m_v4.color = color;
		m_v5.color = color;
		m_v6.color = color;
		m_v7.color = color;

		vh.AddVert(m_v0);
		vh.AddVert(m_v1);

		vh.AddVert(m_v2);
		vh.AddVert(m_v3);
		vh.AddVert(m_v4);
		vh.AddVert(m_v5);

		vh.AddVert(m_v6);
		vh.AddVert(m_v7);

		// Each pair fills one strip: top 0,1,3,2; right 1,5,4,3; bottom 5,7,6,4; left 7,0,2,6. The
		// indices follow the AddVert order above, so reordering those calls changes the shape.
		vh.AddTriangle(1, 3, 0);
		vh.AddTriangle(2, 0, 3);

		vh.AddTriangle(5, 4, 1);
		vh.AddTriangle(3, 1, 4);

		vh.AddTriangle(4, 5, 7);
		vh.AddTriangle(7, 6, 4);

		vh.AddTriangle(0, 6, 7);
		vh.AddTriangle(2, 6, 0);
	}

	[System.Serializable]
	public class Vertex
	{
		public Vector2 position;
		public Vertex(Vector2 position)
		{
			this.position = position;
		}
	}
}
