using UnityEngine;

/// <summary>
/// A skin rendered into the SkinAtlasRenderer texture, and its cell there in UV units.
/// </summary>
public class AtlasSkin
{
    public GameObject skinInstance;
    public Vector2 pos;
    public Vector2 size;
}
