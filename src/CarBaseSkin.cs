using UnityEngine;

/// <summary>
/// The paint of one skin, drawn in layers for the atlas camera: each colour layer is a renderer
/// tinted with its colour, the details are alternative objects picked by detailID, and the
/// pattern is a tinted sprite (patternID -1 for none).
/// </summary>
public class CarBaseSkin : MonoBehaviour
{
    public Renderer baseLayer;
    public Renderer secondaryLayer;
    public Renderer thirdLayer;
    public Renderer highlightLayer;
    public GameObject[] details = new GameObject[0];
    public SpriteRenderer pattern;

    public void SetSkin(CarSkinDef skin)
    {
        SetColor(baseLayer, skin.baseColor);
        SetColor(secondaryLayer, skin.secondaryColor);
        SetColor(thirdLayer, skin.thirdColor);
        SetColor(highlightLayer, new Color(1f, 1f, 1f, skin.highlightAlpha));

        for (int i = 0; i < details.Length; i++)
        {
            details[i].SetActive(i == skin.detailID);
        }

        if (pattern != null)
        {
            pattern.gameObject.SetActive(skin.patternID >= 0 && skin.patternSprite != null);
            pattern.sprite = skin.patternSprite;
            pattern.color = skin.patternColor;
        }
    }

    void SetColor(Renderer layer, Color color)
    {
        if (layer != null)
            layer.material.color = color;
    }
}
