/*
 * Keeps a persisted dirty flag for the player profile and uploads the profile only when that flag
 * is set. SetObject writes a key into the profile root or nested profile, sets the flag and raises
 * OnProfileChanged; Upload sends the root and clears the flag on success.
 */
using UnityEngine;
using SimpleJson;

/// <summary>
/// Profile Helper.
/// </summary>
public static class ProfileHelper
{
    public static event System.Action OnProfileChanged;

    public static bool HasChanged
    {
        get { return CloudPlayerPrefs.Instance.GetInt("profileHasChanged", 0) > 0; }
        set { CloudPlayerPrefs.Instance.SetInt("profileHasChanged", value ? 1 : 0); }
    }

    public static void Upload(System.Action<Backend.JsonResponse> onComplete = null, System.Action onFailure = null)
    {
        if (HasChanged)
        {
            Debug.Log("Uploading profile because it has changed");
            Backend.Instance.UpdateProfile(Profile.GetProfile().root, delegate(bool ok, Backend.JsonResponse json)
                {
                    Debug.Log("Upload profile: " + ok);
                    // A success with the flag already cleared runs neither callback, and a failure
                    // leaves the flag set for the next Upload.
                    if (ok && HasChanged)
                    {
                        HasChanged = false;

                        if (onComplete != null)
                            onComplete(json);
                    }
                    else if (!ok && onFailure != null)
                        onFailure();
                });
        }
        else
        {
            Debug.Log("Not udpating profile because it has not changed");
        }
    }

    public static void SetObject(string key, object obj, bool isRootObject = false)
    {
        Profile profile = Profile.GetProfile();
        JsonObject profileDic = isRootObject ? profile.root : profile.profile;

        // An equal value, including null over null, returns without marking or notifying; a
        // missing key always counts as a change.
        if (profileDic.ContainsKey(key))
        {
            object val = profileDic[key];
            if (val == null && obj == null)
                return;

            if (val != null && val.Equals(obj))
                return;
        }

        HasChanged = true;
        profileDic[key] = obj;

        if (OnProfileChanged != null)
            OnProfileChanged();
    }
}
