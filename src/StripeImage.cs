/*
 * Fills the rect with a horizontal stripe whose colour is capColor at the left and right edges. It
 * blends to midColor over width*capSize/2 inward and stays flat midColor in the middle. Both
 * colours are multiplied by the graphic color.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StripeImage : MaskableGraphic
{
	[Range(0, 1)]
	public float capSize = 0.5f;
	public Color capColor;
	public Color midColor;
	UIVertex v;
	List<UIVertex> vertices = new List<UIVertex>();

	public void AddVertex(Vector2 position, Color c)
	{
		v.position = position;
		v.color = c;
		vertices.Add(v);
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vertices.Clear();
		vh.Clear();
		var rect = GetPixelAdjustedRect();
		var up = capColor * color;
		var mid = midColor * color;
		var width = (rect.xMax - rect.x);
		// With width 200 and capSize 0.5, off is 50, so the blends cover 0 to 50 and 150 to 200.
		// At capSize 1 the two inner columns meet at the centre.
		var off = width * capSize * 0.5f;

		// Vertices go in bottom/top pairs from left to right, and the triangles below form one
		// quad from each neighbouring pair.
		AddVertex(new Vector2(rect.x, rect.y), up);
		AddVertex(new Vector2(rect.x, rect.yMax), up);

		AddVertex(new Vector2(rect.x + off, rect.y), mid);
		AddVertex(new Vector2(rect.x + off, rect.yMax), mid);

		AddVertex(new Vector2(rect.xMax - off, rect.y), mid);
		AddVertex(new Vector2(rect.xMax - off, rect.yMax), mid);

		AddVertex(new Vector2(rect.xMax, rect.y), up);
		AddVertex(new Vector2(rect.xMax, rect.yMax), up);

		for (int i = 0; i < vertices.Count; i++)
		{
			vh.AddVert(vertices[i]);
		}

		vh.AddTriangle(0, 1, 2);
		vh.AddTriangle(1, 3, 2);
		vh.AddTriangle(3, 4, 2);
		vh.AddTriangle(3, 5, 4);
		vh.AddTriangle(5, 6, 4);
		vh.AddTriangle(5, 7, 6);
	}
	[System.Serializable]
	public class Vertex
	{
		public Vector2 position;
		public Color color;
		public Vertex(Vector2 position, Color color)
		{
			this.position = position;
			this.color = color;
		}
	}
}
