/*
 * Simulates an arcade car on top of a Unity Rigidbody. FixedUpdate first caches velocity and
 * transform axes in UpdateVelocity, then rebuilds TrackParameters from the tires. It then applies
 * acceleration, air or ground handling, sideways friction, drift detection, the speed cap,
 * steering torque, visual lean and angular damping, all from those cached values. Update tracks
 * the nearest spline index to derive race progress, which feeds rubberbanding and CompareTo
 * ordering. Update also fills the boost meter while drifting and drains it while boosting.
 * ResetToCheckpoint places the car on the ground by raycast and puts it to sleep (kinematic,
 * children hidden) until WakeUp runs.
 */
using SimpleJson;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Central class describing the various states of a car.
/// </summary>
/// <remarks>
/// Serially interacts with <seealso cref="CarEffectsController"/>, <seealso cref="LapCheck"/> and more.
/// </remarks>
/// <seealso cref="CarEffectsController"/>
/// <seealso cref="LapCheck"/>
/// <seealso cref="CarAnimator"/>
/// <seealso cref="CarAIController"/>
/// <seealso cref="CarSoundController"/>
/// <seealso cref="CarReflectionController"/>
/// <seealso cref="CarInputController"/>
/// <seealso cref="CarProperties"/>
public class ArcadeCarController : MonoBehaviour, IComparable<ArcadeCarController>
{
    /// <summary>
    /// Delegate instance for hooking into car reset event.
    /// </summary>
    public static event Action<ArcadeCarController> OnResetToRoad;

    /// <summary>
    /// Raised by SetBoost and StartBoost only when boosting turns on; OnBoostEnd is raised by
    /// SetBoost and EndBoost when it turns off.
    /// </summary>
    public event Action OnBoostStart;
    public event Action OnBoostEnd;
    /// <summary>
    /// Receives the accumulated air time in seconds from OnCarLanded, on the first grounded step
    /// after any time airborne.
    /// </summary>
    public event Action<float> OnLand;
    public event Action OnLiftedFromGround;

    /// <summary>
    /// Raised from OnDriftStart and OnDriftEnd; OnDriftEnd raises its event even when the car was
    /// not drifting.
    /// </summary>
    public event Action OnDriftStarted;
    public event Action OnDriftEnded;

    /// <summary>
    /// Visual body rotated by UpdateAngle for lean, hidden by SetAlpha and returned to identity by
    /// ResetPhysics.
    /// </summary>
    public Transform model;
    /// <summary>
    /// Its InterpolateController is told to skip when the car is teleported to a checkpoint, so the
    /// jump is not smoothed.
    /// </summary>
    public Transform interpolateRoot;

    public MyPlayer player;
    /// <summary>
    /// When false, the local path of FixedUpdate zeroes horizontal and angular velocity and does
    /// nothing else. It is cleared by Sleep, by an instant StopCar and by LimitSpeed once a
    /// stopping car drops below 0.1 speed.
    /// </summary>
    public bool engineRunning;

    /// <summary>
    /// Set by a non-instant StopCar; while true LimitSpeed eases maxSpeed to zero, and
    /// acceleration, steering and resets are skipped.
    /// </summary>
    [NonSerialized]
    private bool stopping;

    /// <summary>
    /// Current horizontal speed cap, eased by LimitSpeed toward maxSpeedTo times the combined speed
    /// multiplier.
    /// </summary>
    [NonSerialized]
    private float maxSpeed;

    /// <summary>
    /// Base cap from the normal max speed upgrade, set once in Start.
    /// </summary>
    [NonSerialized]
    private float maxSpeedTo;

    [NonSerialized]
    private float groundTime;

    /// <summary>
    /// Seconds airborne, grown by OnAirUpdate and zeroed by OnGroundUpdate after OnLand reports it.
    /// </summary>
    [NonSerialized]
    private float airTime;

    [NonSerialized]
    private bool drifting;

    /// <summary>
    /// Time the car has continuously met a drift end condition; the drift ends once it reaches
    /// driftTimerThreshold, and it is zeroed whenever the start condition holds.
    /// </summary>
    [NonSerialized]
    private float driftTimer;
    private float driftTimerThreshold = 0.15f;

    public bool boosting;

    /// <summary>
    /// Meter fill rate while drifting, replaced in Start by the upgrade value.
    /// </summary>
    [NonSerialized]
    private float boostPerSecond = 0.1f;

    /// <summary>
    /// Meter cost of one boost and the minimum needed to start it.
    /// </summary>
    [Range(0f, 1f)]
    public float boostBar = 0.33f;
    public CarType carType;
    public StoredCar storedCar;

    /// <summary>
    /// Spline points covered over all laps: (lap - 1) times point count plus the current index.
    /// </summary>
    private int raceProgress;
    /// <summary>
    /// Maps the normalized progress gap to another car into a rubberband scalar; the sign of the
    /// gap is applied afterwards.
    /// </summary>
    public AnimationCurve rubberbandCurve;

    private float stayStillTimer;
    /// <summary>
    /// Meter level at which the running boost ends. It starts at boostAmount minus boostBar and
    /// rises with drift gains during the boost, so drifting extends the boost.
    /// </summary>
    private float stopBoost;

    /// <summary>
    /// Seconds below 2.5 horizontal speed, or seconds offroad far from the spline, before
    /// CheckReset teleports the car.
    /// </summary>
    public float stayStillToReset = 2f;
    public float OffroadToReset = 2f;
    private float offroadTimer;

    [Range(-100, 100)]
    public int ResetOffsetUnits = -50;
    /// <summary>
    /// Both are in the same units as meterDistance in GetDistanceToFirstScalar. Gaps up to the
    /// minimum give no rubberband, and the curve input reaches 1 at the threshold.
    /// </summary>
    public int RubberBandThreshold = 200;
    public int RubberBandMinimum = 50;

    /// <summary>
    /// Raw steering target; FixedUpdate eases steering toward it before passing it to Steer.
    /// </summary>
    [NonSerialized]
    public float steeringInput;

    [NonSerialized]
    public float steering;

    /// <summary>
    /// Scales sideways friction; eased toward 1 on the ground and toward 0 in the air.
    /// </summary>
    [NonSerialized]
    public float frictionMultiplier = 1;

    [NonSerialized]
    public CarShadow shadow;

    [NonSerialized]
    public CarSoundController carSounds;

    [NonSerialized]
    public List<TireMarkGenerator> TireMarkGenerators = new List<TireMarkGenerator>();

    /// <summary>
    /// Current sideways friction factor, eased toward sideWaysFrictionMultTo in AngularDampen;
    /// drift start and end change the target.
    /// </summary>
    [NonSerialized]
    public float sideWaysFrictionMult;
    [NonSerialized]
    public float sideWaysFrictionMultTo;

    /// <summary>
    /// Boost meter, capped at 1 while drifting.
    /// </summary>
    public float boostAmount;

    /// <summary>
    /// Assigned only for playback ghosts in InitMaterials; SetAlpha scales the alpha of their
    /// default colors.
    /// </summary>
    Material modelMaterial;
    Material tyreMaterial;

    Color defaultColor;
    Color defaultTyreColor;
    /// <summary>
    /// Counts engine-running time so Update can hide the name label after 3 seconds.
    /// </summary>
    private float nameTimer = 0f;

    private bool startPositionSet = false;

    /// <summary>
    /// Indices 2 and 3 are turned as front wheels; tires[0] gives the suspension offset for
    /// placement; the count must not exceed the four track slots.
    /// </summary>
    public List<TireController> tires = new List<TireController>();

    /// <summary>
    /// Speed cached by UpdateVelocity each step; collision handlers compare it with the live
    /// rigidbody speed to spot sudden speed changes.
    /// </summary>
    [HideInInspector]
    public float velocityMagnitude;

    private float velocityMagnitudeXZ;
    private Vector3 velocityXZ = Vector3.zero;
    private Vector3 velocityXZNormalized = Vector3.zero;

    [HideInInspector]
    public Vector3 transformUp = Vector3.up;

