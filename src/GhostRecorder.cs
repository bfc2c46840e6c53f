/*
 * Records or replays a car's lap as a ghost. In Record mode, once the race starts, it samples the
 * rigidbody's position and rotation plus the boost and drift flags: every physics step, or one in
 * four during cups. GetBytes packs those samples. LoadData on another car unpacks them, switches
 * that car to Playback and drives its rigidbody by interpolating between samples in FixedUpdate.
 * Race start, player-finish and reset events, subscribed in Awake and removed in OnDestroy, set
 * the started and finished flags and timers that both modes rely on. When playback runs out of
 * samples, the ghost is switched to AI and fades out in LateUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GhostRecorder : MonoBehaviour
{
	public enum GhostMode
	{
		None,
		Record,
		Playback
	}

	public class Position
	{
		public Vector3 pos;

		public Quaternion rot;

		public bool boost;

		public bool drift;
	}

	public GhostMode mode;

	public List<Position> positionData { get; private set; }

	private bool started;

	private float alphaMultiplier = 0.3f;

	/// <summary>
	/// A negative value means the seconds between stored samples have not been set yet.
	/// </summary>
	private float frameTime = -1f;

	private ArcadeCarController car;

	private bool finished;

	public bool viewOnly;

	private float raceTimer;

	/// <summary>
	/// skipCount is the number of physics steps skipped between two samples, and skipCounter counts
	/// them.
	/// </summary>
	private int skipCount;

	private int skipCounter;

	private float crownGhostTimer;

	/// <summary>
	/// In cups, this is how many seconds the player must lead before the playback ghost starts to
	/// appear.
	/// </summary>
	private float crownGhostShowTime = 13f;

	private bool crownGhostEnabled;

	private float finishFade = 1f;

	private float debugTimer;

	private void Awake()
	{
		if (frameTime < 0f)
		{
			if (GameManager.currentCupTrack != null)
			{
				// In cups one sample is kept per four physics steps, matching skipCount 3. At a
				// fixedDeltaTime of 0.02 that is 0.08 seconds apart.
				frameTime = Time.fixedDeltaTime * 4f;
				skipCount = 3;
			}
			else
			{
				skipCount = 0;
				frameTime = Time.fixedDeltaTime;
			}
		}
		positionData = new List<Position>();
		car = GetComponent<ArcadeCarController>();
		Race.OnRaceStart += OnRaceStart;
		Race.OnPlayerFinished += OnPlayerFinished;
		Race.OnResetGame += OnRaceReset;
		SkinAtlasRenderer.OnUpdateUVs += OnUpdateUV;
	}

	private void Start()
	{
		// Only the player's own car switches itself to Record, and only in time trials or cups. A
		// mode already set, such as Playback, is left alone.
		if (mode == GhostMode.None && car == GameManager.Instance.PlayerCar && (GameManager.Instance.Settings.raceType == GameManager.RaceType.TIMETRIAL || GameManager.currentCupTrack != null))
		{
			mode = GhostMode.Record;
		}
	}

	public float GetFrameTime()
	{
		return frameTime;
	}

	private void LateUpdate()
	{
		if (viewOnly || GameManager.Instance.PlayerCar == null || mode != GhostMode.Playback || car == null)
		{
			return;
		}
		// Fade grows with distance from the player: the ghost is invisible on top of the player
		// and full at 20 units. At 10 units the fade is 0.5.
		float distanceFade = Mathf.Clamp01((car.transform.position - GameManager.Instance.PlayerCar.transform.position).magnitude / 20f);
		float crownFade = 1f;
		if (GameManager.currentCupTrack != null)
		{
			// Lead time builds up only while the player is first. At 13 seconds the ghost unlocks
			// and fades in over 3 seconds, so a 14.5-second lead gives 0.5. Once unlocked, it
			// stays at full crown fade even if the lead is lost.
			if (started && GameManager.Instance.GetPosition(GameManager.Instance.PlayerCar) == 1)
			{
				crownGhostTimer += Time.deltaTime;
				if (crownGhostTimer >= crownGhostShowTime)
				{
					crownGhostEnabled = true;
					crownFade = Mathf.Clamp01((crownGhostTimer - crownGhostShowTime) / 3f);
				}
				else
				{
					crownFade = 0f;
				}
			}
			else if (!crownGhostEnabled)
			{
				crownFade = 0f;
			}
		}
		if (!finished)
		{
			car.SetAlpha(distanceFade * crownFade);
			return;
		}
		// After playback ends, finishFade drops by one per second from 1.
		finishFade -= Time.deltaTime;
		car.SetAlpha(distanceFade * finishFade);
	}

	private void OnDestroy()
	{
		Race.OnRaceStart -= OnRaceStart;
		Race.OnPlayerFinished -= OnPlayerFinished;
		Race.OnResetGame -= OnRaceReset;
		SkinAtlasRenderer.OnUpdateUVs -= OnUpdateUV;
	}

	public void OnUpdateUV()
	{
		car.InitMaterials();
	}

	public void OnRaceStart()
	{
		started = true;
		raceTimer = 0f;
		if (mode == GhostMode.Record)
		{
			// Each recorded attempt starts from an empty sample list.
			positionData.Clear();
		}
		else if (mode == GhostMode.Playback)
		{
			car.StartCar();
		}
	}

	private void OnRaceReset()
	{
		Debug.Log("ghost: on race reset");
		crownGhostTimer = 0f;
		crownGhostEnabled = false;
		debugTimer = 0f;
		started = false;
		finished = false;
		raceTimer = 0f;
		if (mode == GhostMode.Playback)
		{
			// The playback ghost goes back to spawn slot 0 with gravity off, so only the recorded
			// samples move it.
			Vector3 spawnPosition = SceneReferences.Instance.GetSpawnPosition(0);
			Quaternion spawnOrientation = SceneReferences.Instance.GetSpawnOrientation(0);
			transform.position = spawnPosition;
			transform.rotation = spawnOrientation;
			car.Reset();
			car.SetCarPositionRaycast(transform.position);
			car.carRigidBody.useGravity = false;
		}
	}

	/// <summary>
	/// Walks the whole child hierarchy. It moves only objects on the player layer onto the ghost
	/// layer and leaves the others as they are.
	/// </summary>
	private void SetLayer(GameObject go)
	{
		if (go.layer == LayerHelper.playerLayer)
		{
			go.layer = LayerHelper.ghostLayer;
		}
		foreach (Transform item in go.transform)
		{
			SetLayer(item.gameObject);
		}
	}

	public void LoadData(byte[] ghostData, float fixedFrameTime)
	{
		frameTime = fixedFrameTime;
		gameObject.name = "Ghost";
		// At least the 4-byte sample count header must be present.
		if (ghostData != null && ghostData.Length >= 4)
		{
			int byteOffset = 0;
			positionData = GetPositions(ghostData, ref byteOffset);
			if (positionData.Count > 0)
			{
				// The logged length is the sample count times the seconds per sample.
				Debug.Log("loaded ghost: dt: " + fixedFrameTime + " count: " + positionData.Count + " length: " + positionData.Count * fixedFrameTime);
				mode = GhostMode.Playback;
				SetLayer(gameObject);
				car.input.enabled = false;
				car.InitMaterials();
				// Poses the car on the first sample before the race starts.
				UpdateGhost(0, 0f);
				return;
			}
			Debug.LogError("Position data count: " + positionData.Count);
		}
		else
		{
			Debug.LogError("ghostdata is null or length is less than 4");
		}
	}

	private void OnPlayerFinished(ArcadeCarController car, float totalTime)
	{
		if (this.car == car)
		{
			Debug.Log("ghost: on player finished");
			Debug.Log("<color=red>totalTime: " + totalTime + "</color>");
			Debug.Log("<color=green>ghost time: " + debugTimer + "</color>");
			Debug.Log("<color=white>ghost time (from data): " + positionData.Count * Time.fixedDeltaTime + "</color>");
			started = false;
		}
	}

	private void OnGhostFinished()
	{
		Debug.Log("on ghost finished");
		finished = true;
		finishFade = 1f;
		car.input.enabled = true;
		car.SwitchToAI();
		car.interpolateRoot.GetComponent<InterpolateController>().enabled = true;
		// Tires are re-enabled only when the global Ghosts setting is null. In ghost view mode,
		// the main menu scene loads 2 seconds later.
		if (GameManager.GlobalSettings.Ghosts == null)
		{
			for (int i = 0; i < car.tires.Count; i++)
			{
				car.tires[i].enabled = true;
			}
			if (GameManager.Instance.Settings.GhostViewMode)
			{
				Invoke("BackToMenu", 2f);
			}
		}
	}

	private void BackToMenu()
	{
		SceneManager.LoadScene(Singleton.mainmenuScene);
	}

	public void UpdateGhost(int index, float t)
	{
		Position position = positionData[index];
		Position nextPosition = positionData[index + 1];
		car.carRigidBody.position = Vector3.Lerp(position.pos, nextPosition.pos, t);
		car.carRigidBody.rotation = Quaternion.Slerp(position.rot, nextPosition.rot, t);
		// Velocity is the step between the two samples divided by the time between them. For
		// example, 1.6 units over 0.08 seconds gives 20 units per second.
		car.carRigidBody.velocity = (nextPosition.pos - position.pos) / frameTime;
		if (car.IsVisible() && !car.IsAlphaHidden())
		{
			// Tire visuals are updated only for a visible, non-faded car, and only for the first
			// four tires.
			for (int i = 0; i < 4; i++)
			{
				car.tires[i].DoGhostTireUpdate();
			}
		}
		// Boost and drift come from the earlier sample of the pair and are not blended.
		car.SetBoost(position.boost);
		car.SetDrift(position.drift);
	}

	private void FixedUpdate()
	{
		if (mode == GhostMode.None)
		{
			return;
		}
		if (started && !finished && mode == GhostMode.Playback)
		{
			raceTimer += Time.fixedDeltaTime;
			// Sample pair and blend factor: with raceTimer 0.25 and frameTime 0.08, index is 3 and
			// t = (0.25 - 0.24) / 0.08 = 0.125.
			int index = (int)(raceTimer / frameTime);
			float t = (raceTimer - index * frameTime) / frameTime;
			// Interpolation needs a sample after index. Once that is past the end of a non-empty
			// list, playback finishes.
			if (positionData.Count > index + 1)
			{
				UpdateGhost(index, t);
			}
			else if (positionData.Count > 0)
			{
				OnGhostFinished();
			}
		}
		if (started && !finished && mode == GhostMode.Record)
		{
			debugTimer += Time.fixedDeltaTime;
			// One sample is stored per skipCount+1 steps. With skipCount 3 the counter runs 0, 1,
			// 2, 3, and the fourth step records and resets it. With skipCount 0, every step
			// records.
			if (skipCounter >= skipCount)
			{
				skipCounter = 0;
				Position position = new Position();
				position.pos = car.carRigidBody.position;
				position.rot = car.carRigidBody.rotation;
				position.boost = car.IsBoosting();
				position.drift = car.IsDrifting();
				positionData.Add(position);
			}
			else
			{
				skipCounter++;
			}
		}
	}

	public byte[] GetBytes()
	{
		List<byte> list = new List<byte>();
		// Layout: an int32 sample count, then for each sample a compressed position relative to
		// the track and a 4-byte int packing the Euler rotation with the boost and drift flags.
		list.AddRange(BitConverter.GetBytes(positionData.Count));
		foreach (Position positionDatum in positionData)
		{
			list.AddRange(MultiplayerCar.CompressedVector.Serialize(MultiplayerCar.CompressedVector.GetRelativePosition(positionDatum.pos)));
			list.AddRange(Utils.IntToBytes(MultiplayerCar.SerializeRotation(positionDatum.rot.eulerAngles, positionDatum.boost, positionDatum.drift)));
		}
		return list.ToArray();
	}

	public static List<Position> GetPositions(byte[] bytes, ref int byteOffset)
	{
		List<Position> list = new List<Position>();
		// byteOffset advances in place, so the caller can keep reading bytes after the ghost
		// block.
		int count = BitConverter.ToInt32(bytes, byteOffset);
		byteOffset += 4;
		for (int i = 0; i < count; i++)
		{
			Position position = new Position();
			position.pos = MultiplayerCar.CompressedVector.GetWorldPosition(MultiplayerCar.CompressedVector.DeSerialize(bytes, ref byteOffset));
			int packedRotation = Utils.BytesToInt(bytes, ref byteOffset);
			position.rot = Quaternion.Euler(MultiplayerCar.DeserializeRotation(packedRotation, out position.boost, out position.drift));
			list.Add(position);
		}
		return list;
	}

	/// <summary>
	/// Reads one 4-byte float at i and moves i past it.
	/// </summary>
	public static float DeSerializeFloat(byte[] bytes, ref int i)
	{
		float result = BitConverter.ToSingle(bytes, i);
		i += 4;
		return result;
	}

	/// <summary>
	/// Reads three consecutive floats, 12 bytes, as x, y, z.
	/// </summary>
	public static Vector3 DeSerializeVector(byte[] bytes, ref int i)
	{
		float x = DeSerializeFloat(bytes, ref i);
		float y = DeSerializeFloat(bytes, ref i);
		float z = DeSerializeFloat(bytes, ref i);
		return new Vector3(x, y, z);
	}

	/// <summary>
	/// Reads four consecutive floats, 16 bytes, as x, y, z, w.
	/// </summary>
	public static Vector4 DeSerializeVector4(byte[] bytes, ref int i)
	{
		float x = DeSerializeFloat(bytes, ref i);
		float y = DeSerializeFloat(bytes, ref i);
		float z = DeSerializeFloat(bytes, ref i);
		float w = DeSerializeFloat(bytes, ref i);
		return new Vector4(x, y, z, w);
	}

	/// <summary>
	/// Reads four consecutive floats as the raw x, y, z, w quaternion components, in that order.
	/// </summary>
	public static Quaternion DeSerializeQuaternion(byte[] bytes, ref int i)
	{
		float x = DeSerializeFloat(bytes, ref i);
		float y = DeSerializeFloat(bytes, ref i);
		float z = DeSerializeFloat(bytes, ref i);
		float w = DeSerializeFloat(bytes, ref i);
		return new Quaternion(x, y, z, w);
	}
}
