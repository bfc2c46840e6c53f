/*
 * Fetches profile pictures through a throttled queue. Callers enqueue a request, and each frame in
 * the main menu scene the helper starts at most one queued request while fewer than
 * MaxConcurrentDownloads are active. A request first tries a PNG cached under the persistent data
 * path. Failing that, it tries an HTTP download (a Facebook graph URL or a plain URL), which is
 * cached on success, or a social-platform user lookup. Active requests are polled every frame, and
 * a finished one has its callback invoked with the texture, or null, before it is dropped.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.SocialPlatforms;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;
using System;

public class ProfilePictureRequest
{
    public ProfilePictureType type;
    public ProfilePictureSize size;
    public string userId;
    public Action<Texture2D> callback;

    public Texture2D result { get; private set; }

    public bool isDone { get; private set; }

    String url;

    public IUserProfile socialUser { get; private set; }

    /// <summary>
    /// userIdOrUrl is a Facebook user id for FACEBOOK, the full image URL for HTTP, and a platform
    /// user id for SOCIAL; any type other than FACEBOOK or HTTP leaves url null.
    /// </summary>
    public ProfilePictureRequest(string userIdOrUrl, ProfilePictureType type, ProfilePictureSize size, Action<Texture2D> callback)
    {
        this.userId = userIdOrUrl;
        this.type = type;
        this.callback = callback;
        this.size = size;

        if (type == ProfilePictureType.FACEBOOK)
        {
            this.url = "https://graph.facebook.com/" + userIdOrUrl + "/picture?type=" + ((size == ProfilePictureSize.LARGE) ? "large" : "small");
        }
        else if (type == ProfilePictureType.HTTP)
        {
            this.url = userIdOrUrl;
        }
    }

    public void StartDownload()
    {
        // The cache file is keyed by id, type and size. For example, user 123 with FACEBOOK and
        // LARGE gives profilepics/123_FACEBOOK_LARGE.png. A file that fails to decode falls
        // through to a fresh download.
        string cachedProfilePicPath = Application.persistentDataPath + "/profilepics/" + userId + "_" + type + "_" + size + ".png";
        if (System.IO.File.Exists(cachedProfilePicPath))
        {
            Texture2D tex = new Texture2D(1, 1);
            if (tex.LoadImage(System.IO.File.ReadAllBytes(cachedProfilePicPath)))
            {
                result = tex;
                isDone = true;
                return;
            }
        }

        if (!String.IsNullOrEmpty(url))
        {
            HttpHelper.Instance.WebRequest(url, null, null, (www) =>
                {
                    // Done is set on success and failure alike, so a failed download still
                    // completes, with a null result.
                    isDone = true;
                    if (www != null && www.texture != null)
                    {
                        result = www.texture;
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(cachedProfilePicPath));
                        File.WriteAllBytes(cachedProfilePicPath, www.texture.EncodeToPNG());
                    }
                    else
                    {
                        Debug.LogError("HTTP profile picture download failed");
                    }
                });
        }
        else if (type == ProfilePictureType.SOCIAL)
        {
            if (Social.localUser.authenticated)
            {
                // On success only result and socialUser are set. Completion is left to Update,
                // which waits for the user's image to be loaded.
                Social.LoadUsers(new[] { userId }, profileResult =>
                {
                    if (profileResult != null && profileResult.Length > 0)
                    {
                        result = profileResult[0].image;
                        socialUser = profileResult[0];
                    }
                    else
                    {
                        isDone = true;
                    }
                });
            }
            else
            {
                isDone = true;
            }
        }
    }

    /// <summary>
    /// Called every frame by the helper; only social requests finish here, once the platform has
    /// filled in the user's image.
    /// </summary>
    public void Update()
    {
        if (!isDone)
        {
            if (type == ProfilePictureType.SOCIAL)
            {
                if (socialUser != null && socialUser.image != null)
                {
                    result = socialUser.image;
                    isDone = true;
                }
            }
        }
    }

    public void Finish()
    {
        if (callback != null)
        {
            callback(result);
        }
    }
}

public class ProfilePictureHelper : MonoBehaviour
{
    public static ProfilePictureHelper Instance;

    public int MaxConcurrentDownloads = 7;
    Queue<ProfilePictureRequest> queue = new Queue<ProfilePictureRequest>();
    List<ProfilePictureRequest> activeRequests = new List<ProfilePictureRequest>();

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    void Update()
    {
        // Update active requests
        for (int i = activeRequests.Count - 1; i >= 0; i--)
        {
            var req = activeRequests[i];

            req.Update();

            if (req.isDone)
            {
                req.Finish();
                activeRequests.RemoveAt(i);
            }
        }

        // Start new requests
        if (SceneManager.GetActiveScene().name == Singleton.mainmenuScene)
        {
            if (queue.Count > 0)
            {
                if (activeRequests.Count < MaxConcurrentDownloads)
                {
                    var req = queue.Dequeue();
                    activeRequests.Add(req);
                    req.StartDownload();
                }
            }
        }
    }

    public void GetProfilePicture(ProfilePictureRequest request)
    {
        queue.Enqueue(request);
    }
}