    [HideInInspector]
    public Vector3 transformForward = Vector3.forward;

    [HideInInspector]
    public Vector3 transformRight = Vector3.right;

    [HideInInspector]
    public Vector3 velocity = Vector2.zero;

    /// <summary>
    /// Fraction of the total speed that lies along the right axis, from 0 to 1.
    /// </summary>
    private float sidewaysSpeed;
    private float modelAngle;

    /// <summary>
    /// Blend weight from the offroad upgrade, pulling NORMAL surface speed and acceleration toward
    /// the configured offroad track type.
    /// </summary>
    private float offroadValue;

    private CarEffectsController carEffects;

    [HideInInspector]
    public MeshRenderer[] carRenderers;

    [HideInInspector]
    public string textureName;

    private bool alphaHidden;

    private bool physicsInited = false;

    public float distanceToPlayer;

    public CarProperties carProperties { get; private set; }
    private float frictionMult = 1f;
    public Rigidbody carRigidBody { get; protected set; }
    public LapCheck lapCheck { get; private set; }
    public CarInputController input { get; private set; }
    public GhostRecorder ghost { get; private set; }
    public MultiplayerCar multiplayerCar { get; private set; }

    /// <summary>
    /// Nearest default-spline point, found by a windowed search around the previous value.
    /// </summary>
    public int lastSplineIndex { get; private set; }
    public bool isSleeping { get; private set; }

    public CarProperties.Values upgradeLevels { get; private set; }
    public CarAIController aiController { get; private set; }

    private TrackParameters trackParameters = new TrackParameters();

    /// <summary>
    /// Per-step summary of what the four tire slots touch, rebuilt by UpdateTrackParameters and
    /// cleared by ResetTrackParamters.
    /// </summary>
    public class TrackParameters
    {
        /// <summary>
        /// Sums over the tire slots divided by 4, so airborne tires still add their fixed fallback
        /// amounts.
        /// </summary>
        public float trackFriction;
        public float trackSpeed;
        public float trackAcceleration;

        public int groundedTires;
        /// <summary>
        /// Tires on any type other than NONE and SNOW_OFFROAD; drifting needs at least two, and
        /// zero enables the offroad reset.
        /// </summary>
        public int trackTires;

        /// <summary>
        /// True when any grounded tire is on a RESET surface; CheckReset then teleports the car.
        /// </summary>
        public bool reset;

        public TrackType[] trackTypes = new TrackType[4];
        public TrackData[] trackDatas = new TrackData[4];
    }

    /// <summary>
    /// Roll of the model lean, as the z Euler angle in the 0 to 360 range.
    /// </summary>
    public float GetModelAngle()
    {
        return modelAngle;
    }

    public bool IsAlphaHidden()
    {
        return alphaHidden;
    }

    /// <summary>
    /// Fades the car. At or below 0.01 it hides sound, name, model and tires once and ends tire
    /// marks; above that it restores them once. Material alpha follows a on every call, and effects
    /// get 37 percent of it.
    /// </summary>
    public void SetAlpha(float a)
    {
        if (a <= 0.01f)
        {
            if (!alphaHidden)
            {
                carSounds.gameObject.SetActive(false);
                multiplayerCar.playerName.SetActive(false);
                model.gameObject.SetActive(false);
                for (int x = 0; x < tires.Count; x++)
                {
                    tires[x].gameObject.SetActive(false);
                }
                alphaHidden = true;
                carEffects.EndTireMarks();
            }

        }
        else
        {
            if (alphaHidden)
            {
                carSounds.gameObject.SetActive(true);
                multiplayerCar.playerName.SetActive(true);
                model.gameObject.SetActive(true);
                for (int x = 0; x < tires.Count; x++)
                {
                    tires[x].gameObject.SetActive(true);
                }
                alphaHidden = false;
            }
        }

        if (modelMaterial != null)
        {
            // The default colors come from InitMaterials. For example, a = 0.5 with a default
            // alpha of 160/255 gives about 0.31.
            modelMaterial.SetColor("_Color", new Color(defaultColor.r, defaultColor.g, defaultColor.b, defaultColor.a * a));
        }

        if (tyreMaterial != null)
        {
            tyreMaterial.SetColor("_Color", new Color(defaultTyreColor.r, defaultTyreColor.g, defaultTyreColor.b, defaultTyreColor.a * a));
        }
        multiplayerCar.playerName.SetAlpha(a);
        carEffects.SetAlpha(a * 0.37f);
    }

    /// <summary>
    /// Fraction of the lap spline reached; for example, index 500 on a 1001-point spline gives 0.5.
    /// </summary>
    public float GetRoadT(bool recalculate = false)
    {
        return (float)lastSplineIndex / (float)(SceneReferences.Instance.DefaultSpline.RealPoints.Count - 1);
    }

    /// <summary>
    /// Caches sibling components and starts every upgrade level at zero until SetUpgrades replaces
    /// them.
    /// </summary>
    public void Awake()
    {
        carProperties = GetComponent<CarProperties>();
        carRigidBody = GetComponent<Rigidbody>();
        input = GetComponent<CarInputController>();
        ghost = GetComponent<GhostRecorder>();
        lapCheck = GetComponent<LapCheck>();
        multiplayerCar = GetComponent<MultiplayerCar>();

        carEffects = GetComponent<CarEffectsController>();
        aiController = GetComponent<CarAIController>();

        upgradeLevels = new CarProperties.Values();

        upgradeLevels.acceleration = 0;
        upgradeLevels.normalMaxSpeed = 0;
        upgradeLevels.boostMaxSpeed = 0;
        upgradeLevels.turnSpeed = 0;
        upgradeLevels.normalfriction = 0;
        upgradeLevels.driftFriction = 0;
        upgradeLevels.boostPerSecond = 0;

        // These static events keep a reference to this car, so OnDestroy removes the same three
        // handlers.
        Race.OnRaceEnd += OnRaceEnd;
        Race.OnPlayerFinished += OnPlayerFinished;
        LapCheck.OnFinishedLap += OnFinishedLap;

        UnityEngine.Random.Range(0, 2);
    }

    /// <summary>
    /// Every car's lap event arrives here, so it filters for its own. Zeroing the index restarts
    /// the windowed spline search at the lap start, and CheckSpline then counts progress from the
    /// new lap.
    /// </summary>
    private void OnFinishedLap(LapCheck lapcheck)
    {
        if (lapcheck.car == this)
        {
            lastSplineIndex = 0;
        }
    }

    /// <summary>
    /// A local car that finishes is handed to the AI, so it keeps driving after the finish.
    /// </summary>
    private void OnPlayerFinished(ArcadeCarController car, float totalTime)
    {
        if (car == this)
        {
            if (car.IsLocal())
            {
                SwitchToAI();
            }
        }
    }

    /// <summary>
    /// Gates the front-wheel turning and the body lean, so cars off-screen or faded out skip that
    /// work.
    /// </summary>
    public bool IsVisible()
    {
        return carEffects.visibilityHelper.IsVisible() && !alphaHidden;
    }

    /// <summary>
    /// The shadow and tire mark generators are separate objects, so they are destroyed together
    /// with the car.
    /// </summary>
    private void OnDestroy()
    {
        Debug.Log("Destroyed car: " + name);
        Race.OnRaceEnd -= OnRaceEnd;
        Race.OnPlayerFinished -= OnPlayerFinished;
        LapCheck.OnFinishedLap -= OnFinishedLap;

        if (shadow != null)
        {
            Destroy(shadow.gameObject);
        }

        for (int x = 0; x < TireMarkGenerators.Count; x++)
        {
            if (TireMarkGenerators[x] != null)
            {
                Destroy(TireMarkGenerators[x].gameObject);
            }
        }
    }

    /// <summary>
    /// Local cars not already driven by AI are switched to it when the race ends.
    /// </summary>
    private void OnRaceEnd()
    {
        if (IsLocal())
        {
            if (input.controlType != ControlType.AI)
            {
                SwitchToAI();
            }
        }
    }

