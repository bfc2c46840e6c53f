/*
 * Runs one wheel's suspension on a car rigidbody. Each physics step casts a ray down the car's up
 * axis from above the wheel, first through the precomputed mesh raycaster and then, where the
 * start lies in a property area, through a Unity physics raycast that wins if nearer. The hit
 * becomes compression, which drives a spring and damper force, tracks air time for a stiffer
 * landing, and places and spins the tire model. DoGhostTireUpdate does the same sensing with no
 * force.
 */
using System;

using UnityEngine;

public class TireController : MonoBehaviour
{
    public static int tireIDCounter = 0;

	public Transform tireModel;

	private float compression;

	public ContactData contact = new ContactData();

	public float suspensionDistance = 1f;
	public float forceMultiplier = 50f;
	public float tireSize = 0.4f;
	[Range(0f, 1f)]
	public float tireVisualPosition = 1f;

	[Range(0f, 1f)]
	public float minTirePosition = 0.3f;

	[Range(0f, 1f)]
	public float minTirePositionTilted = 0.3f;

	[Range(0f, 1f)]
	public float tireMenuPosition = 1f;

	public float tiltDir = 1f;

	// for custom suspension
	public AnimationCurve suspensionForce;
	private Vector3 force;

	// for bad road grounding
	public Rigidbody rigidbody;
	public LayerMask hitMask;
	private float airTime;

	// for suspension
	private float airTimeTimer;
	private bool airSuspension = false;

	public ArcadeCarController car;
	private int tireID;

	private Vector3 start;
	private Vector3 end;
	private int triangleCache = -1;

	private int balanceTimer = 0;
	private int balanceTime;

	private float raiseOffset;
	private float offset;

	private float rayLength;

	private RaycastPrecalc.RaycastPrecalculate precalc;
	private RaycastPrecalc.HitInfo myHitInfo = new RaycastPrecalc.HitInfo();

	/// <summary>
	/// Random.Range with int bounds returns 0 or 1, giving each tire a random phase for the
	/// skipping in FixedUpdate.
	/// </summary>
	private void Awake()
    {
		tireID = tireIDCounter;
		tireIDCounter++;
		if (GameManager.Instance != null)
		{
			contact.data = TrackProperties.Shared.GetTrackData((int)TrackType.Track);
		}
		balanceTimer = UnityEngine.Random.Range(0, 2);
	}
	private bool init = false;

	private Vector3 tireAngle = new Vector3(0, 0, 0);
	private Quaternion tireAngleQ = Quaternion.identity;
	private float turnAngle = 0f;
	private Vector3 tirePosition = Vector3.zero;
	private float oldY = 0;
	private Vector3 tempUp = Vector3.up;

	private void Start()
    {
		Init();
	}

	/// <summary>
	/// A hit a full suspensionDistance below the wheel gives compression 1 and a miss gives 1.3, so
	/// only misses and hits beyond 1.2 count as airborne.
	/// </summary>
	public bool IsGrounded()
    {
		return compression < 1.2f;
    }

	public TrackData GetTrackData()
    {
		return contact.data;
    }

	public void ResetTrackType()
    {
		if (contact.type == (int)TrackType.Ghost)
        {
			contact.type = (int)TrackProperties.Shared.defaultTrackType;
		}
    }

	public int GetTrackType()
    {
		return contact.type;
    }

	public void SetTightness(float factor)
    {
		forceMultiplier = 66 * factor;
	}

	public Vector3 GetNormal()
    {
		return this.contact.normal;
    }

	public float GetCompression()
    {
		return compression;
    }

	/// <summary>
	/// Compression 0 reads as fully compressed, so the tire counts as grounded until the next
	/// physics step.
	/// </summary>
	public void Reset()
    {
		contact.hit = false;
		contact.data = TrackProperties.Shared.GetTrackData((int)TrackProperties.Shared.defaultRoadType);
		contact.type = (int)TrackType.Track;
		compression = 0;
		airTime = 0;
        airSuspension = false;
		turnAngle = 0;
		tireAngle = new Vector3(0, turnAngle + (tiltDir * 90f), 360);
		tireModel.localRotation = Quaternion.Euler(tireAngle);
	}

