/*
 * Drives a car's visual and sound reactions: drift and surface smoke, boost exhaust smoke and
 * flames, shadow and tire-mark fading, and impact and landing sounds. Start fills the shared
 * random table and hooks OnLand to the car on the same GameObject. Each physics step, FixedUpdate
 * reads the car's state and per-tire track data and emits into the shared smoke and turbo particle
 * systems. SetAlpha stores a fade value that ColorAlpha multiplies into particle colours; near
 * zero it deactivates the shadow and tire marks, and FixedUpdate then emits nothing. Most work is
 * skipped while the visibility helper reports the car off screen.
 */
using UnityEngine;

public class CarEffectsController : MonoBehaviour
{ 
	private ArcadeCarController car;

	public TireController rearLeft;
	public TireController rearRight;

	public GameObject tireMarkLeft;
	public GameObject tireMarkRight;

	public Transform fireLeft;
	public Transform fireRight;

	public CarShadow shadow;

    /// <summary>
    /// Reused for every smoke emission to avoid allocating each step; every field the smoke code
    /// uses is overwritten before each Emit.
    /// </summary>
    private ParticleSystem.EmitParams particleParams = new ParticleSystem.EmitParams();

    /// <summary>
    /// Counts only the FixedUpdate steps that pass the visibility checks; modulo tests on it thin
    /// emission to every second or fourth step.
    /// </summary>
    private int frameCount = 0;
    /// <summary>
    /// Size of the static table below, which all instances share; the random sequence repeats every
    /// 200 draws across all cars together.
    /// </summary>
    private static int randomCount = 200;
    static bool randomInit;
    static float[] randomValues;
    static int currentRandom = 0;

    float alpha = 1;
    private bool alphaHidden;

    private TrackData[] trackDatas = new TrackData[4];
    private Vector3 groundParticleOffset = Vector3.up * 0.5f;

    /// <summary>
    /// Fills the table only once per process because the static flag stays set, so later cars reuse
    /// the same values. It must run before GetRandomFloat, which reads randomValues without a
    /// check.
    /// </summary>
    public static void InitRandom()
    {
        if(!randomInit)
        {
            randomInit = true;
            currentRandom = 0;
            randomValues = new float[randomCount];
            for(int i = 0; i < randomCount; i++)
            {
                randomValues[i] = Random.Range(0f, 1f);
            }
        }
    }

    /// <summary>
    /// Advances the shared cursor before reading and wraps at randomCount, so the first draw after
    /// init reads index 1. It maps a stored value in [0,1] onto [min,max]; for example a stored
    /// 0.25 with (2,4) gives 2 + 0.25 * 2 = 2.5.
    /// </summary>
    public static float GetRandomFloat(float min, float max)
    {
        currentRandom++;
        if(currentRandom>=randomCount)
        {
            currentRandom = 0;
        }
        return min + randomValues[currentRandom] * (max - min);
    }

	void Start()
	{
        InitRandom();
		// Requires an ArcadeCarController on the same GameObject; the subscription on the next
		// line dereferences it.
		car = GetComponent<ArcadeCarController>();

		car.OnLand += OnLand;
	}

	/// <summary>
	/// The tire-mark objects unparent themselves in their own Start, so they are destroyed here
	/// explicitly rather than going away with the car.
	/// </summary>
	void OnDestroy()
	{
		Destroy(tireMarkLeft);
		Destroy(tireMarkRight);
	}

	void Update()
	{
	}

    public CarVisibilityHelper visibilityHelper;