    /// <summary>
    /// Only playback ghosts that are not view-only get the fixed translucent tint. It is applied
    /// through sharedMaterial, so the change reaches every renderer that shares that material.
    /// </summary>
    public void InitMaterials()
    {
        if (ghost.mode == GhostRecorder.GhostMode.Playback)
        {
            if (!ghost.viewOnly)
            {
                modelMaterial = model.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
                tyreMaterial = tires[0].GetComponentInChildren<MeshRenderer>(true).sharedMaterial;

                defaultColor = new Color32(99, 235, 255, 160);
                defaultTyreColor = new Color32(99, 235, 255, 160);
            }
        }
    }

    /// <summary>
    /// Only multiplayer cars can be remote; every other car type counts as local.
    /// </summary>
    public bool IsLocal()
    {
        if (carType == CarType.MULTIPLAYER)
        {
            return player.IsLocal;
        }
        return true;
    }

    public bool IsPlayer()
    {
        return carType == CarType.PLAYER;
    }

    public bool IsGhost()
    {
        return carType == CarType.GHOST;
    }

    public bool IsBot()
    {
        return carType == CarType.BOT;
    }

    public enum CarType
    {
        NONE,
        GHOST,
        BOT,
        PLAYER,
        MULTIPLAYER
    }

    /// <summary>
    /// Stores the levels and derives offroadValue. Start reads normal max speed, normal friction
    /// and boost rate from these levels, so levels set after Start only reach the values that are
    /// looked up per step.
    /// </summary>
    public void SetUpgrades(CarProperties.Values values)
    {
        upgradeLevels = values;
        offroadValue = carProperties.GetOffroad(upgradeLevels.offroad);
        Debug.Log("Upgrades set for " + name);
        Debug.Log(values.ToString());
    }