	/// <summary>
	/// Guarded so Start and DoGhostTireUpdate can both call it. With suspensionDistance 1 the ray
	/// starts 0.5 above the wheel and is 1.82 long.
	/// </summary>
	public void Init()
    {
		if (init)
			return;
		turnAngle = 0;
		init = true;
		offset = 0.32f;
		raiseOffset = suspensionDistance * 0.5f;
		rayLength = suspensionDistance + raiseOffset + offset;
		precalc = RaycastPrecalc.RaycastPrecalculate.Instance;
		tireAngle = new Vector3(0, turnAngle + (tiltDir * 90f), 360);
		tireModel.localRotation = Quaternion.Euler(tireAngle);
	}

	public void FixedUpdate()
    {
		// While the car is hidden, balanceTimer flips between 0 and 1 and the step is skipped when
		// it equals balanceTime, which keeps its default 0 here, so hidden tires update every
		// other step.
		if(!car.IsVisible())
        {
			balanceTimer++;
			if (balanceTimer > 1)
				balanceTimer = 0;
			if (balanceTimer == balanceTime)
				return;
		}
		
		//  grounded check
		contact.hit = false;
		start = transform.position + (car.transformUp * raiseOffset);
		end = start - (car.transformUp * rayLength);
		if (precalc.RaycastFast(triangleCache, start, end, out myHitInfo))
		{
			contact.hit = true;
			contact.type = TrackProperties.Shared.GetTrackType(myHitInfo.triangleID);
			contact.data = TrackProperties.Shared.GetTrackData(contact.type);
			contact.point = myHitInfo.point;
			contact.normal = myHitInfo.normal;
			// Multiplying by rayLength puts this distance in the same units as the physics hit
			// distance it is compared with below.
			contact.distance = myHitInfo.distance * rayLength;
			triangleCache = myHitInfo.triangleID;
		}
		else
        {
			triangleCache = -1;
		}
		
		bool hasProp = precalc.HasProperty(start);
		if (hasProp)
		{
			Ray ray = new Ray(start, -car.transformUp);
			RaycastHit unityHit;
			if(Physics.Raycast(ray, out unityHit, rayLength, (int)hitMask))
            {
				if (!contact.hit || unityHit.distance < this.contact.distance)
				{
					contact.hit = true;
					TrackProperty prop = null;
					// A collider not registered in TrackProperty.All keeps the previous
					// contact.type, and only the data is refreshed from it.
					if (TrackProperty.All.ContainsKey(unityHit.collider.gameObject))
                    {
						prop = TrackProperty.All[unityHit.collider.gameObject];
					}
					if (prop != null)
						contact.type = (int)prop.type;
					contact.data = TrackProperties.Shared.GetTrackData(contact.type);
					contact.point = unityHit.point;
					contact.normal = unityHit.normal;
					contact.distance = unityHit.distance;
				}
			}
		}

		if(contact.hit)
        {
			// compress tire
			float dist = contact.distance - raiseOffset;
			compression = dist / suspensionDistance;
			ApplyCompressionForce();
		}
		else
        {
			compression = 1.3f;
        }

		if(!IsGrounded())
        {
			airTime += Time.deltaTime;
		}
		else
        {
            // Landing after more than 0.2 seconds airborne turns on airSuspension, which raises
            // the spring force for 0.4 seconds.
            if (airTime > 0.2f)
            {
                airSuspension = true;
                airTimeTimer = 0;
            }
            airTime = 0;
		}

		if (airSuspension)
		{
			airTimeTimer += Time.fixedDeltaTime;
			if (airTimeTimer > 0.4f)
			{
                airSuspension = false;
            }
		}

		if (car.IsVisible())
        {
			UpdateTireModel();
		}
	}

	public void UpdateForGarage()
    {
		float yPos = tireMenuPosition * suspensionDistance - tireSize;
		tireModel.localPosition = new Vector3(0, -yPos, 0);
	}

	public void SetTireTurnAngle(float angle, float lerpValue)
    {
		turnAngle = Mathf.Lerp(turnAngle, angle, lerpValue);
	}

	/// <summary>
	/// The model angle is mapped from 0..360 to -180..180, e.g. 350 becomes -10. When its sign is
	/// opposite to tiltDir, the lowest tire position moves toward minTirePositionTilted, fully at
	/// 17 degrees, but never below minTirePosition.
	/// </summary>
	public void UpdateTireModel()
    {
        float curMinTirePosition = this.minTirePosition;
        float angle = car.GetModelAngle();
		if (angle > 180f)
        {
			angle = -(360f - angle);
        }
        if ((angle > 0 && tiltDir < 0) || (angle < 0 && tiltDir > 0))
        {
            curMinTirePosition = Mathf.Lerp(minTirePosition, minTirePositionTilted, Mathf.Abs(angle) / 17f);
        }
        float miniTireClamp = Mathf.Max(minTirePosition, curMinTirePosition);
        tirePosition.y = -(Mathf.Clamp(compression, miniTireClamp, 1.0f) * suspensionDistance - tireSize);
        if (Mathf.Abs(tirePosition.y - oldY) > 0.01f)
        {
            oldY = tirePosition.y;
            tireModel.localPosition = tirePosition;
        }
        if (car.engineRunning)
			tireAngle.z += 30f;
		tireAngle.y = turnAngle + (tiltDir * 90f);
		tireModel.localRotation = Quaternion.Euler(tireAngle);
    }

