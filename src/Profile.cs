/*
 * Wraps the player's JSON profile, kept under the "profile" key of the personal cloud store.
 * GetProfile loads one shared instance lazily, and Save makes the saved instance the cached one
 * before writing it. Profile pictures are loaded as sprites, trying a Facebook id first and then a
 * social id, and each loaded sprite is cached under its id plus size.
 */
using UnityEngine;

using System.Collections.Generic;
using System;
using SimpleJson;

public class Profile {
	public JsonObject root;
	
	public Profile(JsonObject json) {
		if (json == null) {
			root = new JsonObject();
		} else {
			root = json;
		}
	}

	static Dictionary<string, Sprite> ProfilePictureCache = new Dictionary<string, Sprite>();
	static Sprite CreateSprite(Texture2D tex) {
		if (tex == null) {
			Debug.LogError("Trying to create sprite with null sprite!");
		}
		return Sprite.Create(tex, new Rect(0,0,tex.width,tex.height), new Vector2(.5f,.5f));
	}
	/// <summary>
	/// The string "null" counts as no id. A cache hit calls back synchronously. When the Facebook
	/// load fails, fb has already been set to null, so the recursive call falls to the social id.
	/// For example, fb "1" and social "2" retry as (null, "2") with key "2SMALL", and a second
	/// failure ends in callback(null).
	/// </summary>
	public static void GetProfilePic(string fb, string social, Action<Sprite> callback, ProfilePictureSize size = ProfilePictureSize.SMALL) {
		if (fb == "null") fb = null;
		if (social == "null") social = null;
		if (string.IsNullOrEmpty(fb) && string.IsNullOrEmpty(social)) {callback(null); return;}
			
		string key = fb;
		if (string.IsNullOrEmpty(fb)) {
			key = social;
		}
		key += size;
		if (ProfilePictureCache.ContainsKey(key)) {
			callback(ProfilePictureCache[key]);
			return;
		}
		
		string id = null;
		ProfilePictureType type = ProfilePictureType.FACEBOOK;
		if (!string.IsNullOrEmpty(fb)) {
			id = fb;
			fb = null;
			type = ProfilePictureType.FACEBOOK;
		}else if (!string.IsNullOrEmpty(social)) {
			id = social;
			social = null;
			type = ProfilePictureType.SOCIAL;
		}
		
		if (!string.IsNullOrEmpty(id)) {
			ProfilePictureHelper.Instance.GetProfilePicture(new ProfilePictureRequest(id, type, size, delegate(Texture2D tex) {
				if (tex != null) {
					Sprite sprite = CreateSprite(tex);
					ProfilePictureCache[key] = sprite;
					callback(sprite);
				} else {
					GetProfilePic(fb, social, callback, size);
				}
			}));
		} else {
			callback(null);			
		}
	}
	
	
	/// <summary>
	/// Reading this property creates and stores an empty "profile" object in root when none exists.
	/// </summary>
	public JsonObject profile {
		get {
			return root.GetJson("profile");
		} set {
			root["profile"] = value;
		}
	}
	/// <summary>
	/// old must be read before root is replaced. Its entries are then copied into the new root's
	/// profile object, overwriting any equal keys.
	/// </summary>
	public void SetRoot(JsonObject root) {
		JsonObject old = profile;
		this.root = root;
		foreach (string s  in old.Keys) {
			profile[s] = old[s];
		}
	}
	
	public string GetUsername() {
		return root.GetString("username", "Player");
	}
	
	public void Save() {
		cachedProfile = this;
		CloudPlayerPrefs.Instance.SetJson("profile", root);
	}
	
    static Profile cachedProfile;
    public static Profile GetProfile() {
        if (cachedProfile == null) {
            JsonObject userRoot = CloudPlayerPrefs.Instance.GetJson("profile");
            cachedProfile = new Profile(userRoot);
        }
        return cachedProfile;
    }
}
