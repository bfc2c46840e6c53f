/*
 * A Graphic that emits an empty mesh and ignores dirty notifications, so it takes part in UI
 * raycasts without drawing anything.
 */
using UnityEngine;
using UnityEngine.UI;

public class NonDrawingGraphic : Graphic
{
	public override void SetMaterialDirty() { }
	public override void SetVerticesDirty() { }
	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear();
	}
}
