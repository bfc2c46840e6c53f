/*
 * Each frame, lets a menu button be pressed only when the required Photon room and backend login
 * are present, and shows a connecting indicator otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

public class OnlineMenuItem : MonoBehaviour
{
    public GameObject connectingIndicator;
    public bool RequirePhoton = true;
    public bool RequireBackend = true;

    private Button button;

    void Awake()
    {
        button = GetComponent<Button>();
    }

    void Update()
    {
        bool enabled = true;
        if ((RequirePhoton && !MultiplayerHelper.IsInRoom) || (RequireBackend && !Backend.HasLoggedIn))
        {
            enabled = false;
        }

        if (button != null)
        {
            button.interactable = enabled;
        }

        if (connectingIndicator != null)
        {
            connectingIndicator.SetActive(!enabled);
        }
    }

    /// <summary>
    /// Applies the given interactable state and its opposite to the indicator once, then turns this
    /// component off so Update stops overriding that state.
    /// </summary>
    public void Disable(bool setActive = true)
    {
        if (button != null)
        {
            button.interactable = setActive;
        }

        if (connectingIndicator != null)
        {
            connectingIndicator.SetActive(!setActive);
        }

        this.enabled = false;
    }
}