    /// <summary>
    /// Activation changes only on transitions tracked by alphaHidden, so repeated calls skip
    /// SetActive. While hidden, the stored alpha and the child alphas are not updated. For example,
    /// 0.005 hides everything, and a later 0.5 re-enables it and pushes 0.5 to the shadow and both
    /// generators.
    /// </summary>
    public void SetAlpha(float a)
    {
        if(a<=0.01f)
        {
            if(!alphaHidden)
            {
                shadow.gameObject.SetActive(false);
                tireMarkLeft.SetActive(false);
                tireMarkRight.SetActive(false);
                alphaHidden = true;
            }
        }
        else
        {
            if(alphaHidden)
            {
                shadow.gameObject.SetActive(true);
                tireMarkLeft.SetActive(true);
                tireMarkRight.SetActive(true);
                alphaHidden = false;
            }
            shadow.SetAlpha(a);
            this.alpha = a;
            tireMarkLeft.GetComponent<TireMarkGenerator>().SetAlpha(a);
            tireMarkRight.GetComponent<TireMarkGenerator>().SetAlpha(a);
        }
    }

    /// <summary>
    /// Scales only the alpha channel of a struct copy; for example alpha 0.5 with c.a 0.8 returns
    /// c.a 0.4.
    /// </summary>
    public Color ColorAlpha(Color c)
    {
        c.a *= alpha;

        return c;
    }

