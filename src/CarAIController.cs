/*
 * Drives an AI-controlled car each physics step by steering toward a point ahead on a spline,
 * swerving around nearby cars just ahead in the race, scrubbing speed when off line, and timing
 * boosts on straights. FixedUpdate gets the spline from GetSpline, refreshes the closest and
 * predicted spline indices every other step, measures the sideways offset from the target, and
 * writes carController.steeringInput. timeCounter, which SetLerpTime starts at a random negative
 * value, ramps steering in from zero once the race has started. Reset, subscribed to
 * Race.OnResetGame in Start, re-runs Init and SetLerpTime. FixedUpdate and HandleBoost read
 * difficultySettings, which SetBotDifficulty sets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Linq;
using TMPro;

public class CarAIController : MonoBehaviour {
    public class DebugLine {
        public Vector3 A;
        public Vector3 B;
        public Color c;

        public DebugLine(Vector3 pA, Vector3 pB, Color pC) {
            A = pA;
            B = pB;
            c = pC;
        }
    }

    public AnimationCurve steeringCurve;
    /// <summary>
    /// Seconds over which steering is ramped from zero to full once timeCounter passes 0.
    /// </summary>
    public float ignoreInputTime = 1.5f;
    ArcadeCarController carController;
    CarInputController carInput;
    MultiplayerCar multiplayerCar;
    List<DebugLine> debugLines = new List<DebugLine>();
    float timeCounter;
    Spline[] _AISplines;
    Spline defaultSpline;
    public AIDef difficultySettings;
    public int currentSpline;
    public int lastSplineIndex;
    Spline.SplinePosition closestPoint;
    Spline.SplinePosition targetPoint;

    /// <summary>
    /// Lazily filled from the Spline children of SceneReferences' Splines object on first access
    /// and cached afterwards.
    /// </summary>
    public Spline[] AISplines {
        get {
            if(_AISplines == null) {
                _AISplines = SceneReferences.Instance.Splines.GetComponentsInChildren<Spline>();
            }
            return _AISplines;
        }
        private set {
            _AISplines = value;
        }
    }

    public void SetLerpTime(float t = 0.0f) {
        if(t > 0) {
            ignoreInputTime = t;
        }
        Debug.Log(this.name + " lerp time is " + ignoreInputTime.ToString("0.00"));
        // Starts the counter at a random negative value, e.g. between -1.5 and 0 for 1.5, so bots
        // begin steering at staggered moments; steering is forced to 0 while the counter is
        // negative.
        timeCounter = Random.Range(-ignoreInputTime, 0f);
    }

    private void Awake() {
        // Integer Random.Range excludes the upper bound, so this is 0 or 1 and picks which of the
        // alternating steps refreshes spline indices.
        balanceTime = Random.Range(0, 2);
        carInput = GetComponent<CarInputController>();
        carController = GetComponent<ArcadeCarController>();
        multiplayerCar = GetComponent<MultiplayerCar>();
    }

    // Use this for initialization
    void Start() {
        Race.OnResetGame += Reset;
        SetLerpTime();
        Race.OnPlayerFinished += OnPlayerFinished;
    }


    private void OnPlayerFinished(ArcadeCarController car, float time) {
        if(car == carController) {
            useBoosts = false;
        }
    }

    // Update is called once per frame
    void Update() {
    }

    private void OnDestroy() {
        Race.OnResetGame -= Reset;
    }

    public void SetBotDifficulty(AIDef difficulty) {
        difficultySettings = difficulty;

        // Rounding makes the first and last indices half as likely as inner ones; with 3 splines,
        // values under 0.25 give 0, up to 0.75 give 1, and above that give 2.
        currentSpline = Mathf.RoundToInt(Random.Range(0f, 1f) * (AISplines.Length - 1));
    }

    public void SetBotDifficulty(float difficulty) {
        // Adds up to 0.25 at random before clamping, e.g. 0.9 becomes anything from 0.9 to 1.0.
        difficulty = Mathf.Clamp01(difficulty + Random.Range(0f, 0.25f));


        var diffdef = new AIDef();
        diffdef.boostUsage = difficulty;
        diffdef.difficulty = difficulty;
        diffdef.looseSteering = 0;
        diffdef.rubberband = 0;
        diffdef.upgrades = difficulty;

        SetBotDifficulty(diffdef);
    }


    public bool useDefaultSpline {
        get {
            // True for non-ghost AI cars whose player has finished, which switches them onto the
            // default spline.
            return carController.carType != ArcadeCarController.CarType.GHOST && carInput.controlType == ControlType.AI && carController.player.IsFinished;
        }
    }

    public bool IsTutorial() {
        return SceneManager.GetActiveScene().name.StartsWith("Tutorial");
    }

    public void Init() {
        var spline = GetSpline();
        // A negative index makes the next FixedUpdate recompute both spline indices.
        predictSplineIndex = -1;
        if(spline != null) {
            if(useDefaultSpline && !IsTutorial()) {
                lastSplineIndex = spline.GetClosestIndex(transform.position, 0, (int)(100 / spline.PointInterval));
            } else {
                lastSplineIndex = spline.GetClosestIndex(transform.position, 0, 0);
            }
        }
    }

    public void Reset() {
        useBoosts = true;
        Init();
        SetLerpTime();
    }

    int turnDelay;
    int bannedDirection;
    float oldSteer;
    int balanceTimer;
    int balanceTime;
    Vector3 predictPosition;
    int predictSplineIndex = -1;
    float botBoostTimer = 0;
    bool useBoosts = true;
    void FixedUpdate() {
        if(Race.Instance.RaceState == Race.State.STARTED) {
            // The steering ramp only advances while the race is running.
            timeCounter += Time.fixedDeltaTime;
        }

        if(carInput.controlType == ControlType.AI) {
            balanceTimer++;
            // Alternates 0, 1, 0, … so the refresh below runs on every second step.
            if(balanceTimer > 1) {
                balanceTimer = 0;
            }

            var pos = transform.position;
            var forw = transform.forward;
            carController.steeringInput = 0;

            var spline = GetSpline();
            // Remote multiplayer cars that are not online follow the default spline from the
            // controller's own spline index.
            if(GameManager.Instance.Settings.IsMultiplayer && !multiplayerCar.IsOnline && !carController.IsLocal()) {
                spline = SceneReferences.Instance.DefaultSpline;
                lastSplineIndex = carController.lastSplineIndex;
            }

            if(balanceTimer == balanceTime || predictSplineIndex < 0) {
                lastSplineIndex = spline.GetClosestIndex(pos, lastSplineIndex, (int)(100 / spline.PointInterval));
                // Projects the car 11 physics steps ahead at its current velocity, e.g. 20 units/s
                // at a 0.02 s step gives 4.4 units.
                predictPosition = pos + carController.carRigidBody.velocity * Time.fixedDeltaTime * 11f;

                predictSplineIndex = spline.GetClosestIndex(predictPosition, lastSplineIndex, (int)(100 / spline.PointInterval));
            }

            // Look-ahead in spline points, e.g. a PointInterval of 3 gives ceil(3.33) = 4 points.
            int look = Mathf.CeilToInt(10 / spline.PointInterval);
            var targetPos = spline.GetPosition(predictSplineIndex + look, false);

            targetPoint = spline.GetPointWithIndex(spline.NextRealPoint(predictSplineIndex + look, 0), false);

            var lDir = targetPos - pos;
            // Horizontal perpendicular to the direction to the target, used to measure signed
            // sideways offset.
            var lN = new Vector3(-lDir.z, 0, lDir.x).normalized;

            // Halfway between the predicted position and a point 19 units along the car's facing.
            var prePosDot = Vector3.Lerp(predictPosition, pos + forw * 19f, 0.5f);
            var preDir = prePosDot - targetPos;
            var lateralOffset = Vector3.Dot(lN, preDir);
            var lateralDistance = Mathf.Abs(lateralOffset);


            var cars = GameManager.Instance.Cars;
            float avoidX = 0;

            var raceProg = carController.GetRaceProgress();
            for(int i = 0; i < cars.Count; i++) {
                var oCar = cars[i];
                if(oCar != carController) {
                    var raceProgDif = oCar.GetRaceProgress() - raceProg;

                    // Only cars ahead in race progress, by less than 20 default-spline intervals,
                    // are considered; they must also be within 15 units and more than 0.35 units
                    // in front.
                    if(raceProgDif > 0 && raceProgDif / SceneReferences.Instance.DefaultSpline.PointInterval < 20f) {

                        var oPos = oCar.transform.position;
                        var dif = oPos - pos;
                        var disSqr = dif.sqrMagnitude;

                        if(disSqr < 15 * 15) {
                            float aheadDistance = Vector3.Dot(forw, dif);

                            if(aheadDistance > 0.35) {
                                var otherLateralOffset = Vector3.Dot(lN, oPos - targetPos);
                                // Saturates at ±1 once the other car is 0.01 units off the target
                                // line; if several cars qualify, the last one in the list wins.
                                avoidX = Mathf.Clamp(otherLateralOffset * 100, -1, 1);
                            }
                        }
                    }
                }
            }

            var steer = 0.0f;
            if(lateralDistance > 0.001f) {

                if(Mathf.Abs(avoidX) > 0.01f) {
                    // Avoidance gets 85% weight and line-following 15%, e.g. avoidX 1 with offset
                    // 0.5 gives 0.85 + 0.105 = 0.955.
                    steer = avoidX * 0.85f + Mathf.Sign(lateralOffset) * lateralDistance * 1.4f * 0.15f;
                } else {
                    // Proportional gain of 1.4, e.g. an offset of 0.5 gives a steer of 0.7.
                    steer = Mathf.Sign(lateralOffset) * lateralDistance * 1.4f;
                }

                if(carController.IsBoosting()) {
                    // Scrubs speed every step in proportion to how far off line the car is. At a lateral
                    // distance of 0.5 without boost, the factor is 0.9925. At 1 or more it is 0.975 when
                    // boosting.
                    carController.carRigidBody.velocity = carController.carRigidBody.velocity * (0.975f + (1f - Mathf.Clamp01(lateralDistance)) * 0.025f);
                } else {
                    carController.carRigidBody.velocity = carController.carRigidBody.velocity * (0.985f + (1f - Mathf.Clamp01(lateralDistance)) * 0.015f);
                }

            } else {
                steer = 0;
            }

            if(steer > 0) {
                // Clamped to ±1 and scaled by looseSteering; at looseSteering 1 only 35% of the
                // steer is applied.
                carController.steeringInput = Mathf.Clamp01(steer) * (1f - difficultySettings.looseSteering * 0.65f);
            } else if(steer < 0) {
                carController.steeringInput = -Mathf.Clamp01(-steer) * (1f - difficultySettings.looseSteering * 0.65f);
            } else {
                carController.steeringInput = 0;
            }

            // During the ramp, a counter of 0.75 with an ignoreInputTime of 1.5 gives half the
            // computed steering.
            if(timeCounter <= ignoreInputTime) {
                if(timeCounter < 0) {
                    carController.steeringInput = 0;
                } else {
                    carController.steeringInput = Mathf.Lerp(0, carController.steeringInput, timeCounter / ignoreInputTime);
                }
            }

            // OnPlayerFinished turns boosting off for this car until Reset turns it on again.
            if(useBoosts) {
                HandleBoost();
            }

        }
    }

    public void HandleBoost() {
        botBoostTimer -= Time.fixedDeltaTime;
        // Boosting requires the car to be grounded, a boostUsage above 0.2, the controller's
        // permission and an expired cooldown.
        if(carController.IsGrounded() && difficultySettings.boostUsage > 0.2f && carController.CanBotBoost() && botBoostTimer <= 0) {
            var cars = GameManager.Instance.Cars;
            // The straightness angle limit runs from 18° at boostUsage 0 to 50° at 1; at 0.5 it is
            // 34°, and the cooldown is then between 4.5 and 6.5 s.
            var isStraight = IsStraight(Mathf.Lerp(18f, 50f, difficultySettings.boostUsage));
            if(isStraight) {
                carController.StartBoost();
                botBoostTimer = Random.Range(Mathf.Lerp(7f, 2f, difficultySettings.boostUsage), Mathf.Lerp(10f, 3f, difficultySettings.boostUsage));
            }


        }
    }

    Spline GetSpline() {
        if(useDefaultSpline) {
            return SceneReferences.Instance.DefaultSpline;
        } else {
            // For an out-of-range index, logs it, resets it to 0 and uses the default spline for
            // this call only.
            if(currentSpline >= AISplines.Length || currentSpline < 0) {
                Debug.LogError("Spline not valid on level " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ": " + currentSpline);
                currentSpline = 0;
                return SceneReferences.Instance.DefaultSpline;
            }
            return AISplines[currentSpline];
        }
    }

    bool IsStraight(float angleLimit) {
        var spline = GetSpline();

        // Looks 50 / PointInterval points ahead, wrapping once past the end of RealPoints.
        var lookAheadIndex = lastSplineIndex + (int)(50 / spline.PointInterval);
        if(lookAheadIndex >= spline.RealPoints.Count) {
            lookAheadIndex -= spline.RealPoints.Count;
        }

        var targetDir = spline.GetDirection(lookAheadIndex, false);
        // Copies z into y so that Vector2.Angle, which takes x and y, compares headings in the
        // horizontal plane.
        targetDir.y = targetDir.z;

        var carDir = transform.forward;
        carDir.y = carDir.z;

        float angle = Vector2.Angle(carDir, targetDir);
        if(angle >= angleLimit) {
            return false;
        }

        return true;
    }
}
