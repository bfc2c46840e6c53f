/*
 * Drives layered engine loops: each AudioSource in engineSources plays the clip of the
 * engineSamples entry at the same index. SetRPMFactor eases gearTimer toward a 0..1 target. Each
 * frame, Update maps gearTimer through the current gear to an rpm. Every sample whose [rpmStart,
 * rpmEnd) band holds that rpm then gets a pitch and a volume, and the others fade to zero.
 * SetVolumeFactor and SetPitchFactor scale the results.
 */
using System.Collections.Generic;
using UnityEngine;

public class EngineSoundController : MonoBehaviour {

    [System.Serializable]
	public class EngineSoundSample
	{
		public AudioClip sound;
		public float rpm;
		public float rpmStart;
		public float rpmEnd;

		[HideInInspector]
		public float ratio;
		[HideInInspector]
		public float range;
		[HideInInspector]
		public float oldVolume;
		[HideInInspector]
		public float oldPitch;
		
		public void Init()
		{
			// Pitch runs from 1 at rpm to ratio at rpmEnd. For example, rpm 2000 and rpmEnd 4000
			// give ratio 2 and range 2000. rpm must be non-zero and must differ from rpmEnd.
			ratio = rpmEnd / rpm;
			range = rpmEnd - rpm;
		}
	}

    [System.Serializable]
    public class GearData
    {
        /// <summary>
        /// time is the gearTimer span over which rpm climbs from lowRPM to highRPM.
        /// </summary>
        public float time;
        public float lowRPM;
        public float highRPM;
    }

	public List<AudioSource> engineSources = new List<AudioSource>();
	public List<EngineSoundSample> engineSamples = new List<EngineSoundSample>();
	public List<GearData> gears = new List<GearData>();

	float defaultRPM = 800;
	float rpm;
	int previousID = -1;
	int currentSample = -1;
	int previousSample = -1;
	int currentGear;

	float gearTimer;
	float gearTimerPrevious;

	float crossFadeTime = 0.1f;
	float crossFadeTimer;

	int currentID;
	float engineStartVolume;
	float previousStartVolume;

	int firstID;
	int secondID;

	float volumeFactor = 1f;
	float pitchFactor = 1f;

	public void SetVolumeFactor(float factor) {
		volumeFactor = factor;
	}

	public void SetPitchFactor(float factor) {
		pitchFactor = factor;
	}

	// Use this for initialization
	void Start () {

		// engineSamples needs at least as many entries as engineSources. Sources start silent, and
		// Update only plays them once their volume rises above zero.
		for(int i=0;i<engineSources.Count;i++)
		{
			engineSamples [i].Init ();
			engineSources [i].volume = 0;
			engineSources [i].clip = engineSamples [i].sound;
		}
	}

    public void SetRPMFactor(float factor)
    {
        // Each call moves gearTimer a fraction deltaTime*10 of the way toward factor, about one
        // sixth at 60 fps, and clamps the result to 0..1.
        gearTimer = Mathf.Clamp01(Mathf.Lerp(gearTimer, factor, Time.deltaTime*10));
    }


    float randomTimer;

	// Update is called once per frame
	void Update () {
        if(GameManager.Instance == null)
        {
            return;
        }
		randomTimer += Time.deltaTime * 10f;
		// A ±1% sine wobble that is applied to pitch.
		float random = 1f + Mathf.Sin (randomTimer) * 0.01f;

		// gears must be non-empty.
		GearData curGear = gears [currentGear];
		bool gearTimerRising = false;
		if (gearTimer > gearTimerPrevious) {
			gearTimerRising = true;
		}
		gearTimerPrevious = gearTimer;
		gearTimer = Mathf.Clamp (gearTimer, 0, curGear.time);
		float gear = Mathf.Clamp01 (gearTimer / curGear.time);
		// For example, lowRPM 1000, highRPM 7000, time 1 and gearTimer 0.5 give gear 0.5 and rpm
		// 4000.
		rpm = Mathf.Lerp (curGear.lowRPM, curGear.highRPM, gear);

		for(int i=0;i<engineSources.Count;i++)
		{
			AudioSource curSound = engineSources [i];
			EngineSoundSample sample = engineSamples [i];
			float targetVolume = 0f;
			float targetPitch = curSound.pitch;
			if(rpm >= sample.rpmStart && rpm < sample.rpmEnd)
			{
				float fromRPM = rpm - sample.rpm;
				// The base volume is 0.4 at the gear's low end and rises to 1.0 at its top.
				float minVol = 0.4f + gear * 0.6f;

				float crossSampleVol = 1000f;
				// Every sample but the first fades in over the first 1000 rpm of its band. For
				// example, rpmStart 3000 and rpm 3250 give a quarter of minVol.
				if (rpm < sample.rpmStart + crossSampleVol && i > 0) {
					minVol = Mathf.Lerp (0f, minVol, (rpm - sample.rpmStart) / crossSampleVol);
				}
				// Every sample but the last is reshaped over the last 250 rpm of its band. Which
				// end of that window is silent depends on whether gearTimer rose since the
				// previous frame.
				if (rpm > sample.rpmEnd - crossSampleVol * 0.25f && i < engineSamples.Count-1) {
					if (gearTimerRising) {
						minVol = Mathf.Lerp (minVol, 0f, (sample.rpmEnd - rpm) / (crossSampleVol * 0.25f));
					} else {
						minVol = Mathf.Lerp (0f, minVol, (sample.rpmEnd - rpm) / (crossSampleVol * 0.25f));
					}
				}

				// The lerp is unclamped, so an rpm between rpmStart and sample.rpm gives a pitch
				// below 1. With the 2000/4000 sample, rpm 1500 gives 0.75.
				targetPitch = Mathf.LerpUnclamped (1, sample.ratio, fromRPM / sample.range);
				targetPitch *= random;
				targetPitch *= pitchFactor;
				targetVolume = Mathf.Clamp01(minVol) * volumeFactor;
            }

			// Values are only pushed to the AudioSource when they move more than 0.05 from the
			// last applied value.
			if (Mathf.Abs (sample.oldPitch - targetPitch) > 0.05f) {
				sample.oldPitch = targetPitch;
				curSound.pitch = targetPitch;
			}
			if (Mathf.Abs (sample.oldVolume - targetVolume) > 0.05f) {
				sample.oldVolume = targetVolume;
				curSound.volume = targetVolume;
			}
			// Forces silence when a falling target ends below 0.05, which the threshold above
			// would leave audible. For example, an old volume of 0.04 with a target of 0 is not
			// pushed above but is zeroed here.
			if (sample.oldVolume > targetVolume && targetVolume < 0.05f && curSound.volume > 0) {
				sample.oldVolume = 0;
				curSound.volume = 0;
			}
			if (!curSound.isPlaying && curSound.gameObject.activeInHierarchy && curSound.volume > 0)
				curSound.Play ();
		}
	}
}