    public void EndTireMarks()
    {
        tireMarkLeft.GetComponent<TireMarkGenerator>().EndTireMarks();
        tireMarkRight.GetComponent<TireMarkGenerator>().EndTireMarks();
    }
	void FixedUpdate()
	{
        // An empty tire list means there is nothing to emit from.
        if(car.tires.Count==0)
        {
            return;
        }
        
        // No effects are emitted without an assigned helper, while off screen, or while faded out.
        if(visibilityHelper == null || !visibilityHelper.IsVisible() || alphaHidden)
        {
            return;
        }
        
        frameCount++;

		Vector3 velocity = car.velocity;

		// Replaces the initial array with the car's own each step; it is indexed by tire index
		// below, so it needs at least car.tires.Count entries.
		trackDatas = car.GetTrackParameters().trackDatas;

        if(car.engineRunning && !alphaHidden)
        {
            // Smoke is throttled through ParticleManager, except for the local player car, which
            // always emits.
            if(ParticleManager.ptr.CanEmitSmoke() || (car.IsPlayer() && car.IsLocal()))
            {
                if(car.IsDrifting())
                {
                    // Drift smoke fires on even steps and on roughly half of the odd ones,
                    // depending on the table draw.
                    if(frameCount%2==0 || GetRandomFloat(0f, 10f)>5f)
                    {
                        // Drift smoke drifts with a tenth of the car's velocity.
                        Vector3 newVel = velocity * 0.1f;
                        if(rearLeft.IsGrounded())
                        {
                            // groundParticleOffset raises the spawn point 0.5 units above the
                            // contact point.
                            particleParams.position = rearLeft.contact.point + groundParticleOffset;
                            particleParams.velocity = newVel;
                            particleParams.startLifetime = GetRandomFloat(0.4f, 0.6f);
                            particleParams.startSize = GetRandomFloat(2f, 4f);
                            particleParams.rotation = GetRandomFloat(0, 360);
                            particleParams.angularVelocity = GetRandomFloat(0, 360);

                            // The colour is a random blend of the surface's two drift colours,
                            // faded by ColorAlpha.
                            particleParams.startColor = ColorAlpha(Color.Lerp(rearLeft.GetTrackData().driftColor1, rearLeft.GetTrackData().driftColor2, GetRandomFloat(0f, 1f)));

                            ParticleManager.ptr.smokeParticles.Emit(particleParams, 1);
                        }
                        if(rearRight.IsGrounded())
                        {
                            particleParams.position = rearRight.contact.point + groundParticleOffset;
                            particleParams.velocity = newVel;
                            particleParams.startLifetime = GetRandomFloat(0.4f, 0.6f);
                            particleParams.startSize = GetRandomFloat(2f, 4f);
                            particleParams.rotation = GetRandomFloat(0, 360);
                            particleParams.angularVelocity = GetRandomFloat(0, 360);

                            particleParams.startColor = ColorAlpha(Color.Lerp(rearRight.GetTrackData().driftColor1, rearRight.GetTrackData().driftColor2, GetRandomFloat(0f, 1f)));

                            ParticleManager.ptr.smokeParticles.Emit(particleParams, 1);
                        }
                    }
                }
                
                TireController tire = null;
                TrackData trackData = null;
                Vector3 newVel2 = velocity * 0.2f;

                // Emits lighter surface smoke per tire, with twice the drift smoke's velocity
                // share.
                for(int i = 0; i < car.tires.Count; i++)
                {
                    // While drifting, tires at index 0 and 1 get no surface smoke.
                    if(car.IsDrifting() && i<2)
                    {
                        continue;
                    }
                    // Passes when frameCount % 4 == 1, or when a draw from 0 to 20 exceeds 5
                    // (about three quarters of the time).
                    if(frameCount%(4) == 1 || GetRandomFloat(0f, 20f)>5f)
                    {
                        tire = car.tires[i];

                        if(tire.IsGrounded())
                        {
                            trackData = trackDatas[i];
                            // A tire with no track data entry emits nothing.
                            if(trackData != null)
                            {
                                // Asphalt and snow offroad always emit. On other surfaces, index 2
                                // and above never emit while not drifting, and the rest emit only
                                // on about half of the draws. For example, on gravel without
                                // drifting, index 3 is always skipped and index 0 emits about half
                                // the time.
                                if((trackData.type != TrackType.ASPHALT && trackData.type != TrackType.SNOW_OFFROAD) && 
                                    ((GetRandomFloat(0f, 10f)>5f)  || (!car.IsDrifting() && i>=2)))
                                {
                                    continue;
                                }
                                particleParams.position = tire.contact.point + groundParticleOffset;
                                particleParams.velocity = newVel2;
                                particleParams.startLifetime = GetRandomFloat(0.3f, 0.4f);
                                particleParams.startSize = GetRandomFloat(1.5f, 2f);
                                particleParams.rotation = GetRandomFloat(0, 360);
                                particleParams.angularVelocity = GetRandomFloat(0, 360);

                                particleParams.startColor = ColorAlpha(trackData.normalColor);

                                ParticleManager.ptr.smokeParticles.Emit(particleParams, 1);
                            }
                        }
                    }
                }
            }

            

            // While boosting, grey exhaust smoke comes from both fire points on odd steps, and a
            // turbo flame comes from each every step.
            if(car.IsBoosting())
            {
                if(frameCount%2==1)
                {
                    // Grey level is 0.15–0.35 and alpha is 0.4–0.9; these draws use Unity's
                    // generator, not the shared table.
                    float gsc = UnityEngine.Random.Range(0.15f, 0.35f);
                    float galph = Random.Range(0.4f, 0.9f);

                    particleParams.position = fireLeft.position;
                    // Smoke is pushed sideways along the car's right axis at up to 5 units either
                    // way.
                    particleParams.velocity = car.transform.right * Random.Range(-5f, 5f);
                    particleParams.startLifetime = Random.Range(0.2f, 0.35f);
                    particleParams.startSize = Random.Range(2f, 2.5f);
                    particleParams.rotation = Random.Range(0f, 360f);
                    particleParams.angularVelocity = Random.Range(0f, 180f);

                    particleParams.startColor = ColorAlpha(new Color(gsc, gsc, gsc, galph));
                    ParticleManager.ptr.smokeParticles.Emit(particleParams, 1);

                    particleParams.position = fireRight.position;
                    particleParams.velocity = car.transform.right * Random.Range(-5f, 5f);
                    particleParams.startLifetime = Random.Range(0.2f, 0.35f);
                    particleParams.startSize = Random.Range(2f, 2.5f);
                    particleParams.rotation = Random.Range(0f, 360f);
                    particleParams.angularVelocity = Random.Range(0f, 180f);
                    gsc = UnityEngine.Random.Range(0.15f, 0.35f);
                    galph = Random.Range(0.4f, 0.9f);
                    particleParams.startColor = ColorAlpha(new Color(gsc, gsc, gsc, galph));
                    ParticleManager.ptr.smokeParticles.Emit(particleParams, 1);
                }

                // A fresh EmitParams is used, so fields left unset fall back to the turbo system's
                // own settings instead of inheriting smoke values from particleParams.
                ParticleSystem.EmitParams param = new ParticleSystem.EmitParams();

                Vector3 localEuler = fireLeft.transform.rotation.eulerAngles;
                param.position = fireLeft.transform.position;
                // Negates pitch and turns yaw by 180 degrees; for example Euler angles (10, 90, 0)
                // become (-10, 270, 0).
                param.rotation3D = new Vector3(-localEuler.x, localEuler.y + 180, localEuler.z);
                // Flames take 60% of the rigidbody's velocity at the nozzle, so they trail along
                // with the moving car.
                param.velocity = car.carRigidBody.GetPointVelocity(fireLeft.position) * 0.6f;
                // Multiplying white by alpha scales all four channels, so flames darken as well as
                // fade; alpha 0.5 gives (0.5, 0.5, 0.5, 0.5).
                param.startColor = Color.white * alpha;
                param.ResetAxisOfRotation();

                ParticleManager.ptr.turboParticles.Emit(param, 1);

                localEuler = fireRight.transform.rotation.eulerAngles;
                param.position = fireRight.transform.position;
                param.rotation3D = new Vector3(-localEuler.x, localEuler.y + 180, localEuler.z);
                param.startColor = Color.white * alpha;
                param.ResetAxisOfRotation();
                param.velocity = car.carRigidBody.GetPointVelocity(fireRight.position) * 0.6f;
                ParticleManager.ptr.turboParticles.Emit(param, 1);
            }
        }
    }

