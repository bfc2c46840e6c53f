/*
 * Every frame, enables disableRoot while this panel is visible in the scroll snap and disables it
 * otherwise, calling SetActive only when the state differs.
 */
using UnityEngine;

public class MenuCullingController : MonoBehaviour {

    public ScrollSnap scrollSnap;
    public GameObject disableRoot;

    private RectTransform rectTransform;
    void Start() {
        rectTransform = GetComponent<RectTransform>();
    }

    void Update() {
        if (scrollSnap.IsVisible(rectTransform)) {
            if (!disableRoot.activeInHierarchy)
                disableRoot.SetActive(true);
        } else {
            if (disableRoot.activeInHierarchy)
                disableRoot.SetActive(false);
        }
    }
}
