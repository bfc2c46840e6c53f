/*
 * Tracks whether any camera renders this object's renderer, via Unity's visibility callbacks;
 * starts as visible.
 */
using UnityEngine;

public class CarVisibilityHelper : MonoBehaviour
{
    private bool visible = true;

    void Start()
    {
    }

    void Update()
    {
    }

    void OnBecameVisible()
    {
        visible = true;
    }
    
    void OnBecameInvisible()
    {
        visible = false;
    }

    public bool IsVisible()
    {
        return visible;
    }
}
