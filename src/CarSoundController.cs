/*
 * Mixes a car's engine, drift, offroad and one-shot effect audio from the parent
 * ArcadeCarController's state. Start reads the saved volume and calls Init, which finds the car,
 * hooks PlayNitro to boost start and precomputes the RPM range. Each physics step, FixedUpdate
 * lowers volume for non-player cars, feeds SetDrift and CheckAndPlayOffroad, smooths a target RPM
 * and pushes pitch, RPM and volume to the engine controller. It then starts the looping sources
 * once their volume is above zero. The hit and landing methods are called from outside and play a
 * random clip from the shared lists.
 */
using UnityEngine;

public class CarSoundController : MonoBehaviour
{
	public EngineSoundController engine;
	public AudioSource driftSource;
	public AudioSource effectSource;
	public AudioSource offroadSource;
	public AudioClip driftLoop;
	public AudioClip driftGravel;
	private float driftVolume;
	private ArcadeCarController car;

	private float engineRPM;

	private TrackType currentType;

	public CarSoundsShared sharedSounds;

	private float carMaxSpeed;
	private float range;
    private bool inited;

	private float volumeFactor = 1f;
	public float pitchFactor = 1f;
	private float oldDriftValue;
    private float oldOffroadVolume;
    
    private float globalVolume = 0.5f;
    void Start()
    {
        globalVolume = SettingsManager.GetFloat("sound_volume");
        volumeFactor = 1 * globalVolume;
        Init();
    }
    
    /// <summary>
    /// The inited flag keeps repeated calls from subscribing twice. The range is max speed × boost
    /// max speed × 3; for example 40 × 1.5 × 3 = 180.
    /// </summary>
    public void Init()
    {
        if(!inited)
        {
            inited = true;
            car = GetComponentInParent<ArcadeCarController>();

		    driftSource.clip = driftLoop;
		    driftSource.volume = 0f;
		    offroadSource.volume = 0f;

            if(car!=null)
            {
		        car.OnBoostStart += PlayNitro;

		        carMaxSpeed = car.GetMaxSpeed();
		        range = carMaxSpeed * car.GetBoostMaxSpeed() * 3;
            }


        }
    }

    /// <summary>
    /// Work happens only when the request differs from the last applied volume by more than 0.05.
    /// The clip comes from the first tire on asphalt or gravel; other surfaces keep the current
    /// clip. Volume eases toward the request at fixedDeltaTime × 3 per step. Pitch is 0.35 + 0.5 ×
    /// driftVolume, so 0.4 gives 0.55; pitch is unclamped, while volume is clamped to 1.
    /// </summary>
    public void SetDrift(float value)
    {
        if (Mathf.Abs(value - oldDriftValue) > 0.05f)
        {
            TrackType[] trackTypes = car.GetTrackTypes();
            for (int i = 0; i < trackTypes.Length; i++)
            {
                if (trackTypes[i] == TrackType.ASPHALT)
                {
                    driftSource.clip = driftLoop;
                    break;
                }
                else if (trackTypes[i] == TrackType.GRAVEL)
                {
                    driftSource.clip = driftGravel;
                    break;
                }
            }


            driftVolume = Mathf.Lerp(driftVolume, value, Time.fixedDeltaTime * 3);
            oldDriftValue = driftVolume;
            driftSource.pitch = 0.35f + driftVolume * 0.5f;
            driftSource.volume = Mathf.Clamp01(driftVolume) * volumeFactor;
        }
        // Snaps straight to silence once the request drops below 0.05.
        if(oldDriftValue > value && value < 0.05f && driftSource.volume > 0)
        {
            oldDriftValue = 0;
            driftSource.volume = 0;
        }
    }

    /// <summary>
    /// The target is volumeFactor while grounded with trackTires below 4, and zero otherwise. The
    /// source volume jumps to the target whenever the target moves more than 0.05 from the last
    /// value applied.
    /// </summary>
    public void CheckAndPlayOffroad()
    {
        float v = offroadSource.volume;
        float v2 = 0f;
        if (car.IsGrounded() && car.GetTrackParameters().trackTires<4)
        {
            v2 = 1f*volumeFactor;
        }

        v = Mathf.Lerp(v, v2, Time.fixedDeltaTime * 10);

        if (Mathf.Abs(v2 - oldOffroadVolume) > 0.05f)
        {
            oldOffroadVolume = v2;
            offroadSource.volume = v2;
        }

        if(oldOffroadVolume > v2 && v2<0.05f && offroadSource.volume > 0)
        {
            oldOffroadVolume = 0;
            offroadSource.volume = 0;
        }
    }

