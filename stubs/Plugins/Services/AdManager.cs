// Stand-in for the ad service: no ads are available, so no interstitial is ever shown.
using UnityEngine;

public class AdManager
{
    public static readonly AdManager Instance = new AdManager();

    public bool ShouldShowInterstitial()
    {
        return false;
    }

    public void RequestNativeInterstitial()
    {
        Debug.Log("[AdManager] RequestNativeInterstitial: no ads in this build");
    }
}
