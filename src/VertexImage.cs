/*
 * Draws the graphic's rect as one quad with a color per corner. Each corner multiplies the Graphic
 * color by its own color, so tint and alpha still apply and the colors blend across the quad.
 * Corner positions come from the pixel-adjusted rect.
 */
using UnityEngine;
using UnityEngine.UI;

public class VertexImage : MaskableGraphic 
{
	[System.Serializable]
	public class Vertex
	{
		public Vector2 position;
		public Color color;

		public Vertex (Vector2 position, Color color)
		{
			this.position = position;
			this.color = color;
		}
	}

	public Vertex vertexBottomLeft = new Vertex(new Vector2(-1, -1), Color.white);
	public Vertex vertexBottomRight = new Vertex(new Vector2(1, -1), Color.white);
	public Vertex vertexTopRight = new Vertex(new Vector2(1, 1), Color.white);
	public Vertex vertexTopLeft = new Vertex(new Vector2(-1, 1), Color.white);

	private UIVertex m_v0;
	private UIVertex m_v1;
	private UIVertex m_v2;
	private UIVertex m_v3;

	private Vector2 BilinearInterpolate(Vector2 pos, Vector2 v1, Vector2 v2, Vector2 v3, Vector2 v4)
	{
		// Interpolates along v1→v2 and v4→v3 by pos.x, then between those two points by pos.y.
		// Over the default corners, pos (0.5, 0.5) gives (0, 0).
		Vector2 ab = v1 + (v2 - v1) * pos.x;
		Vector2 cd = v4 + (v3 - v4) * pos.x;
		return (ab + (cd - ab) * pos.y);
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		Rect pixelRect = GetPixelAdjustedRect();
		vh.Clear();
		
		// Index order: 0 is top-left, 1 top-right, 2 bottom-right and 3 bottom-left.
		m_v0.position = new Vector2(pixelRect.x, pixelRect.yMax);
		m_v1.position = new Vector2(pixelRect.xMax, pixelRect.yMax);
		m_v2.position = new Vector2(pixelRect.xMax, pixelRect.y);
		m_v3.position = new Vector2(pixelRect.x, pixelRect.y);
		
		m_v0.color = color * vertexTopLeft.color;
		m_v1.color = color * vertexTopRight.color;
		m_v2.color = color * vertexBottomRight.color;
		m_v3.color = color * vertexBottomLeft.color;
		
		vh.AddVert(m_v0);
		vh.AddVert(m_v1);
		vh.AddVert(m_v2);
		vh.AddVert(m_v3);
		
		// Two triangles split the quad along the diagonal from vertex 1 to vertex 3.
		vh.AddTriangle(1, 3, 0);
		vh.AddTriangle(2, 1, 3);
	}
}
