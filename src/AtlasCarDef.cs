using UnityEngine;

/// <summary>
/// A car registered with SkinAtlasRenderer: its renderers get UVs into its skin's atlas cell.
/// </summary>
public class AtlasCarDef
{
    public bool ghost;
    public string skinName;
    public MeshRenderer[] renderers;
    public bool uvDirty = true;
}
