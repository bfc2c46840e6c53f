/*
 * Drives a floating name tag: a TextMesh for the name plus sprite icons under root. The renderer
 * cache is filled in Awake and refreshed after AddIcons, so SetAlpha fades the text and every icon
 * together.
 */
using UnityEngine;

public class PlayerNameController : MonoBehaviour
{
    public TextMesh playerName;
    public Transform root;

    public Sprite crownSprite;

    /// <summary>
    /// SpriteRenderers under root; SetAlpha works on this cache, so it must be refreshed after
    /// icons are added.
    /// </summary>
    SpriteRenderer[] renderers;

    void Start()
    {

    }

    /// <summary>
    /// Shared white color; only its alpha changes, so SetAlpha also resets any tint to white.
    /// </summary>
    Color c = Color.white;
    void Update()
    {

    }

    public void Awake()
    {
        renderers = root.GetComponentsInChildren<SpriteRenderer>();
    }

    public void UpdateInfo(string name, LeagueDef league = null)
    {
        playerName.text = name;
    }

    /// <summary>
    /// Creates count child sprite objects showing crownSprite, 2.3 units apart and centred. Count 2
    /// places them at -1.15 and 1.15, and count 3 at -2.3, 0 and 2.3. Other counts start at 0.
    /// </summary>
    public void AddIcons(Sprite sprite, int count)
    {
        float space = 2.3f;
        float start = 0f;

        if (count == 2)
        {
            start = -space * 0.5f;
        }

        if(count == 3)
        {
            start = -space * 1f;
        }

        for (int i = 0; i < count; i++)
        {
            GameObject crown = new GameObject();
            SpriteRenderer sr = crown.AddComponent<SpriteRenderer>();
            sr.sprite = crownSprite;

            crown.transform.SetParent(root, false);
            crown.transform.localScale = Vector3.one * 1.5f;
            crown.transform.localPosition = new Vector3(start + (float)i * space, 0.85f, 0f);
        }

        // Re-scans so the new icons fade along with the existing ones in SetAlpha.
        renderers = root.GetComponentsInChildren<SpriteRenderer>();
    }

    public void SetActive(bool active)
    {
        root.gameObject.SetActive(active);
    }

    public void SetAlpha(float a)
    {
        c.a = a;
        playerName.color = c;

        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].color = c;
        }
    }
}
