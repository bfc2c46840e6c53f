/*
 * Plays 2D clips through one AudioSource, looked up by name or picked at random for buttons. The
 * volume is read from settings in Start and again whenever non-shared cloud prefs load.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class SoundManager : MonoBehaviour
{	
	public static SoundManager Instance = null;
	
	[Serializable]
	public struct SoundItem
	{
		public string name;
		public AudioClip clip;
	}
	
	public AudioSource sounds2D;
	public List<SoundItem> sounds = new List<SoundItem>();
	private Dictionary<string, AudioClip> _sounds = new Dictionary<string, AudioClip>();
	public List<AudioClip> buttonSounds = new List<AudioClip>();
    private float soundVolume = 1.0f;
	
	void Awake()
	{
		// Only the first instance builds the lookup and subscribes.
		if (Instance == null) 
		{
			Instance = this;
		    InitDictionary();
			CloudPlayerPrefs.OnLoaded += OnPrefsLoad;
		}
	}

    void OnDestroy()
    {
        CloudPlayerPrefs.OnLoaded -= OnPrefsLoad;
    }

    void OnPrefsLoad(CloudPlayerPrefs prefs)
    {
        if (!prefs.IsShared)
        {
            UpdateVolume();
        }
    }

    void UpdateVolume()
    {
        soundVolume = SettingsManager.GetFloat("sound_volume");
        SetVolume(soundVolume);
    }

	void InitDictionary()
	{
		_sounds.Clear();
		
		for(int i = 0; i < sounds.Count; i++)
		{
			// Names must be unique, because Dictionary.Add throws on a repeated name.
			_sounds.Add(sounds[i].name, sounds[i].clip);
		}
	}

    public void SetVolume(float volume)
    {
        soundVolume = volume;
        sounds2D.volume = soundVolume;
    }

    void Start()
    {
        UpdateVolume();
    }
	
	void Update ()
	{
	}
	
	public void PlaySound(string soundID)
	{
		// Unknown IDs are ignored.
		if(_sounds.ContainsKey(soundID))
		{
			PlaySound2D(_sounds[soundID]);
		}
	}

    public void PlayButtonSound()
    {
        // The int overload of Random.Range excludes its maximum, so any index from 0 to Count-1
        // can be chosen; the list needs at least one clip.
        PlaySound2D(buttonSounds[UnityEngine.Random.Range(0, buttonSounds.Count)]);
    }
	
	public void PlaySound2D (AudioClip clip)
	{
		if(sounds2D != null)
		{
			sounds2D.PlayOneShot(clip, soundVolume);
		}
	}
}
