/*
 * Fills the rect with a two-band background tinted by the graphic color. A midColor band rises
 * from the bottom edge to a slanted line at leftPos and rightPos of the height, and a capColor
 * band spans from that line up by height*capSize/2. The area above the cap is not drawn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ShopBG : MaskableGraphic
{
	[Range(0, 1)]
	public float capSize = 0.5f;
	[Range(0, 1)]
	public float leftPos = .5f;
	[Range(0, 1)]
	public float rightPos = .5f;
	public Color capColor;
	public Color midColor;
	UIVertex v;
	/// <summary>
	/// Reused per rebuild. Because UIVertex is a struct, each Add stores a copy of v.
	/// </summary>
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
		var height = rect.yMax - rect.y;

		// With height 100, capSize 0.5 and both positions 0.5, the slant sits at 50 and the cap's
		// top edge at 75.
		var off = height * capSize * 0.5f;

		AddVertex(new Vector2(rect.x, rect.y), mid);
		AddVertex(new Vector2(rect.xMax, rect.y), mid);

		// The vertices above the slant take capColor and those at or below it take midColor, so
		// color blends from midColor to capColor across the cap band.
		AddVertex(new Vector2(rect.x, rect.y + height * leftPos), mid);
		AddVertex(new Vector2(rect.xMax, rect.y + height * rightPos), mid);

		AddVertex(new Vector2(rect.x, rect.y + height * leftPos + off), up);
		AddVertex(new Vector2(rect.xMax, rect.y + height * rightPos + off), up);

		for (int i = 0; i < vertices.Count; i++)
		{
			vh.AddVert(vertices[i]);
		}

		// The triangles use the AddVertex order: 0-3 make the lower band and 2-5 make the cap.
		vh.AddTriangle(0, 2, 1);
		vh.AddTriangle(1, 2, 3);
		vh.AddTriangle(2, 3, 4);
		vh.AddTriangle(3, 4, 5);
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