    /// <summary>
    /// The hit, landing and boost players all reset volume and pitch, then play only while the
    /// source's GameObject is active in the hierarchy.
    /// </summary>
    public void PlayNitro()
    {
        effectSource.volume = volumeFactor;
		effectSource.pitch = 1f;
        if(effectSource.gameObject.activeInHierarchy)
        {
            effectSource.PlayOneShot(sharedSounds.GetRandomClip(sharedSounds.boost));
        }
    }

	public void PlayCarHit(float impactForce)
	{
		effectSource.volume = volumeFactor;
		effectSource.pitch = 1f;
        if(effectSource.gameObject.activeInHierarchy)
        {
		    effectSource.PlayOneShot(sharedSounds.GetRandomClip(sharedSounds.carHit));
        }
	}
	public void PlayWorldHit(float impactForce)
	{
		effectSource.volume = volumeFactor;
		effectSource.pitch = 1f;
         if(effectSource.gameObject.activeInHierarchy)
        {
		effectSource.PlayOneShot(sharedSounds.GetRandomClip(sharedSounds.worldHit));
        }
	}
	public void PlayLandingHit(float impactForce)
	{
		effectSource.volume = volumeFactor;
		effectSource.pitch = 1f;
         if(effectSource.gameObject.activeInHierarchy)
        {
		effectSource.PlayOneShot(sharedSounds.GetRandomClip(sharedSounds.landingHit));

        }
	}
    
	public void FixedUpdate()
	{
        if(car == null || engine == null || GameManager.Instance == null )
        {
            return;
        }
        // Non-player cars are quieter: ghosts get 0.15 and others 0.3 of the global volume. The
        // player keeps the factor set in Start.
        if(!car.IsPlayer())
        {
            if(car.IsGhost())
            {
                volumeFactor = 0.15f * globalVolume;
            }
            else
            {
                volumeFactor = 0.3f * globalVolume;
            }
        }
		if (car.IsGrounded() && car.IsDrifting()) {
			// The drift request starts at 0.35 and grows with the speed ratio, so it exceeds 1 at
			// full speed.
			SetDrift (0.35f + car.velocityMagnitude / carMaxSpeed);
		} else
			SetDrift (0f);

        CheckAndPlayOffroad();

		// Averages total speed and forward speed; for example 20 and 10 give 15. Drifting then
		// gives range × 0.35 + 0.4 × that, non-boosting ×1.2, boosting ×1.5, and airborne another
		// ×1.5.
		float localMax = Mathf.Lerp (car.velocityMagnitude, Vector3.Dot (car.velocity, car.transform.forward), 0.5f);

		if (car.IsDrifting ())
			localMax = range*0.35f + localMax*0.4f;

		else if(!car.IsBoosting()) localMax *= 1.2f;

		if (car.IsBoosting ())
			localMax *= 1.5f;

		// In the air
		if (!car.IsGrounded ())
			localMax *= 1.5f;

		// Smooths toward the target at fixedDeltaTime × 10 per step; the engine receives it as a
		// fraction of range.
		engineRPM = Mathf.Lerp (engineRPM, localMax, Time.fixedDeltaTime*10f);

		if (engine != null) {
			engine.SetPitchFactor (pitchFactor);
			engine.SetRPMFactor (engineRPM / range);
			engine.SetVolumeFactor (volumeFactor*0.75f);
		}

        // The loops start lazily once they have volume and are never stopped here.
        if(!driftSource.isPlaying && driftSource.gameObject.activeInHierarchy && driftSource.volume > 0)
        {
            driftSource.Play();
        }

        if(!offroadSource.isPlaying && offroadSource.gameObject.activeInHierarchy && offroadSource.volume > 0)
        {
            offroadSource.Play();
        }
	}
}
