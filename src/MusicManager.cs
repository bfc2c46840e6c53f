/*
 * Plays named tracks through one AudioSource; each track is an optional intro heard once, then a
 * looping clip. PlayMusic starts the intro, and Update switches to the loop whenever the source
 * stops, so a track with no intro stops the source and its loop starts on the next frame.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class MusicManager : MonoBehaviour {
	
	public static MusicManager Instance = null;
	public AudioSource musicSource;
	
	[Serializable]
	public class MusicTrackDef {
		public string ID;
		public AudioClip intro;
		public AudioClip loop;
	}
	
	MusicTrackDef currentTrack;
	public List<MusicTrackDef> music = new List<MusicTrackDef>();
	
	public void SetVolume(float volume) {
		musicSource.volume = volume;
	}
	
	public void Awake () {
		if (Instance == null) {
			Instance = this;
		}
	}
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		if(currentTrack!= null) {
			if(!musicSource.isPlaying) {
				musicSource.volume = SettingsManager.GetFloat("music_volume");
				musicSource.clip = currentTrack.loop;
				musicSource.loop = true;
				musicSource.Play();
			}
		
		}
	}
	
	public void PlayMusic(string name) {
		for(int i=0;i<music.Count;i++) {
			// Asking for the current track does nothing, and an unknown name leaves playback
			// unchanged.
			if(music[i].ID==name && currentTrack!=music[i]) {
				currentTrack = music[i];
				if(currentTrack.intro!=null) {
					musicSource.volume = SettingsManager.GetFloat("music_volume"); 
					musicSource.clip = currentTrack.intro;
					musicSource.Play();
					musicSource.loop = false;
				} else {
					musicSource.Stop();
				}
				break;
			}
		}
	}

	public void PlayRandomRaceMusic() {
		int trackCount = 3;

		// Integer Random.Range excludes the maximum, so this picks from RACE_MUSIC1 to
		// RACE_MUSIC3.
		int track = UnityEngine.Random.Range (1, trackCount + 1);
		PlayMusic (string.Format ("RACE_MUSIC{0}", track));
	}
}
