/*
 * A singleton third-person race camera that follows a car's rigidbody. During WAITING and
 * STARTING, LateUpdate blends the camera from an intro offset to the follow pose. After that,
 * FixedUpdate drives Move, which leans the view toward the car's velocity and adds a decaying hit
 * shake fed by AddHitOffset. The child InterpolateController is switched on at the first follow
 * step. While the car sleeps, the camera glides in slowly and wakes the car once close, and car
 * resets and game resets restore state through subscribed events.
 */
using UnityEngine;
using System;
/**
 * 3rd person camera that rotates behind the car at the given offset. The camera always looks at a point forwardDistance in front of the car.
 */
public class CameraController : MonoBehaviour
{

    /// <summary>
    /// Assigned in Awake, so the most recently awakened camera wins.
    /// </summary>
    public static CameraController Instance;

    public Transform target; // target is the car
    public Vector3 offsetIntro = new Vector3(-56f, 75f, -20f);
    public Vector3 offset = new Vector3(-36f, 55f, -20f);

    /// <summary>
    /// hitOffset is the shake target that AddHitOffset accumulates, and hitOffsetLerp is the
    /// smoothed value applied to position and aim; Move decays both.
    /// </summary>
    private Vector3 hitOffset = Vector3.zero;
    private Vector3 hitOffsetLerp = Vector3.zero;
    private float forwardDistance = 6.5f; // camera focuses this far infront of target
    [NonSerialized]
    public ArcadeCarController car;
    private Rigidbody carRigidbody;
    InterpolateController interpController;
    Vector3 targetDir = Vector3.zero;
    public bool ghostFollow = false;
    void Awake()
    {
        Instance = this;
        interpController = GetComponentInChildren<InterpolateController>();
        // Interpolation stays off through the intro and is enabled by FixedUpdate at the first
        // follow step.
        interpController.interpolate = false;
        if (target != null)
        {
            this.carRigidbody = target.GetComponent<Rigidbody>();
            car = target.GetComponent<ArcadeCarController>();
        }
        Application.targetFrameRate = 60;
        // Both handlers are removed in OnDestroy; OnEnable doubles as the game-reset handler, so a
        // reset puts the camera back at the intro pose.
        ArcadeCarController.OnResetToRoad += OnCarReset;

        Race.OnResetGame += OnEnable;
    }

    void OnDestroy()
    {
        
        Race.OnResetGame -= OnEnable;
        ArcadeCarController.OnResetToRoad -= OnCarReset;
    }

    void OnCarReset(ArcadeCarController car)
    {
        if(car.transform == this.target)
        {
            hitOffset = Vector3.zero;
        }
    }

    /**
     * call this to interpolate the camera's movement from one position to another
     */
    private void Move(Transform target, float pos_t, float rot_t)
    {
        // carRigidbody is set only in Awake or SetTarget, so a target assigned any other way is
        // not followed here.
        if (target == null || carRigidbody == null)
        {
            return;
        }


        Vector3 velocity = carRigidbody.velocity;
        // With the engine off, the aim ignores velocity and follows the car's forward only.
        if (!car.EngineRunning())
        {
            velocity = Vector3.zero;
        }
        Vector3 dir = (target.forward + velocity).normalized;
        // The blend weight toward velocity reaches 1 at two thirds of max speed; for example, at
        // one third of max speed t = 0.5, so the aim sits halfway between plain forward and the
        // velocity-skewed direction.
        float t = Mathf.Clamp01(velocity.magnitude / car.GetMaxSpeed() * 1.5f);
        dir = Vector3.Lerp(target.forward, dir, t);
        // Halving the vertical part keeps slopes and jumps from tilting the view much.
        dir.y *= 0.5f;
        dir.Normalize();
        targetDir = Vector3.Slerp(targetDir, dir, pos_t);
        // Predicts the body one physics step ahead so the camera does not lag behind it.
        Vector3 carPos = carRigidbody.position + carRigidbody.velocity * Time.fixedDeltaTime;
        Vector3 targetPos = carPos + offset + dir * forwardDistance * 0.7f;
        Quaternion targetRot = Quaternion.LookRotation((carPos + dir * forwardDistance + hitOffsetLerp - transform.position).normalized);

        this.transform.position = Vector3.Lerp(this.transform.position, targetPos + hitOffsetLerp, pos_t);
        this.transform.rotation = Quaternion.Slerp(this.transform.rotation, targetRot, rot_t);

        // The applied offset chases the shake target at 0.6 of the step rate while the target
        // decays toward zero at 0.2, so a hit eases in and then fades out.
        hitOffsetLerp = Vector3.Lerp(hitOffsetLerp, hitOffset, pos_t * 0.6f);
        hitOffset = Vector3.Lerp(hitOffset, Vector3.zero, pos_t * 0.2f);
    }

