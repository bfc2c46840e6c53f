using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One paint swatch: the base colour with the pattern over it, and lock, selected and preview
/// marks.
/// </summary>
public class SkinItemController : MonoBehaviour
{
    public Image baseImage;
    public Image patternImage;
    public GameObject lockIcon;
    public GameObject selectedIcon;
    public GameObject previewFrame;

    public string paintName { get; private set; }
    public int price { get; private set; }
    public int skinID { get; private set; }

    /// <summary>
    /// A null pattern hides the pattern image.
    /// </summary>
    public void InitSkin(string paintName, int price, int skinID, Color baseColor, Sprite pattern, Color patternColor)
    {
        this.paintName = paintName;
        this.price = price;
        this.skinID = skinID;

        baseImage.color = baseColor;
        patternImage.sprite = pattern;
        patternImage.color = patternColor;
        patternImage.gameObject.SetActive(pattern != null);
    }

    public void UpdateSkin(bool locked = false, bool selected = false, bool preview = false)
    {
        lockIcon.SetActive(locked);
        selectedIcon.SetActive(selected);
        previewFrame.SetActive(preview);
    }
}
