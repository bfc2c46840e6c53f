/*
 * Draws a soft shadow mesh around the graphic's rect. It uses twenty vertices in four fans of
 * five. Each fan is centred near one corner of the rect with some alpha, and its four outer points
 * fade to zero alpha. Extra triangles join the fans along the bottom, right and left edges so
 * alpha blends between corners. AddVertex shifts every vertex by shadowOffset.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class ShadowImage : MaskableGraphic
{
	[System.Serializable]
	public class Vertex
	{
		public Vector2 position;
		
		public Vertex(Vector2 position)
		{
			this.position = position;
		}
	}

	public float shadowSize = 2;
	public Vector2 shadowOffset = Vector2.zero;

	/// <summary>
	/// Scratch list, refilled on every mesh rebuild.
	/// </summary>
	List<UIVertex> vertices = new List<UIVertex>();
	/// <summary>
	/// A reused struct. Each AddVertex sets it and adds a copy to the list.
	/// </summary>
	UIVertex v = new UIVertex();
	public void AddVertex(Vector2 position, Color c)
	{
		v.position = position + shadowOffset;
		v.color = c;
		vertices.Add(v);
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vertices.Clear();
		vh.Clear();

		// Three fade levels: zero alpha, 30% and 70% of the graphic's alpha. The bottom-right
		// centre uses the full color.
		Color fullTransp = color;
		fullTransp.a = 0;

		Color closeTransp = color;
		closeTransp.a = color.a * 0.3f;

		Color halfTransp = color;
		halfTransp.a = color.a * 0.7f;

		Rect rect = GetPixelAdjustedRect();

		// The bottom-left and top-left fans use this half size, so they spread less. With
		// shadowSize 2, nSize is 1 and vertex 1 lands at (x+1, y-2).
		float nSize = shadowSize * 0.5f;

		// Vertices 0 to 4 form the bottom-left fan: the corner first, then points curving from
		// below the corner round to its left.
		AddVertex(new Vector2(rect.x, rect.y), halfTransp);
		AddVertex(new Vector2(rect.x + nSize, rect.y - shadowSize), fullTransp);
		AddVertex(new Vector2(rect.x - nSize * 0.4f, rect.y - shadowSize * 0.8f), fullTransp);
		AddVertex(new Vector2(rect.x - nSize * 0.8f, rect.y - shadowSize * 0.4f), fullTransp);
		AddVertex(new Vector2(rect.x - nSize, rect.y), fullTransp);

		// Vertices 5 to 9 form the bottom-right fan, with the corner at full color.
		AddVertex(new Vector2(rect.xMax, rect.y), color);
		AddVertex(new Vector2(rect.xMax, rect.y - shadowSize), fullTransp);
		AddVertex(new Vector2(rect.xMax + shadowSize * 0.4f, rect.y - shadowSize * 0.8f), fullTransp);
		AddVertex(new Vector2(rect.xMax + shadowSize * 0.8f, rect.y - shadowSize * 0.4f), fullTransp);
		AddVertex(new Vector2(rect.xMax + shadowSize, rect.y), fullTransp);

		// Vertices 10 to 14 form the top-right fan. Every point is lowered by shadowSize, so the
		// centre sits at yMax - shadowSize and vertex 11 lands exactly on yMax.
		AddVertex(new Vector2(rect.xMax, rect.yMax - shadowSize), halfTransp);
		AddVertex(new Vector2(rect.xMax, rect.yMax + shadowSize - shadowSize), fullTransp);
		AddVertex(new Vector2(rect.xMax + shadowSize * 0.4f, rect.yMax + shadowSize * 0.8f - shadowSize), fullTransp);
		AddVertex(new Vector2(rect.xMax + shadowSize * 0.8f, rect.yMax + shadowSize * 0.4f - shadowSize), fullTransp);
		AddVertex(new Vector2(rect.xMax + shadowSize, rect.yMax - shadowSize), fullTransp);

		// Vertices 15 to 19 form the top-left fan. Its centre has 30% alpha and it uses nSize like
		// the bottom-left fan.
		AddVertex(new Vector2(rect.x, rect.yMax - shadowSize), closeTransp);
		AddVertex(new Vector2(rect.x, rect.yMax + nSize - shadowSize), fullTransp);
		AddVertex(new Vector2(rect.x - nSize * 0.4f, rect.yMax + nSize * 0.8f - shadowSize), fullTransp);
		AddVertex(new Vector2(rect.x - nSize * 0.8f, rect.yMax + nSize * 0.4f - shadowSize), fullTransp);
		AddVertex(new Vector2(rect.x - nSize, rect.yMax - shadowSize), fullTransp);


		// Vertices are added in list order, so VertexHelper indices 0 to 19 match the fans above.
		for (int i = 0; i < vertices.Count; ++i)
		{
			vh.AddVert(vertices[i]);
		}

		// Each fan is three triangles from its centre to consecutive pairs of outer points.
		vh.AddTriangle(0, 2, 1);
		vh.AddTriangle(0, 3, 2);
		vh.AddTriangle(0, 4, 3);
		
		int vertCount = 5;
		vh.AddTriangle(vertCount, vertCount + 2, vertCount + 1);
		vh.AddTriangle(vertCount, vertCount + 3, vertCount + 2);
		vh.AddTriangle(vertCount, vertCount + 4, vertCount + 3);
		
		vertCount = 10;
		vh.AddTriangle(vertCount, vertCount + 2, vertCount + 1);
		vh.AddTriangle(vertCount, vertCount + 3, vertCount + 2);
		vh.AddTriangle(vertCount, vertCount + 4, vertCount + 3);

		vertCount = 15;
		vh.AddTriangle(vertCount, vertCount + 2, vertCount + 1);
		vh.AddTriangle(vertCount, vertCount + 3, vertCount + 2);
		vh.AddTriangle(vertCount, vertCount + 4, vertCount + 3);

		// Strip under the bottom edge, between the bottom-left fan and the bottom-right fan.
		vh.AddTriangle(0, 5, 1);
		vh.AddTriangle(1, 5, 6);
		
		// Strip along the right edge, between the bottom-right fan and the top-right fan.
		vh.AddTriangle(5, 9, 10);
		vh.AddTriangle(9, 14, 10);
		
		// Strip along the left edge, between the top-left fan and the bottom-left fan.
		vh.AddTriangle(15, 19, 0);
		vh.AddTriangle(19, 0, 4);
	}
}