    /// <summary>
    /// Mirrors Move's placement for any transform, without velocity lean or prediction.
    /// </summary>
    public Vector3 GetTargetPos(Transform t)
    {
        return t.position + offset + t.forward * forwardDistance * 0.7f;
    }

    public Quaternion GetTargetRot(Transform t)
    {
        // Includes the current hit shake, unlike the intro aim in LateUpdate.
        return Quaternion.LookRotation((t.position + t.forward * forwardDistance + hitOffsetLerp - transform.position).normalized);
    }

    public void AddHitOffset(Vector3 add)
    {
        this.hitOffset = this.hitOffset + add;
    }

    public void LateUpdate()
    {
        if (target == null)
        {
            return;
        }
        // In WAITING, t stays 0 and the camera sits at the intro offset; in STARTING, t rises to 1
        // as the countdown ends, e.g. StartDelay 3 with TimeLeft 1.5 gives t = 0.5.
        if (Race.Instance.RaceState == Race.State.STARTING || Race.Instance.RaceState == Race.State.WAITING)
        {
            float t = 0f;
            if (Race.Instance.RaceState == Race.State.STARTING)
            {
                t = 1f - Mathf.Clamp01(Race.Instance.TimeLeft() / Race.Instance.StartDelay);
            }

            //smoothly transition from initial position to follow
            Vector3 dir = target.forward.normalized;
            Vector3 targetPos = target.position + offset + dir * forwardDistance * 0.7f;
            // The position is rebuilt from the intro offset each frame rather than eased from the
            // last one, so it tracks the countdown exactly.
            this.transform.position = Vector3.Lerp(target.position + offsetIntro, targetPos, t);
            Quaternion targetRot = Quaternion.LookRotation((target.position + dir * forwardDistance - transform.position).normalized);
            this.transform.rotation = Quaternion.Slerp(this.transform.rotation, targetRot, t);
        }

    }

    public event System.Action onWakeUp;

    public void FixedUpdate()
    {
        if (target != null)
        {
            if (Race.Instance.RaceState == Race.State.STARTING || Race.Instance.RaceState == Race.State.WAITING)
            {
            }
            else
            {
                // Runs once when follow mode begins: the child controller is told to skip and then
                // interpolation is turned on.
                if (!interpController.interpolate)
                {
                    interpController.skip = true;
                    interpController.interpolate = true; // enable clamp after this
                }
                if (car != null && car.isSleeping)
                {
                    // A sleeping car gets a slow approach (3 per second instead of 9.5) with
                    // rotation frozen at rot_t 0; within 10 units of the rest spot, listeners fire
                    // and the car wakes.
                    float t = Time.fixedDeltaTime * 3f;
                    Move(target, t, 0.0f);
                    float dist = Vector3.Distance(target.position + offset, transform.position);
                    if (dist < 10f)
                    {
                        if (onWakeUp != null)
                        {
                            onWakeUp();
                        }
                        car.WakeUp();
                    }
                }
                else
                {
                    // Both rates scale with the step; for example, with a 0.02 s step each call
                    // closes 19% of the remaining gap.
                    float pos_t = (Time.fixedDeltaTime * 9.5f);
                    float rot_t = (Time.fixedDeltaTime * 9.5f);
                    this.Move(target, pos_t, rot_t);
                }
            }
        }
    }

    /// <summary>
    /// Keeps car, target and rigidbody in step, which Move needs.
    /// </summary>
    public void SetTarget(ArcadeCarController car)
    {
        this.car = car;
        this.target = car.transform;
        carRigidbody = target.GetComponent<Rigidbody>();
    }

    void OnEnable()
    {
        if (Race.Instance.RaceState != Race.State.STARTED)
        {
            // In multiplayer with no car yet, a new empty object at spawn slot 0's pose becomes
            // the target so the intro shot has something to frame.
            if (target == null && GameManager.GlobalSettings.IsMultiplayer)
            {
                int startPosition = GameManager.Instance.GetMultiplayerStartPosition(MyPlayer.Me);
                Vector3 pos = SceneReferences.Instance.GetSpawnPosition(0);
                Quaternion rot = SceneReferences.Instance.GetSpawnOrientation(0);
                GameObject created = new GameObject();
                created.transform.position = pos;
                created.transform.rotation = rot;
                target = created.transform;
            }

            // Puts the camera at the intro offset, aimed at the point forwardDistance ahead, which
            // LateUpdate then blends from.
            if (target != null)
            {
                Vector3 dir = target.forward.normalized;
                transform.position = target.position + offsetIntro;
                transform.LookAt(target.position + dir * forwardDistance);
            }
        }
    }
}