    void Start()
    {
        maxSpeedTo = carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed);
        maxSpeed = maxSpeedTo;
        sideWaysFrictionMultTo = carProperties.GetNormalFriction(upgradeLevels.normalfriction);
        boostPerSecond = carProperties.GetBoostPerSecond(upgradeLevels.boostPerSecond);
        // OnEnable already runs InitPhysics before Start on the first enable; this flag limits
        // Start to one more call.
        if (!physicsInited)
        {
            physicsInited = true;
            InitPhysics();
        }      
    }

    /// <summary>
    /// Hides the shadow and tire marks along with the car; OnEnable shows them again.
    /// </summary>
    private void OnDisable()
    {
        if (shadow != null)
        {
            shadow.gameObject.SetActive(false);
        }

        for (int x = 0; x < TireMarkGenerators.Count; x++)
        {
            if (TireMarkGenerators[x] != null)
            {
                TireMarkGenerators[x].gameObject.SetActive(false);
            }
        }
    }

    private void OnEnable()
    {
        InitPhysics();

        if (shadow != null)
        {
            shadow.gameObject.SetActive(true);
        }

        for (int x = 0; x < TireMarkGenerators.Count; x++)
        {
            if (TireMarkGenerators[x] != null)
            {
                TireMarkGenerators[x].gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Lowers the centre of mass by 1.2 units, which makes the body harder to tip, and sets a fixed
    /// inertia tensor before clearing motion.
    /// </summary>
    public void InitPhysics()
    {
        carRigidBody.ResetCenterOfMass();
        carRigidBody.centerOfMass += new Vector3(0, -1.2f, 0f);
        carRigidBody.inertiaTensor = new Vector3(14.3f, 20.8f, 8.5f);

        ResetPhysics();
    }

    /// <summary>
    /// Returns a signed rubberband scalar that is positive when targetCar is ahead. Example:
    /// minimum 50, threshold 200, gap 120 gives (120 - 50) / 150 ≈ 0.47 fed to the curve. Gaps
    /// within ±50 return 0 when the minimum is used.
    /// </summary>
    private float GetDistanceToFirstScalar(ArcadeCarController targetCar, bool useMinimum)
    {
        if (GameManager.Instance.Cars.Count > 0 && targetCar != this)
        {
            float meterDistance = ((targetCar.GetRaceProgress() - GetRaceProgress()) * SceneReferences.Instance.DefaultSpline.PointInterval);
            int minimum = useMinimum ? RubberBandMinimum : 0;
            if (useMinimum && Mathf.Abs(meterDistance) <= RubberBandMinimum)
            {
                return 0f;
            }
            int range = RubberBandThreshold - minimum;
            return (rubberbandCurve.Evaluate(Mathf.Clamp01((Mathf.Abs(meterDistance) - minimum)/range))) * Mathf.Sign(meterDistance);
        }
        return 0f;
    }

    /// <summary>
    /// CheckSpline runs for every car so remote cars also report progress; the rest runs only for
    /// local cars.
    /// </summary>
    void Update()
    {
        CheckSpline();

        if (!IsLocal())
        {
            return;
        }

        if (engineRunning)
        {
            if (nameTimer < 3f)
            {
                nameTimer += Time.deltaTime;
                if (nameTimer >= 3f)
                {
                    if (carType != CarType.GHOST && carType != CarType.MULTIPLAYER)
                    {
                        GetComponent<MultiplayerCar>().playerName.SetActive(false);
                    }
                }
            }
        }

        // Drift boost gain. Cars behind Cars[0] gain more, and cars ahead gain less. Example:
        // boostPerSecond 0.1 and a scalar of 0.5 give 1.75 times the rate, or 0.175 per second.
        // Bots get 10 percent extra.
        if (drifting)
        {
            float addPerSecond = 1f;
            if (ghost.mode != GhostRecorder.GhostMode.Playback)
            {
                if (GameManager.Instance.Cars.Count > 0)
                {
                    addPerSecond += GetDistanceToFirstScalar(GameManager.Instance.Cars[0], false) * 1.5f;
                }
            }

            if (IsBot())
            {
                addPerSecond *= 1.1f;
            }

            float add = Time.deltaTime * boostPerSecond *addPerSecond;
            boostAmount += add;
            if (boostAmount >= 1f)
            {
                boostAmount = 1f;
            }
            // Raising the end level by the same amount keeps drift gains during a boost from being
            // drained.
            if (boosting)
            {
                stopBoost += add;
            }
        }

        // Drains 0.3 per second. Example: a boost started at 0.6 with boostBar 0.33 ends at 0.27,
        // after about 1.1 seconds without drifting.
        if (boosting)
        {
            boostAmount -= Time.deltaTime * 0.3f;
            if (boostAmount <= stopBoost)
            {
                boostAmount = stopBoost;
                EndBoost();
            }
        }
    }

    /// <summary>
    /// Searches ceil(100 / PointInterval) points around the last index; an interval of 2 gives 50
    /// points.
    /// </summary>
    private void CheckSpline()
    {
        Spline spline = SceneReferences.Instance.DefaultSpline;
        int loopCount = Mathf.CeilToInt(100f / spline.PointInterval);
        lastSplineIndex = spline.GetClosestIndex(transform.position, lastSplineIndex, loopCount);
        raceProgress = (lapCheck.CurrentLap - 1) * SceneReferences.Instance.DefaultSpline.RealPoints.Count + lastSplineIndex;
    }

    /// <summary>
    /// Reports a landing once, pushes on grounded NORMAL tires, turns the front wheels if visible
    /// and lets friction recover toward 1.
    /// </summary>
    public void OnGroundUpdate()
    {
        if (airTime > 0)
        {
            OnCarLanded();
            airTime = 0;
        }

        CheckTires();

        if (IsVisible())
        {
            // Wheels follow the slide direction rather than the input, turning faster while
            // drifting and clamped to ±45 degrees.
            float steerLerp = Time.fixedDeltaTime * 3f;
            if (drifting)
            {
                steerLerp = Time.fixedDeltaTime * 5f;
            }
            
            //NOTE: front tires
            float maxAngle = 45f;
            float tireAngle = Mathf.Clamp(GetSteeringAngle(), -maxAngle, maxAngle);
            tires[2].SetTireTurnAngle(tireAngle, steerLerp);
            tires[3].SetTireTurnAngle(tireAngle, steerLerp);
        }
        frictionMultiplier = Mathf.Lerp(frictionMultiplier, 1f, Time.fixedDeltaTime);
    }

    /// <summary>
    /// Returns whichever argument has the larger magnitude, keeping its sign; ties return a.
    /// </summary>
    float AbsoluteMax(float a, float b)
    {
        if (Mathf.Abs(b) > Mathf.Abs(a))
        {
            return b;
        }
        return a;
    }

    /// <summary>
    /// The angle between horizontal velocity and horizontal forward, times 0.7, signed by which
    /// side the velocity points to. A 30-degree slide gives 21 degrees.
    /// </summary>
    private float GetSteeringAngle()
    {
        Vector3 forwardNoY = transformForward;
        forwardNoY.y = 0;
        float value = Vector3.Angle(velocityXZNormalized, forwardNoY) * 0.7f;
        float sign = Mathf.Sign(Vector3.Dot(transformRight, velocityXZNormalized));
        return value * sign;
    }

    /// <summary>
    /// Applies a backward force of 5 at each grounded tire that reports the NORMAL track type.
    /// </summary>
    public void CheckTires()
    {
        int normalTrackType = (int)TrackType.NORMAL;
        for ( int x = 0; x < tires.Count; x ++)
        {
            if (tires[x].GetTrackType() == normalTrackType)
            {
                if (tires[x].IsGrounded())
                {
                    carRigidBody.AddForceAtPosition(-transformForward * 5, tires[x].transform.position);
                }
            }
        }
    }

    public TrackType[] GetTrackTypes()
    {
        return trackParameters.trackTypes;
    }

    public float GetAirTime()
    {
        return airTime;
    }

    /// <summary>
    /// Runs when fewer than two tires are grounded. Drift is ended every step after 0.2 seconds of
    /// air time, and friction decays toward 0.
    /// </summary>
    public void OnAirUpdate()
    {
        airTime += Time.fixedDeltaTime;

        if (airTime > 0.2f)
        {
            OnDriftEnd();
        }

        // Only with no tire down, the body is eased toward a 22-degree x rotation with no roll,
        // keeping its yaw.
        if (trackParameters.groundedTires <= 0)
        {
            carRigidBody.MoveRotation(Quaternion.Slerp(carRigidBody.rotation, Quaternion.Euler(22f, carRigidBody.rotation.eulerAngles.y, 0), Time.fixedDeltaTime * 1.5f));
        }

        frictionMultiplier = Mathf.Lerp(frictionMultiplier, 0f, Time.fixedDeltaTime * 2f);
    }

    public void OnCarLanded()
    {
        if (OnLand != null)
        {
            OnLand(airTime);
        }
    }

    /// <summary>
    /// AI cars get extra grip: 1.35, or 1.6 while boosting. The force opposes the sideways part of
    /// velocity in proportion to it. Example: mass 1000, product of factors 0.9 and a sideways
    /// speed of 4 gives 3600 against the slide.
    /// </summary>
    public void ApplyFriction()
    {
        if (input.controlType == ControlType.AI)
        {
            if (boosting)
            {
                frictionMult = 1.6f; //NOTE: very important
            }
            else
            {
                frictionMult = 1.35f; //NOTE: very important
            }
        }
        else
        {
            frictionMult = 1f;
        }

        float force = carRigidBody.mass * sideWaysFrictionMult * frictionMultiplier * trackParameters.trackFriction * frictionMult;
        Vector3 redVel = -Vector3.Project(velocity, transformRight) * force;
        carRigidBody.AddForce(redVel);
    }

    public TrackParameters GetTrackParameters()
    {
        return trackParameters;
    }

    /// <summary>
    /// Fresh arrays are allocated instead of cleared, so references returned earlier by
    /// GetTrackTypes keep the old values.
    /// </summary>
    public void ResetTrackParamters()
    {
        trackParameters.trackFriction = 0f;
        trackParameters.trackSpeed = 0f;
        trackParameters.trackAcceleration = 0f;
        trackParameters.groundedTires = 0;
        trackParameters.trackTires = 0;
        trackParameters.trackTypes = new TrackType[4] { TrackType.NONE, TrackType.NONE, TrackType.NONE, TrackType.NONE };
        trackParameters.trackDatas = new TrackData[4];
        trackParameters.reset = false;
    }

    /// <summary>
    /// Collects each tire's data into its slot. A grounded tire adds its surface friction, speed
    /// and acceleration; while boosting these are blended 70 percent (acceleration) and 80 percent
    /// (speed) toward the default road. An airborne tire adds 0.05, 1 and 0.5. Example: two
    /// grounded tires with friction 1 and two airborne ones give (2 + 0.1) / 4 = 0.525.
    /// </summary>
    private void UpdateTrackParameters()
    {
        float accel = 0f;
        float boostAccel = GetTrackAcceleration(TrackProperties.Shared.GetTrackData((int)TrackProperties.Shared.defaultRoadType));
        float speed = 0f;
        float boostSpeed = GetTrackSpeed(TrackProperties.Shared.GetTrackData((int)TrackProperties.Shared.defaultRoadType));
        float friction = 0f;

        TireController tire;

        TrackData data;
        TrackType type = TrackType.NONE;

        int trackCount = 0;
        int groundedCount = 0;

        trackParameters.reset = false;

        for (int x = 0; x < tires.Count; x++)
        {
            tire = tires[x];
            data = tire.GetTrackData();
            type = data.type;
            trackParameters.trackTypes[x] = type;
            trackParameters.trackDatas[x] = data;

            if (type != TrackType.NONE && type != TrackType.SNOW_OFFROAD)
            {
                trackCount++;
            }

            if (tire.IsGrounded())
            {
                groundedCount++;
                friction += data.friction;
                
                if (data.type == TrackType.RESET)
                {
                    trackParameters.reset = true;
                }
                
                if (boosting)
                {
                    accel += Mathf.Lerp(GetTrackAcceleration(data), boostAccel, 0.7f);
                    speed += Mathf.Lerp(GetTrackSpeed(data), boostSpeed, 0.8f);
                }
                else
                {
                    accel += GetTrackAcceleration(data);
                    speed += GetTrackSpeed(data);
                }
            }
            else
            {
                friction += 0.05f;
                speed += 1f;
                accel += 0.5f;
            }
        }

        trackParameters.groundedTires = groundedCount;
        trackParameters.trackTires = trackCount;

        trackParameters.trackAcceleration = accel / 4f;
        trackParameters.trackSpeed = speed / 4f;
        trackParameters.trackFriction = friction / 4f;
    }

    /// <summary>
    /// NORMAL and SNOW_OFFROAD speeds blend toward the offroad type; acceleration below blends for
    /// NORMAL only. Example: 0.6 and 1.0 at offroadValue 0.5 give 0.8.
    /// </summary>
    private float GetTrackSpeed(TrackData trackData)
    {
        float speed = trackData.speed;

        if (trackData.type == TrackType.NORMAL || trackData.type == TrackType.SNOW_OFFROAD)
        {
            if (offroadValue > 0f)
            {
                return Mathf.Lerp(speed, TrackProperties.Shared.GetTrackData((int)GameManager.Instance.OffroadTrackType).speed, offroadValue);
            }
        }
        return speed;
    }

    private float GetTrackAcceleration(TrackData trackData)
    {
        float acceleration = trackData.acceleration;

        if (trackData.type == TrackType.NORMAL)
        {
            if (offroadValue > 0f)
            {
                return Mathf.Lerp(acceleration, TrackProperties.Shared.GetTrackData((int)GameManager.Instance.OffroadTrackType).acceleration, offroadValue);
            }
        }
        return acceleration;
    }

    private void ResetTires()
    {
        for (int x = 0; x < tires.Count; x++)
        {
            tires[x].ResetTrackType();
        }
    }

    /// <summary>
    /// False while a stop is winding down, even though the engine still runs.
    /// </summary>
    public bool EngineRunning()
    {
        return engineRunning && !stopping;
    }

    /// <summary>
    /// Fires events only on a change of state; it does not touch boostAmount or stopBoost.
    /// </summary>
    public void SetBoost(bool boost)
    {
        if (boost && !boosting)
        {
            if (OnBoostStart != null)
            {
                OnBoostStart();
            }
        }
        else if (!boost && boosting)
        {
            if (OnBoostEnd != null)
            {
                OnBoostEnd();
            }
        }
        boosting = boost;
    }

    public string GetUsername()
    {
        return player.Metadata.GetString("username", "Player");
    }

    /// <summary>
    /// The car returned by GetGhost has its meter topped up to boostBar, so its boosts always
    /// start. A boost needs at least boostBar in the meter and spends that much by setting the end
    /// level below the current amount.
    /// </summary>
    public void StartBoost()
    {
        if (!boosting)
        {
            if (GameManager.Instance.GetGhost() == this)
            {
                if (boostAmount < boostBar)
                {
                    boostAmount = boostBar;
                }
            }
            if (boostAmount >= boostBar)
            {
                boosting = true;
                stopBoost = boostAmount - boostBar;
                if (OnBoostStart != null)
                {
                    OnBoostStart();
                }
            }
        }
    }

    /// <summary>
    /// Allows a bot boost when the meter suffices, except where the spline reports a boost point at
    /// the current index.
    /// </summary>
    public bool CanBotBoost()
    {
        if (!boosting)
        {
            if (boostAmount >= boostBar)
            {
                Spline spline = SceneReferences.Instance.DefaultSpline;
                bool boostCorner = spline.CheckForBoostPoint(lastSplineIndex);
                if (!boostCorner)
                {      
                    return true;
                }
            }
        }
        return false;
    }

    public void EndBoost()
    {
        if (boosting)
        {
            boosting = false;
            if (OnBoostEnd != null)
            {
                OnBoostEnd();
            }
        }
    }

    public bool IsBoosting()
    {
        return boosting;
    }

    public float GetMaxSpeedLimit()
    {
        return maxSpeed;
    }

    /// <summary>
    /// First trims horizontal velocity to maxSpeed while keeping vertical speed, then builds the
    /// next cap from multipliers for drift, boost, track and bot rubberband.
    /// </summary>
    public void LimitSpeed()
    {
        // cap xz-velocity
        if (velocityMagnitudeXZ > maxSpeed)
        {
            Vector3 v = velocityXZNormalized * maxSpeed;
            v.y = velocity.y;
            carRigidBody.velocity = v;
        }

        if (!stopping)
        {
            float speedMult = 1f;
            if (drifting)
            {
                speedMult *= 1.05f;
            }
            if (boosting)
            {
                speedMult *= carProperties.GetBoostMaxSpeed(upgradeLevels.boostMaxSpeed);
            }
            speedMult *= trackParameters.trackSpeed;
            if (IsBot())
            {       
                if (GameManager.Instance.Settings.IsMultiplayer)
                {
                    // Multiplayer bots measure against Cars[0]: they gain 5 percent per scalar
                    // unit when behind and lose 10 percent when ahead.
                    distanceToPlayer = GetDistanceToFirstScalar(GameManager.Instance.Cars[0], true);
                    if (distanceToPlayer > 0)
                    {
                        speedMult *= (1f + (distanceToPlayer * 0.05f));                       
                    }
                    else if (distanceToPlayer < 0)
                    {
                        speedMult *= (1f + (distanceToPlayer * 0.1f));
                    }
                }
                else
                {
                    // Single-player bots measure against the player: they gain 15 percent when
                    // behind and lose rubberband × 0.5 per unit when ahead.
                    distanceToPlayer = GetDistanceToFirstScalar(GameManager.Instance.PlayerCar, true);
                    if (distanceToPlayer > 0)
                    {
                        speedMult *= (1f + (distanceToPlayer * 0.15f));
                    }
                    else if (distanceToPlayer < 0)
                    {
                        speedMult *= (1f + (distanceToPlayer * (aiController.difficultySettings.rubberband * 0.5f)));
                    }
                }
                // Difficulty scales the cap from 0.75 at 0 to 1.1 at 1. Example: behind with
                // scalar 0.5 and difficulty 0.5 gives 1.075 × 0.925 ≈ 0.99 times base.
                speedMult *= 0.75f + (aiController.difficultySettings.difficulty * 0.35f);
            }

            if (IsPlayer())
            {
                if (MyPlayer.Me.IsFinished)
                {
                    speedMult *= 0.8f;
                }
            }

            // A boost applies its cap at once, while other changes ease in at three times the
            // fixed step.
            if (boosting)
            {
                maxSpeed = maxSpeedTo * speedMult;
            }
            else
            {
                maxSpeed = Mathf.Lerp(maxSpeed, maxSpeedTo * speedMult, Time.fixedDeltaTime * 3f);
            }
        }
        else
        {
            // A stopping car's cap falls toward zero; once nearly still the engine is switched
            // off.
            maxSpeed = Mathf.Lerp(maxSpeed, 0f, Time.fixedDeltaTime * 4f);
            if (velocityMagnitude < 0.1f)
            {
                engineRunning = false;
            }
        }
    }

    /// <summary>
    /// Keeps vertical velocity so a car with the engine off still falls.
    /// </summary>
    public void VelocityClamp()
    {
        carRigidBody.velocity = new Vector3(0, velocity.y, 0);
        carRigidBody.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// Must run first each step, since friction, steering, lean, drift checks and collisions read
    /// these cached values. Example: velocity (3, 0, 4) with right along x gives sidewaysSpeed 3 /
    /// 5 = 0.6; a still car gives 0.
    /// </summary>
    public void UpdateVelocity()
    {
        velocity = carRigidBody.velocity;
        velocityMagnitude = velocity.magnitude;
        velocityXZ = velocity;
        velocityXZ.y = 0f;
        velocityMagnitudeXZ = velocityXZ.magnitude;
        velocityXZNormalized = velocityXZ.normalized;
        transformUp = transform.up;
        transformForward = transform.forward;
        transformRight = transform.right;
        Vector3 redundantVel = Vector3.Project(velocity, transformRight);
        sidewaysSpeed = velocityMagnitude > 0f ? redundantVel.magnitude / velocityMagnitude : 0f;
    }

    int splineBalanceTimer = 0;
    int splineBalanceTime = 0;

    public void FixedUpdate()
    {
        if (isSleeping)
        {
            return;
        }
        splineBalanceTimer++;
        if (splineBalanceTimer > 1)
        {
            splineBalanceTimer = 0;
        }
        if (splineBalanceTimer == splineBalanceTime)
        {
        }

        UpdateVelocity();

        // Large inputs ease in at 6.5 per second, while small inputs and recentring ease faster at
        // 12.5.
        if (Mathf.Abs(steeringInput) > 0.5f)
        {
            steering = Mathf.Lerp(steering, steeringInput, Time.fixedDeltaTime * 6.5f);
        }
        else
        {
            steering = Mathf.Lerp(steering, steeringInput, Time.fixedDeltaTime * 12.5f);
        }

        // Must precede acceleration, friction and the speed cap, which read its averages.
        UpdateTrackParameters();

        if (GameManager.Instance.Settings.IsMultiplayer)
        {
            // Remote cars without local data get the physics steps but skip resets, drift
            // detection and engine and stop handling.
            if (!IsLocal() && !multiplayerCar.UseLocalData)
            {
                Steer(steering);
                Accelerate();

                if (!IsGrounded())
                {
                    OnAirUpdate();
                }
                else
                {
                    OnGroundUpdate();
                }

                ApplyFriction();
                LimitSpeed();
                UpdateAngle();
                AngularDampen();

                return;
            }
        }

        if (!engineRunning)
        {
            VelocityClamp();
            return;
        }

        if (!stopping)
        {
            if (Race.Instance.RaceState == Race.State.STARTED)
            {
                // Resets apply only to local non-playback cars once the race has started.
                if (ghost.mode != GhostRecorder.GhostMode.Playback)
                {
                    CheckReset();
                }
            }
        }

        if (!stopping)
        {
            Accelerate();
        }

        if (!IsGrounded())
        {
            OnAirUpdate();
        }
        else
        {
            OnGroundUpdate();
        }

        ApplyFriction();

        // Runs before LimitSpeed so a drift that begins this step already gets its 5 percent cap
        // bonus.
        CheckDrift();
        LimitSpeed();
        if (!stopping)
        {
            Steer(steering);
        }

        UpdateAngle();

        AngularDampen();
    }

    /// <summary>
    /// Eases sideways friction toward its target, then damps local spin: yaw at 30 and pitch and
    /// roll at 14 per second. At a 0.02 step, yaw keeps 40 percent per step.
    /// </summary>
    void AngularDampen()
    {
        sideWaysFrictionMult = Mathf.Lerp(sideWaysFrictionMult, sideWaysFrictionMultTo, Time.fixedDeltaTime * 1.875f);

        var angularVelocity = (this.transform.InverseTransformDirection(this.GetComponent<Rigidbody>().angularVelocity));
        angularVelocity.y = Mathf.Lerp(angularVelocity.y, 0, Time.fixedDeltaTime * 30f);

        angularVelocity.x = Mathf.Lerp(angularVelocity.x, 0, Time.fixedDeltaTime * 14f);
        angularVelocity.z = Mathf.Lerp(angularVelocity.z, 0, Time.fixedDeltaTime * 14f);
        carRigidBody.angularVelocity = this.transform.TransformDirection(angularVelocity);
    }

    /// <summary>
    /// Checks four conditions in order; the first one met teleports the car and ends the check.
    /// </summary>
    void CheckReset()
    {        
        //too slow
        if (velocityMagnitudeXZ < 2.5f && !isSleeping)
        {
            stayStillTimer += Time.fixedDeltaTime;
            if (stayStillTimer >= stayStillToReset)
            {
                stayStillTimer = 0f;
                ResetToCheckpoint();
                return;
            }
        }
        else
        {
            stayStillTimer = 0f;
        }

        //offroad
        if (trackParameters.trackTires == 0)
        {
            Vector3 positionOnSpline = SceneReferences.Instance.DefaultSpline.GetPointWithIndex(lastSplineIndex).pos;
            float distanceFromSpline = Vector3.Distance(positionOnSpline, transform.position);
            if (distanceFromSpline > 30f)
            {
                offroadTimer += Time.fixedDeltaTime;
                if (offroadTimer >= OffroadToReset)
                {
                    offroadTimer = 0f;
                    ResetToCheckpoint();
                    return;
                }
            }
        }
        else
        {
            offroadTimer = 0f;
        }

        //road up side collider
        if (!isSleeping && trackParameters.reset)
        {
            Debug.Log("reset from track");
            ResetToCheckpoint();
            return;
        }

        //Height check
        if (System.Math.Abs(transform.position.y - SceneReferences.Instance.GetSpawnPosition(0).y) > 200f)
        {
            ResetToCheckpoint();
            return;
        }
    }

    /// <summary>
    /// Leans the model by sideways fraction × -17 degrees, scaled by speed over half the cap; Lerp
    /// clamps the scale at 1. Example: 0.4 sideways at half the cap gives -6.8 degrees.
    /// </summary>
    public void UpdateAngle()
    {
        if (IsVisible())
        {
            float dot = Vector3.Dot(velocity, transformRight);
            float value = GetSideWaysSpeed() * Mathf.Sign(dot);
            float v = velocityMagnitude / (maxSpeed/2);
            if (Mathf.Abs(value) > 0.08f && velocityMagnitude > 1f)
            {
                model.localRotation = Quaternion.Euler(new Vector3(0f, 0f, Mathf.Lerp(0f, value * -17f, v)));
            }
            else
            {
                model.localRotation = Quaternion.Slerp(model.localRotation, Quaternion.identity, Time.fixedDeltaTime * 10f);
            }
            modelAngle = model.localRotation.eulerAngles.z;
        }
    }

    /// <summary>
    /// Changes only the flag, with no event or friction change.
    /// </summary>
    public void SetDrift(bool drift)
    {
        drifting = drift;
    }

    /// <summary>
    /// Drops current grip to 60 percent of drift friction, which AngularDampen then eases up to the
    /// full drift friction, so the slide loosens at first.
    /// </summary>
    public void OnDriftStart(bool frictionChange = true)
    {
        drifting = true;

        if (frictionChange)
        {
            sideWaysFrictionMult = carProperties.GetDriftFriction(upgradeLevels.driftFriction) * 0.6f;
            sideWaysFrictionMultTo = carProperties.GetDriftFriction(upgradeLevels.driftFriction);
        }
       
        if (OnDriftStarted != null)
        {
            OnDriftStarted();
        }
    }

    /// <summary>
    /// Restores the normal friction target; the current value eases back in AngularDampen.
    /// </summary>
    public void OnDriftEnd()
    {
        drifting = false;
        sideWaysFrictionMultTo = carProperties.GetNormalFriction(upgradeLevels.normalfriction);

        if (OnDriftEnded != null)
        {
            OnDriftEnded();
        }
    }

    public float GetMaxSpeed()
    {
        return carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed);
    }

    public float GetBoostMaxSpeed()
    {
        return carProperties.GetBoostMaxSpeed(upgradeLevels.boostMaxSpeed);
    }

    float driftThreshold = 0.36f;
    float driftEndThreshold = 0.14f;

    /// <summary>
    /// AI cars use lower thresholds. A human drift starts when grounded with at least two track
    /// tires, sideways fraction over 0.36 and speed over 0.36 of the normal max (14.4 at max 40).
    /// </summary>
    public void CheckDrift()
    {
        if (input.controlType == ControlType.AI)
        {
            driftThreshold = 0.20f;
            driftEndThreshold = 0.10f;
        }
        else
        {
            driftThreshold = 0.36f;
            driftEndThreshold = 0.14f;
        }
        if (IsGrounded() && GetSideWaysSpeed() > driftThreshold && velocityMagnitude > carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed) * driftThreshold && trackParameters.trackTires >= 2)
        {
            if (!drifting)
            {
                OnDriftStart();
            }
            driftTimer = 0f;
        }

        // Losing track tires ends the drift at once. Low slip, or speed under end threshold × 2 of
        // max (11.2 for a human at max 40), must last 0.15 seconds.
        if (drifting)
        {
            if (trackParameters.trackTires < 2)
            {
                OnDriftEnd();
            }
            if (GetSideWaysSpeed() < driftEndThreshold || velocityMagnitude < carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed) * driftEndThreshold * 2f)
            {
                driftTimer += Time.fixedDeltaTime;
                if (driftTimer >= driftTimerThreshold)
                {
                    OnDriftEnd();
                }
            }     
        }
    }

    public bool IsDrifting()
    {
        return drifting;
    }

    public float GetSideWaysSpeed()
    {
        return sidewaysSpeed; 
    }

    /// <summary>
    /// With exactly one grounded tire the car is neither grounded nor fully airborne: air handling
    /// runs without the pitch correction.
    /// </summary>
    public bool IsGrounded()
    {
        return trackParameters.groundedTires >= 2;
    }

    public bool IsOnAir()
    {
        if (trackParameters.groundedTires == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Pushes forward every step the engine runs, with no throttle input. Drift (×1.15) and boost
    /// (×1.8) stack to 2.07. GetAcceleration returns the same product without applying it.
    /// </summary>
    public void Accelerate()
    {
        float multi = trackParameters.trackAcceleration * 1.5f;
        float acceleration = carProperties.GetAcceleration(upgradeLevels.acceleration);

        if (drifting)
        {
            acceleration *= 1.15f;
        }

        if (boosting)
        {
            acceleration *= 1.8f;
        }

        carRigidBody.AddForce(transformForward * carRigidBody.mass * acceleration * multi, ForceMode.Force);
    }

    public float GetAcceleration()
    {
        float multi = trackParameters.trackAcceleration * 1.5f;
        float acceleration = carProperties.GetAcceleration(upgradeLevels.acceleration);
        if (drifting)
        {
            acceleration *= 1.15f;
        }
        if (boosting)
        {
            acceleration *= 1.8f;
        }
        return acceleration * multi;
    }

    /// <summary>
    /// Resets the name timer, so the label hides again 3 seconds after start.
    /// </summary>
    public void StartCar()
    {
        Debug.Log("StartCar: " + name);
        stopping = false;
        engineRunning = true;
        maxSpeed = carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed);
        nameTimer = 0f;
    }

    /// <summary>
    /// A soft stop lets LimitSpeed bring the car to rest; an instant stop switches the engine off.
    /// Both clear boost and drift flags without raising events.
    /// </summary>
    public void StopCar( bool instant = false)
    {
        Debug.Log("StopCar (" + instant + "): " + name);
        if (!instant)
        {
            stopping = true;
        }
        else
        {
            engineRunning = false;
            stopping = false;
        }
        boosting = false;
        drifting = false;
    }

    /// <summary>
    /// Near-zero input is ignored. Turn strength runs from 0.8 when still to 1 at half the normal
    /// max. Example: turn speed 2 at a 0.02 step adds 4.32 yaw velocity, or 80 percent of that in
    /// the air.
    /// </summary>
    public void Steer(float value)
    {
        if (Mathf.Abs(value) > 0.001f)
        {
            value = Mathf.Clamp(value, -1f, 1f);
            //Speed dampening during turning
            float angleMultiplier = Mathf.Clamp((velocityMagnitudeXZ) / (carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed) * 0.5f), 0.8f, 1f);
            float force = value * carProperties.GetTurnSpeed(upgradeLevels.turnSpeed) * angleMultiplier * Time.fixedDeltaTime * 108f;
            if (IsGrounded())
            {
                carRigidBody.AddRelativeTorque(new Vector3(0, force, 0), ForceMode.VelocityChange);
            }
            else
            {
                carRigidBody.AddRelativeTorque(new Vector3(0, force * 0.8f, 0), ForceMode.VelocityChange);
            }
        }
    }

    /// <summary>
    /// Drift end raises its event, but boost is cleared silently. The car is placed on ground at
    /// the latest checkpoint and, by default, zeroed and put to sleep before listeners and the AI
    /// are reset.
    /// </summary>
    public void ResetToCheckpoint(bool useSleep = true)
    {
        if (drifting)
        {
            OnDriftEnd();
        }

        boosting = false;
        
        SetCarPositionRaycast(lapCheck.LatestCheckpoint.SpawnPosition);
        transform.rotation = lapCheck.LatestCheckpoint.SpawnRotation;

        if (useSleep)
        {
            ResetPhysics();
            Sleep();
        }

        interpolateRoot.GetComponent<InterpolateController>().skip = true;

        if (OnResetToRoad != null)
        {
            OnResetToRoad(this);
        }

        if (input.controlType == ControlType.AI)
        {
            aiController.Reset();
        }
    }

    /// <summary>
    /// Makes the body kinematic, hides every child without a MinimapIcon and stops the engine.
    /// Bots, ghosts and, on the master, online bots are woken by GameManager after 1.5 seconds;
    /// other cars need WakeUp called.
    /// </summary>
    public void Sleep()
    {
        if (isSleeping)
        {
            return;
        }
        Debug.Log("Sleep: " + name);
        isSleeping = true;

        carRigidBody.useGravity = false;
        carRigidBody.isKinematic = true;
        engineRunning = false;

        foreach (Transform child in transform)
        {
            if (child.GetComponent<MinimapIcon>() == null)
            {
                child.gameObject.SetActive(false);
            }
        }

        if (IsBot() || IsGhost() || (MyPlayer.Me.IsMaster && player.PlayerType == MyPlayer.Type.ONLINE_BOT))
        {
            GameManager.Instance.StartCoroutine(GameManager.Instance.WakeUpCar(this, 1.5f));
        }

        ResetTires();
    }

    /// <summary>
    /// The name label child is shown only on remote cars; the stand-still timer restarts so the car
    /// is not reset again at once.
    /// </summary>
    public void WakeUp()
    {
        if (!isSleeping)
        {
            return;
        }
        Debug.Log("WakeUp: " + name);
        isSleeping = false;

        carRigidBody.useGravity = true;
        carRigidBody.isKinematic = false;
        engineRunning = true;
        stayStillTimer = 0f;

        foreach (Transform child in transform)
        {
            if (child == multiplayerCar.playerName.transform)
            {
                child.gameObject.SetActive(!IsLocal());
            }
            else
            {
                child.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// WakeUp runs first, and the engine is then switched off, so the car waits for StartCar.
    /// Clearing startPositionSet lets SetToStartPosition place it again.
    /// </summary>
    public void Reset()
    {
        startPositionSet = false;
        WakeUp();
        drifting = false;
        boosting = false;
        stopping = false;

        engineRunning = false;

        boostAmount = 0;
        lastSplineIndex = 0;
        isSleeping = false;
        carRigidBody.useGravity = true;
        gameObject.SetActive(true);

        ResetPhysics();
    }

    /// <summary>
    /// Starting sideways friction at 0 lets grip ramp in through AngularDampen; the cached velocity
    /// and track data are refreshed to match the cleared motion.
    /// </summary>
    void ResetPhysics()
    {
        steering = 0f;
        steeringInput = 0f;
        if (model != null)
        {
            model.localRotation = Quaternion.identity;
        }
        if (carRigidBody != null)
        {
            carRigidBody.velocity = Vector3.zero;
            carRigidBody.angularVelocity = Vector3.zero;
        }
        frictionMultiplier = 1f;
        frictionMult = 1f;
        sideWaysFrictionMult = 0f;
        sideWaysFrictionMultTo = carProperties.GetNormalFriction(upgradeLevels.normalfriction);

        for (int x = 0; x < tires.Count; x++)
        {
            tires[x].Reset();
        }
        
        UpdateVelocity();
        ResetTrackParamters();
    }

    /// <summary>
    /// Casts down from 50 units above on ground layers, so surfaces up to 50 units higher can be
    /// hit. The car is lifted along the hit normal by 0.75 of suspension travel plus the wheel's
    /// height offset.
    /// </summary>
    public void SetCarPositionRaycast(Vector3 position)
    {
        Ray ray = new Ray(position + (Vector3.up * 50f), -Vector3.up);
        RaycastHit rayHit;

        LayerMask layer = LayerHelper.GetMask(LayerHelper.groundLayer, LayerHelper.groundMeshLayer);

        if (Physics.Raycast(ray, out rayHit, Mathf.Infinity, layer.value))
        {
            Debug.Log("raycast ground hit");
            Transform tr = transform;
            Vector3 hitPoint = rayHit.point;
            Vector3 hitNormal = rayHit.normal;
            float distanceUnits = (tires[0].suspensionDistance * 0.75f);
            Vector3 localPos = tires[0].transform.localPosition;
            Vector3 setPosition = hitPoint + (hitNormal * (distanceUnits + Mathf.Abs(localPos.y)));

            // Both the rigidbody and the transform are moved so the position holds before the next
            // physics step.
            carRigidBody.position = setPosition;
            tr.position = setPosition;
            carRigidBody.velocity = Vector3.zero;
            carRigidBody.angularVelocity = Vector3.zero;
        }
        else
        {
            Debug.LogError("raycast did not hit");
            transform.position = position;
        }
    }

    public int GetRaceProgress()
    {
        return raceProgress;
    }

    /// <summary>
    /// Total points for the race; GetRaceTotalProgress divides progress by it and clamps the result
    /// to 0 through 1.
    /// </summary>
    public int GetFullProgress()
    {
        return SceneReferences.Instance.DefaultSpline.RealPoints.Count * GameManager.Instance.Settings.LapCount;
    }

    public int GetRaceProgressLeft()
    {
        return GetFullProgress() - GetRaceProgress();
    }

    public float GetRaceTotalProgress()
    {
        return Mathf.Clamp01((float)GetRaceProgress() / (float)GetFullProgress());
    }

    /// <summary>
    /// On ground-mesh contacts, a speed change over 25 percent at a horizontal speed above 20
    /// percent of the cap is taken as a snag. A short ray back onto the surface checks its slope.
    /// </summary>
    public void OnCollisionEnter(Collision col)
    {
        if (isSleeping)
        {
            return;
        }

        if (!IsLocal())
        {
            return;
        }

        for (int x = 0; x < col.contacts.Length; x++)
        {
            if (col.contacts[x].otherCollider.gameObject.layer == LayerHelper.groundMeshLayer)
            {
                if (Mathf.Abs(velocityMagnitude - carRigidBody.velocity.magnitude) > velocityMagnitude * 0.25f)
                {
                    if (velocityMagnitudeXZ > maxSpeed * 0.2f)
                    {
                        Ray ray = new Ray(col.contacts[x].point + col.contacts[x].normal, -col.contacts[x].normal);
                        LayerMask layers = LayerHelper.GetMask(LayerHelper.groundMeshLayer);

                        RaycastHit rayHit;
                        if (Physics.Raycast(ray, out rayHit, 2f, layers))
                        {
                            float hitNormal = rayHit.normal.y;
                            // A normal y above 0.6 (within about 53 degrees of flat) counts as
                            // floor: the car is lifted 0.6 along its up axis and given back its
                            // pre-contact velocity.
                            if (hitNormal > 0.6f)//fix angle
                            {
                                Debug.Log("fix ground hit" + hitNormal);
                                carRigidBody.MovePosition(carRigidBody.position + (transform.up * 0.6f));
                                carRigidBody.velocity = velocity;
                            }
                            else
                            {
                                Debug.Log("hit normal was like a wall, not fixing");
                            }
                        }
                    }
                }
            }
        }

        // Shakes the player camera by a tenth of the impact velocity along the first contact
        // normal, except for hits on dynamic objects.
        if (IsPlayer())
        {
            if (col.gameObject.layer != LayerHelper.dynamicObjectsLayer)
            {
                Vector3 vel = Vector3.Project(col.relativeVelocity * 0.1f, col.contacts[0].normal);
                CameraController.Instance.AddHitOffset(vel);
            }
        }
    }

    /// <summary>
    /// A car with the engine off is brought fully to rest when a contact ends.
    /// </summary>
    public void OnCollisionExit(Collision collision)
    {
        if (!engineRunning)
        {
            velocity = Vector3.zero;
            carRigidBody.velocity = velocity;
            carRigidBody.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Same snag repair as OnCollisionEnter for ongoing contacts, but a normal y of exactly 0.6
    /// also counts, and there is no camera shake.
    /// </summary>
    public void OnCollisionStay(Collision col)
    {
        if (isSleeping)
        {
            return;
        }

        if (!IsLocal())
        {
            return;
        }

        for (int x = 0; x < col.contacts.Length; x++)
        {
            if (col.contacts[x].otherCollider.gameObject.layer == LayerHelper.groundMeshLayer)
            {
                if (Mathf.Abs(velocityMagnitude - carRigidBody.velocity.magnitude) > velocityMagnitude * 0.25f)
                {
                    if (velocityMagnitudeXZ > maxSpeed * 0.2f)
                    {
                        Ray ray = new Ray(col.contacts[x].point + col.contacts[x].normal, -col.contacts[x].normal);
                        LayerMask layers = LayerHelper.GetMask(LayerHelper.groundMeshLayer);

                        RaycastHit rayHit;
                        if (Physics.Raycast(ray, out rayHit, 2f, layers))
                        {
                            float hitNormal = rayHit.normal.y;
                            if (hitNormal >= 0.6f)//fix angle
                            {
                                Debug.Log("fix ground hit stay" + hitNormal);
                                carRigidBody.MovePosition(carRigidBody.position + (transform.up * 0.6f));
                                carRigidBody.velocity = velocity;
                            }
                            else
                            {
                                Debug.Log("hit normal was like a wall, not fixing");
                            }
                        }
                    }
                }
            }
        }
    }

    public void SwitchToAI()
    {
        Debug.Log("SwitchToAi: " + name);
        input.controlType = ControlType.AI;
        GetComponent<CarAIController>().Init();
    }

    /// <summary>
    /// Packs the car name, skin id and base64 upgrade levels; while recording it also adds the
    /// base64 ghost data and its frame time.
    /// </summary>
    public JsonObject GetMetadata()
    {
        JsonObject meta = new JsonObject();
        meta["car"] = GameManager.Instance.Settings.CarName;
        meta["skin"] = CarManager.Instance.GetSelectedCar().GetSelectedSkin().uniqueID;
        meta["upgrades"] = Convert.ToBase64String(CarProperties.Values.Serialize(upgradeLevels));
        
        if (ghost.mode == GhostRecorder.GhostMode.Record)
        {
            meta["ghost"] = Convert.ToBase64String(ghost.GetBytes());
            meta["fixedFrameTime"] = GetComponent<GhostRecorder>().GetFrameTime();
        }
        return meta;
    }

    /// <summary>
    /// Sorts by descending progress, so the car furthest along comes first; equal progress returns
    /// 0.
    /// </summary>
    public int CompareTo(ArcadeCarController other)
    {
        int thisProg = GetRaceProgress();
        int otherProg = other.GetRaceProgress();

        if (thisProg > otherProg)
        {
            return -1;
        }
        else if (otherProg > thisProg)
        {
            return 1;
        }
        return 0;
    }

    public void SetStoredCar(StoredCar carValues)
    {
        storedCar = carValues;

        // Lower max-speed stats give a longer AI lerp time: 0.8 gives 0.95.
        float lerpTime = 0.75f + (1f - carValues.maxValues.normalMaxSpeed);
        GetComponent<CarAIController>().SetLerpTime(lerpTime);
    }

    public void SetToStartPosition()
    {
        // Runs only once until Reset clears the flag, so later calls keep the car where it is.
        if (!startPositionSet)
        {
            int id = GameManager.Instance.GetMultiplayerStartPosition(player);

            Vector3 spawnPos = SceneReferences.Instance.GetSpawnPosition(id);
            Quaternion spawnRot = SceneReferences.Instance.GetSpawnOrientation(id);
            Vector3 raycastPos = spawnPos;
            Vector3 oldPos = transform.position;

            SetCarPositionRaycast(spawnPos);
            transform.rotation = spawnRot;
            
            startPositionSet = true;
        }
    }

    public void SetPlayer(MyPlayer player)
    {
        this.player = player;
        player.Car = this;
        // The own car's label always shows "You" with the current league; other labels show only
        // when the setting is "On".
        bool playerNamesOn = (SettingsManager.GetString("playernames") == "On");
        if (playerNamesOn || IsPlayer())
        {
            if (IsPlayer())
            {
                multiplayerCar.playerName.UpdateInfo("You", LeagueManager.Instance.GetCurrentLeague());                
            }
            else
            {
                multiplayerCar.playerName.UpdateInfo(GetUsername(), LeagueManager.Instance.GetLeague(player.Rank));
            }
            multiplayerCar.playerName.SetActive(true);
        }
        else
        {
            multiplayerCar.playerName.SetActive(false);
        }
    }

    /// <summary>
    /// Ring buffer of four triangle ids, starting at -1 and overwritten oldest first; after five
    /// adds, slot 0 holds the fifth.
    /// </summary>
    int[] triangleCache = new int[4] { -1, -1, -1, -1 };

    public int[] GetCache()
    {
        return triangleCache;
    }

    int currentID = 0;
    public void AddTriangleToCache(int triID)
    {
        triangleCache[currentID] = triID;
        currentID++;
        if (currentID >= 4)
        {
            currentID = 0;
        }
    }

    public void ActivateBot(float difficulty)
    {
        Debug.Log("Activate bot with difficulty: " + difficulty);
        input.controlType = ControlType.AI;
        aiController.SetBotDifficulty(difficulty);
    }

    /// <summary>
    /// Gives control back to touch input without changing the AI difficulty.
    /// </summary>
    public void DisableBot()
    {
        Debug.Log("Disable bot");
        input.controlType = ControlType.Touch;
    }
}