	// for ghosts
	public void DoGhostTireUpdate()
    {
		Init();
		//  grounded check
		contact.hit = false;
		start = transform.position + (car.transformUp * raiseOffset);
		end = start - (car.transformUp * rayLength);
		if (precalc.RaycastFast(triangleCache, start, end, out myHitInfo))
		{
			contact.hit = true;
			contact.type = TrackProperties.Shared.GetTrackType(myHitInfo.triangleID);
			contact.data = TrackProperties.Shared.GetTrackData(contact.type);
			contact.point = myHitInfo.point;
			contact.normal = myHitInfo.normal;
			contact.distance = myHitInfo.distance * rayLength;
			triangleCache = myHitInfo.triangleID;
		}
		else
		{
			triangleCache = 0;
		}
		
		bool hasProp = precalc.HasProperty(start);
		if (hasProp)
		{
			Ray ray = new Ray(start, -car.transformUp);
			RaycastHit unityHit;
			if (Physics.Raycast(ray, out unityHit, rayLength, (int)hitMask))
			{
				if (!contact.hit || unityHit.distance < this.contact.distance)
				{
					contact.hit = true;
					TrackProperty prop = null;
					if (TrackProperty.All.ContainsKey(unityHit.collider.gameObject))
					{
						prop = TrackProperty.All[unityHit.collider.gameObject];
					}
					if (prop != null)
						contact.type = (int)prop.type;
					contact.data = TrackProperties.Shared.GetTrackData(contact.type);
					contact.point = unityHit.point;
					contact.normal = unityHit.normal;
					contact.distance = unityHit.distance;
				}
			}
		}

		if (contact.hit)
		{
			// compress tire
			float dist = contact.distance - raiseOffset;
			compression = dist / suspensionDistance;
		}
		else
		{
			compression = 1.3f;
		}
		
		UpdateTireModel();
	}

	/// <summary>
	/// GetTirePosition and SetTirePosition invert each other: setting x puts the model at height
	/// -(x + 1), which reads back as x.
	/// </summary>
	public float GetTirePosition()
    {
		return -tireModel.localPosition.y - 1;
    }

	public void SetTirePosition(float tirePos)
    {
		tireModel.localPosition = new Vector3(0, -(tirePos + 1), 0);
    }

	// custom suspension
	public void ApplyCompressionForce()
    {
		// With compression 0.5, forceMultiplier 50 and mass 100 the spring term is 2500; the
		// damper subtracts 1.55 times mass times the wheel point's speed along the car's up axis.
		float mass = rigidbody.mass;
		tempUp = car.transformUp;
        float force = (1f - compression) * forceMultiplier * mass;
		float dampFactor = Vector3.Dot(rigidbody.GetPointVelocity(contact.point), tempUp) * 1.55f * mass;
		if (airSuspension)
		{
			force *= 1.3f;
			dampFactor *= 1f;
		}
		if (car.boosting)
        {
			force *= 1.3f;
            dampFactor *= 1.15f;
        }
		// Below compression 0.7 both terms grow: at 0.35, xtraP is 0.5, so the spring is
		// multiplied by 1.75 and the damper by 2.5.
		if (compression < 0.7f)
        {
			float xtraP = (0.7f - compression) / 0.7f;
			force *= (1f + (xtraP * 1.5f));
			dampFactor *= (1f + (xtraP * 3f));
		}
        if (dampFactor > 0)
        {
            dampFactor *= 1.15f;
        }
        // An extra push along the surface normal, scaled by its upward part clamped to 0.5..1, is
        // added to the spring, and both act at the tire's transform position rather than the
        // contact point.
        float addForce = (Mathf.Clamp(contact.normal.y, 0.5f, 1.0f) * mass) * 3f;
		force -= dampFactor;
		this.force = tempUp * force;
		rigidbody.AddForceAtPosition(this.force + (contact.normal * addForce), transform.position);
    }
}