    /// <summary>
    /// Updates the shadow receiver by hand once per rendered frame, after movement, and only while
    /// the car is visible.
    /// </summary>
    public void LateUpdate()
    {
        if(visibilityHelper == null || !visibilityHelper.IsVisible())
        {
            return;
        }
        
        if (shadow != null)
        {
            shadow.GetComponent<FastShadowReceiver.ReceiverBase>().UpdateManual();
        }
    }

    /// <summary>
    /// Raised by the car's OnLand event; the value is clamped to 0..1 before it reaches the sound
    /// controller.
    /// </summary>
    public void OnLand(float value)
    {
        car.carSounds.PlayLandingHit(Mathf.Clamp01(value));
    }

    /// <summary>
    /// Only the first contact supplies the layer, point and normal. Impulses of 15 or less are
    /// ignored. Above that, the sound value is impulse times a per-layer factor over max speed,
    /// clamped to 0..1; for example impulse 30 on the ground layer with max speed 50 gives 30 * 0.8
    /// / 50 = 0.48.
    /// </summary>
    public void OnCollisionEnter(Collision col)
    {
       
        if(visibilityHelper != null && visibilityHelper.IsVisible())
        {
            int layer = col.contacts[0].otherCollider.gameObject.layer;

            
            float col1 = col.impulse.magnitude;

            float impactForce = 15f;

            if(col1>impactForce)
            {
                if(layer == LayerHelper.playerLayer)
                {
                    car.carSounds.PlayCarHit(Mathf.Clamp01(col1 * 0.6f / car.GetMaxSpeed()));
                }
                else if(layer == LayerHelper.groundLayer)
                {
                    car.carSounds.PlayWorldHit(Mathf.Clamp01(col1 * 0.8f / car.GetMaxSpeed()));
                }
                else
                {
                    car.carSounds.PlayWorldHit(Mathf.Clamp01(col1 * 0.4f / car.GetMaxSpeed()));
                }
                

                

                Vector3 pointVelocity = car.carRigidBody.GetPointVelocity(col.contacts[0].point);
                // Lerp at 0.8 gives 20% opposite the point velocity plus 80% along the contact
                // normal.
                Vector3 particleDir = Vector3.Lerp(-pointVelocity, col.contacts[0].normal, 0.8f);

                ParticleManager.ptr.HitParticles(col.contacts[0].point, particleDir, pointVelocity);
            }
                      
        }
    }

    public void OnCollisionStay(Collision col)
    {
       
    }
}
