/*
 * Synchronises a car's state over the network. It packs position, rotation, velocity, steering,
 * lap and status flags into a 17-byte buffer and reads the same layout back. A local car fills
 * writeMessage from its Rigidbody and controller, and GetWriteData serialises it. For a remote
 * car, DeserializeData stores the received state in latestMessage. FixedUpdate then predicts a
 * target from it and either blends the Rigidbody toward that target or snaps to the received
 * state. FixedUpdate also tracks how long a remote car has gone without data and flips IsOnline,
 * which CarInputController uses to hand the car to AI.
 */
using UnityEngine;

/// <summary>
/// Handles serialization for each car
/// Do not inherit from NetworkBehaviour -> this gets added/removed from car gameobjects (AI vs Player)
/// </summary>
public class MultiplayerCar : MonoBehaviour
{
    /// <summary>
    /// Packs a Vector3 into 6 bytes, 2 per axis, through CompressedFloat. Each axis must be scaled
    /// into [-1, 1] first, which is why the Relative/World helpers exist.
    /// </summary>
    public static class CompressedVector
    {
        /// <summary>
        /// Divisor for velocities, so any axis faster than 500 per second saturates when packed.
        /// </summary>
        static float speedRange = 500;

        public static byte[] GetBytes(Vector3 vec)
        {
            byte[] bytes = new byte[6];
            CompressedFloat.Serialize(vec.x, out bytes[0], out bytes[1]);
            CompressedFloat.Serialize(vec.y, out bytes[2], out bytes[3]);
            CompressedFloat.Serialize(vec.z, out bytes[4], out bytes[5]);
            return bytes;
        }

        public static Vector3 GetVector(byte[] bytes, ref int offset)
        {
            float x = CompressedFloat.DeSerialize(bytes, ref offset);
            float y = CompressedFloat.DeSerialize(bytes, ref offset);
            float z = CompressedFloat.DeSerialize(bytes, ref offset);

            return new Vector3(x, y, z);
        }

        public static Vector3 GetVector(object obj, ref int offset)
        {
            return GetVector((byte[])obj, ref offset);
        }

        public static byte[] Serialize(Vector3 vec)
        {
            return GetBytes(vec);
        }

        public static Vector3 DeSerialize(byte[] bytes, ref int offset)
        {
            return GetVector(bytes, ref offset);
        }

        public static Vector3 DeSerialize(object obj, ref int offset)
        {
            return DeSerialize((byte[]) obj, ref offset);
        }

        public static Vector3 GetRelativePosition(Vector3 pos)
        {
            if (SceneReferences.Instance.NetworkZone != null)
            {
                // Positions become local to NetworkZone and are doubled. A local coordinate of
                // 0.25 is packed as 0.5, and anything beyond ±0.5 local units is clamped.
                // GetWorldPosition undoes this with the halving.
                return SceneReferences.Instance.NetworkZone.InverseTransformPoint(pos) * 2;
            }

            return pos;
        }

        public static Vector3 GetWorldPosition(Vector3 pos)
        {
            if (SceneReferences.Instance.NetworkZone != null)
            {
                return SceneReferences.Instance.NetworkZone.TransformPoint(pos * 0.5f);
            }

            return pos;
        }

        /// <summary>
        /// Example: a velocity axis of 250 becomes 0.5, packs to 16383 and unpacks to about 249.99.
        /// </summary>
        public static Vector3 GetRelativeVelocity(Vector3 vel)
        {
            return vel / speedRange;
        }

        public static Vector3 GetWorldVelocity(Vector3 vel)
        {
            return vel * speedRange;
        }
    }

    /// <summary>
    /// Two-byte signed fixed point. The input is clamped to [-1, 1] and scaled by 32767, so 0.5
    /// becomes 16383 and reads back as 16383 / 32767, about 0.49998.
    /// </summary>
    public static class CompressedFloat
    {
        public static void Serialize(float val, out byte byte1, out byte byte2)
        {
            val = Mathf.Clamp(val, -1, 1);
            short to32768 = (short)(32767 * val);
            Utils.ShortToBytes(to32768, out byte1, out byte2);
        }

        public static float DeSerialize(byte[] bytes, ref int offset)
        {
            short to32768 = Utils.BytesToShort(bytes, ref offset);
            return to32768 / 32767f;
        }

        public static float DeSerialize(object obj, ref int offset)
        {
            return DeSerialize((byte[])obj, ref offset);
        }
    }

    /// <summary>
    /// One-byte form of the same scheme with scale 127. For example, 0.5 becomes 63 and reads back
    /// as about 0.496.
    /// </summary>
    public static class CompressedFloat8
    {
        public static byte Serialize(float val)
        {
            val = Mathf.Clamp(val, -1, 1);
            sbyte to128 = (sbyte)(127 * val);
            return (byte)to128;
        }

        public static float DeSerialize(byte[] bytes, ref int offset)
        {
            sbyte to128 = (sbyte)bytes[offset++];
            return to128 / 127f;
        }

        public static float DeSerialize(object obj, ref int offset)
        {
            return DeSerialize((byte[])obj, ref offset);
        }
    }

    /// <summary>
    /// Rotation is sent as Euler angles mapped from [0, 360) to [-1, 1) by /180 - 1. For example,
    /// 90° becomes -0.5 and decompresses back to 90°.
    /// </summary>
    public static class CompressedQuaternion
    {
        public static byte[] Serialize(Quaternion orientation)
        {
            Vector3 euler = orientation.eulerAngles;
            return CompressedVector.GetBytes(CompressEuler(euler));
        }

        public static Quaternion DeSerialize(byte[] bytes, ref int offset)
        {
            Vector3 euler = CompressedVector.GetVector(bytes, ref offset);
            return Quaternion.Euler(DeCompressEuler(euler));
        }

        public static Quaternion DeSerialize(object obj, ref int offset)
        {
            return DeSerialize((byte[]) obj, ref offset);
        }

        static Vector3 CompressEuler(Vector3 euler)
        {
            euler /= 180f;
            euler.x -= 1;
            euler.y -= 1;
            euler.z -= 1;

            return euler;
        }

        static Vector3 DeCompressEuler(Vector3 euler)
        {
            euler.x += 1;
            euler.y += 1;
            euler.z += 1;
            euler *= 180f;

            return euler;
        }
    }

    public PlayerNameController playerName;

    #region Rotation compression
    /// <summary>
    /// Packs three angles and two flags into one int. x, y and z each take 10 bits (bits 0–9, 10–19
    /// and 20–29) scaled by 1023/360, boost is bit 30 and drift is bit 31. For example, y = 180°
    /// gives (int)(0.5 × 1023) = 511, shifted to bit 10.
    /// </summary>
    public static int SerializeRotation(Vector3 eulerAngles, bool boost, bool drift)
    {
        int rotationData = 0;
        int x = Mathf.Clamp((int)((eulerAngles.x / 360f) * 1023f), 0, 1024);
        int y = Mathf.Clamp((int)((eulerAngles.y / 360f) * 1023f), 0, 1024);
        int z = Mathf.Clamp((int)((eulerAngles.z / 360f) * 1023f), 0, 1024);

        rotationData |= x << 0;
        rotationData |= y << 10;
        rotationData |= z << 20;
        rotationData |= (boost ? 1 : 0) << 30;
        rotationData |= (drift ? 1 : 0)<< 31;

        return rotationData;
    }

    /// <summary>
    /// Reads the layout written by SerializeRotation, shifting each field to the top of the int and
    /// back down.
    /// </summary>
    public static Vector3 DeserializeRotation(int rotationData, out bool boost, out bool drift)
    {
        Vector3 euler = new Vector3();
        int x = (rotationData << 22) >> 22;
        int y = (rotationData << 12) >> 22;
        int z = (rotationData << 2) >> 22;
        int boosting = (rotationData << 1) >> 31;
        int drifting = (rotationData << 0) >> 31;

        euler.x = (x / 1023f) * 360f;
        euler.y = (y / 1023f) * 360f;
        euler.z = (z / 1023f) * 360f;
        boost = boosting != 0;
        drift = drifting != 0;

        return euler;
    }
    #endregion

    /// <summary>
    /// Seconds since the last data from this car. DeserializeData and SendTestData reset it to
    /// zero; FixedUpdate advances it.
    /// </summary>
    public float offlineTimer { get; private set; }
    /// <summary>
    /// Largest value offlineTimer has reached so far.
    /// </summary>
    public float offlineTimerMax { get; private set; }

    private Rigidbody carRigidbody;
    private ArcadeCarController car;

    private Color nameColor = Color.white;
    /// <summary>
    /// Last received remote state, with the prediction targets that FixedUpdate steers the
    /// Rigidbody toward.
    /// </summary>
    private SyncData latestMessage = new SyncData();
    /// <summary>
    /// This car's own state, refreshed from the Rigidbody and controller before each send.
    /// </summary>
    private SyncData writeMessage = new SyncData();

    public float warpDistance = 25f;
    bool hasReceivedData;
    public bool IsOnline;
    public bool testMode;
    /// <summary>
    /// Seconds without data before a remote car is marked offline.
    /// </summary>
    float offlineTime = 3f;

    public void Awake()
    {
        carRigidbody = GetComponent<Rigidbody>();
        car = GetComponent<ArcadeCarController>();
        MultiplayerHelper.OnDisconnected += OnDisconnected;
    }

    private void OnDestroy()
    {
        MultiplayerHelper.OnDisconnected -= OnDisconnected;
    }

    private void OnDisconnected()
    {
        IsOnline = false;
    }

    /// <summary>
    /// Bit layout: 0 = sleeping, 1 = finished, 2 = steering right, 3 = steering left, 4–7 = lap.
    /// The byte cast keeps only laps 0–15. For example, lap 2, steering right, awake and not
    /// finished gives 32 | 4 = 36.
    /// </summary>
    private byte GetSteeringByte(float steering, bool sleeping, int lap)
    {
        int packed = 0;
        packed |= (lap << 4);

        if (steering > 0)
        {
            packed |= (1 << 2);
        }
        else if (steering < 0)
        {
            packed |= (1 << 3);
        }

        if (car.player.IsFinished)
        {
            packed |= (1 << 1);
        }

        if (sleeping)
        {
            packed |= (1 << 0);
        }

        return (byte)packed;
    }

    /// <summary>
    /// Reverses GetSteeringByte. Steering comes back as only -1, 0 or 1, since the byte keeps only
    /// the sign.
    /// </summary>
    private void GetSteering(byte data, out float steering, out bool sleeping, out bool finished, out int lap)
    {
        lap = (data >> 4);

        bool steeringAboveZero = (data & (1 << 2)) != 0;
        bool steeringBelowZero = (data & (1 << 3)) != 0;

        if (steeringAboveZero)
        {
            steering = 1;
        }
        else if (steeringBelowZero)
        {
            steering = -1;
        }
        else
        {
            steering = 0;
        }

        finished = (data & (1 << 1)) != 0;
        sleeping = (data & (1 << 0)) != 0;
    }

    /// <summary>
    /// Reused send buffer of 6 + 4 + 6 + 1 bytes. Every GetWriteData call returns this same array,
    /// overwriting the previous contents.
    /// </summary>
    byte[] carData = new byte[17];

    /// <summary>
    /// Captures the current state and writes it as position (6 bytes), rotation int (4), velocity
    /// (6) and steering byte (1). DeserializeData reads the same order.
    /// </summary>
    public byte[] GetWriteData()
    {
        UpdateWriteMessage();

        byte[] positionBytes = CompressedVector.Serialize(CompressedVector.GetRelativePosition(writeMessage.position));
        byte[] rotationBytes = Utils.IntToBytes(SerializeRotation(writeMessage.rotation.eulerAngles, writeMessage.boosting, writeMessage.drifting));
        byte[] velocityBytes = CompressedVector.Serialize(CompressedVector.GetRelativeVelocity(writeMessage.velocity));
        byte steeringByte = GetSteeringByte(writeMessage.steerInput, writeMessage.sleeping, car.lapCheck.CurrentLap);

        int offset = 0;

        for (int i = 0; i < 6; i++)
        {
            carData[offset++] = positionBytes[i];
        }

        for (int i = 0; i < 4; i++)
        {
            carData[offset++] = rotationBytes[i];
        }

        for (int i = 0; i < 6; i++)
        {
            carData[offset++] = velocityBytes[i];
        }

        carData[offset++] = steeringByte;

        return carData;
    }

    public SyncData GetLatestMessage()
    {
        return latestMessage;
    }

    /// <summary>
    /// Feeds full-precision state directly, skipping byte packing, and runs ApplyPrediction right
    /// away.
    /// </summary>
    public void SendTestData(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, float steering, double timeStamp)
    {
        IsOnline = true;
        offlineTimer = 0f;

        latestMessage.used = false;
        latestMessage.position = position;
        latestMessage.rotation = rotation;
        latestMessage.velocity = velocity;
        latestMessage.angularVelocity = angularVelocity;
        latestMessage.steerInput = steering;
        latestMessage.timeStamp = timeStamp;

        hasReceivedData = true;

        ApplyPrediction();
    }

    /// <summary>
    /// Parses one 17-byte car record starting at offset. It marks the car online, overwrites
    /// latestMessage with world-space values and applies the received lap and finished flag to the
    /// car.
    /// </summary>
    public void DeserializeData(byte[] carData, double timestamp, int offset = 0)
    {
        IsOnline = true;
        offlineTimer = 0f;

        int arrOffset = offset;

        byte[] positionBytes = new byte[6];

        for (int i = 0; i < 6; i++)
        {
            positionBytes[i] = carData[arrOffset++];
        }

        byte[] rotationBytes = new byte[4];

        for (int i = 0; i < 4; i++)
        {
            rotationBytes[i] = carData[arrOffset++];
        }

        byte[] velocityBytes = new byte[6];

        for (int i = 0; i < 6; i++)
        {
            velocityBytes[i] = carData[arrOffset++];
        }

        byte steeringByte = carData[arrOffset++];

        float timeAgo = (float)(timestamp - latestMessage.timeStamp);

        int readOffset = 0;

        // positionTo starts at the received position; SimplePrediction later moves it forward.
        latestMessage.positionTo = latestMessage.position = CompressedVector.GetWorldPosition(CompressedVector.DeSerialize(positionBytes, ref readOffset));

        readOffset = 0;
        int rotationInt = Utils.BytesToInt(rotationBytes, ref readOffset);
        Vector3 rotDat = DeserializeRotation(rotationInt, out latestMessage.boosting, out latestMessage.drifting);
        readOffset = 0;
        latestMessage.rotation = latestMessage.rotationTo = Quaternion.Euler(rotDat);

        latestMessage.velocity = CompressedVector.GetWorldVelocity(CompressedVector.DeSerialize(velocityBytes, ref readOffset));
        readOffset = 0;

        int lap;
        GetSteering(steeringByte, out latestMessage.steerInput, out latestMessage.sleeping, out car.player.IsFinished, out lap);
        car.lapCheck.SetLap(lap);

        latestMessage.timeStamp = timestamp;
        // Delay between server time and the message timestamp, kept between 0 and six physics
        // steps.
        latestMessage.networkDelay = Mathf.Clamp((float)(MultiplayerHelper.ServerTime - (decimal)timestamp), 0, Time.fixedDeltaTime * 6f);

        hasReceivedData = true;

        latestMessage.used = false;
    }

    /// <summary>
    /// Target position is the received position advanced by a velocity that has half of the
    /// along-forward acceleration added and its horizontal part capped at the car's max speed.
    /// Elapsed time is capped at eight physics steps, and delayScalar expresses it as 0–1 of that
    /// cap.
    /// </summary>
    private void ApplyPrediction()
    {
        float timeAgo = (float)(MultiplayerHelper.ServerTime - (decimal)latestMessage.timeStamp);

        if (testMode)
        {
            timeAgo = (float)(Time.fixedTime - latestMessage.timeStamp);
        }

        timeAgo = Mathf.Clamp(timeAgo, 0, Time.fixedDeltaTime * 8f);

        latestMessage.delayScalar = timeAgo / (Time.fixedDeltaTime * 8f);

        float timeToReachFullAcceleration = 1f / latestMessage.angularVelocity.magnitude;
        Vector3 axisOfRotation = (latestMessage.angularVelocity / timeToReachFullAcceleration).normalized;

        Quaternion deltaRotation = Quaternion.AngleAxis(timeToReachFullAcceleration, axisOfRotation);

        Vector3 predictedVelocity = latestMessage.velocity;
        Vector3 forward = latestMessage.rotation * Vector3.forward;

        predictedVelocity += (forward * latestMessage.acceleration) * timeAgo * 0.5f;

        Vector3 justForward = predictedVelocity;
        justForward.y = 0;

        if (justForward.magnitude > car.GetMaxSpeedLimit())
        {
            justForward = justForward.normalized * car.GetMaxSpeedLimit();
        }

        // Only x and z take the capped values, so vertical speed such as falling is kept
        // unchanged.
        predictedVelocity.x = justForward.x;
        predictedVelocity.z = justForward.z;

        latestMessage.positionTo = latestMessage.position + predictedVelocity * timeAgo ;

        Quaternion predictedRotation = Quaternion.Euler(latestMessage.angularVelocity * timeAgo * 0.5f);
        latestMessage.rotationTo = predictedRotation * latestMessage.rotation;

        latestMessage.positionFrom = transform.position;
        latestMessage.rotationFrom = transform.rotation;
    }

    /// <summary>
    /// Moves positionTo forward by half the received velocity times the elapsed time, capped at 0.5
    /// s. For example, at 20 per second with 0.2 s elapsed, the target moves 2 units ahead.
    /// </summary>
    private void SimplePrediction()
    {
        float elapsed = (float)(MultiplayerHelper.ServerTime - (decimal)latestMessage.timeStamp) + latestMessage.networkDelay;

        elapsed = Mathf.Clamp(elapsed, 0, .5f);

        latestMessage.positionTo = latestMessage.position + latestMessage.velocity * elapsed * 0.5f;
    }

    private void SyncVelocity()
    {
        carRigidbody.velocity = latestMessage.velocity;
        carRigidbody.angularVelocity = latestMessage.angularVelocity;
    }

    float startTimer;
    public bool UseLocalData { get; private set; }

    public void UpdateWriteMessage()
    {
        writeMessage.position = transform.position;
        writeMessage.rotation = transform.rotation;

        writeMessage.velocity = carRigidbody.velocity;
        writeMessage.angularVelocity = carRigidbody.angularVelocity;
        writeMessage.steerInput = car.steeringInput;
        writeMessage.boosting = car.boosting;
        writeMessage.drifting = car.IsDrifting();
        writeMessage.acceleration = car.GetAcceleration();
        writeMessage.sleeping = car.isSleeping;
    }

    /// <summary>
    /// Does nothing outside multiplayer. In the first second after the race starts, it only
    /// refreshes writeMessage and returns, leaving offline tracking and remote syncing off.
    /// </summary>
    public void FixedUpdate()
    {
        if (!GameManager.Instance.Settings.IsMultiplayer)
        {
            return;
        }

        UpdateWriteMessage();

        if (Race.Instance.RaceState == Race.State.STARTED)
        {
            startTimer += Time.fixedDeltaTime;
        }

        UseLocalData = startTimer > 1f ? false : true;

        if (UseLocalData == true)
        {
            return;
        }

        offlineTimer += Time.fixedDeltaTime;

        if (offlineTimer > offlineTimerMax)
        {
            offlineTimerMax = offlineTimer;
        }

        // A local car never times out. A remote car turns offline after offlineTime seconds
        // without DeserializeData or SendTestData.
        if (car.IsLocal())
        {
            IsOnline = true;
            offlineTimer = 0;
        }
        else
        {
            if (offlineTimer >= offlineTime)
            {
                IsOnline = false;
            }
        }

        if (hasReceivedData && !car.IsLocal() && IsOnline)
        {
            if (latestMessage.sleeping)
            {
                car.Sleep();
            }
            else
            {
                car.WakeUp();
                SimplePrediction();
                SyncVelocity();
                UpdateAdditional();
                float dist = Vector3.Distance(carRigidbody.position, latestMessage.positionTo);

                // Small gaps are blended out; at warpDistance or more, the car snaps to the
                // received state.
                if (dist < warpDistance)
                {
                    DoPositionalUpdate(dist);
                }
                else
                {
                    DoWarp();
                }
            }
        }
    }

    /// <summary>
    /// Applies the received drift and boost each step, and steering only while the engine runs. The
    /// stored steering then decays by 0.03 per step, so a value of 1 with no new data reaches 0
    /// after about 34 steps.
    /// </summary>
    public void UpdateAdditional()
    {
        car.SetDrift(latestMessage.drifting);
        car.SetBoost(latestMessage.boosting);

        if (car.EngineRunning())
        {
            car.steeringInput = latestMessage.steerInput;
        }

        //lerp to 0
        latestMessage.steerInput = Mathf.MoveTowards(latestMessage.steerInput, 0, 0.03f);
    }

    public void DoPositionalUpdate(float dist)
    {
        // Blend speed rises with distance. At dist 5 and warpDistance 25, posLerp is 0.5 + 0.6 =
        // 1.1, so with a 0.02 s step the car covers 2.2% of the gap.
        float posLerp = Mathf.Clamp(0.5f + 3f * (dist / warpDistance), 0.5f, 3f);
        Vector3 posFrom = transform.position;
        Vector3 posTo = latestMessage.positionTo;
        Vector3 predictedPos = Vector3.Lerp(posFrom, posTo, posLerp * Time.fixedDeltaTime);
        carRigidbody.MovePosition(predictedPos);

        float rotationStrength = Quaternion.Angle(transform.rotation, latestMessage.rotationTo);
        // Rotation rate per second equals the angle in degrees, kept between 0.2 and 3. A 1° error
        // gives 1, and anything above 3° gives 3.
        float rotationLerp = Mathf.Clamp01(Mathf.Abs(rotationStrength) / 10) * 10;
        rotationLerp = Mathf.Clamp(rotationLerp, 0.2f, 3);

        Quaternion predictedRotation = Quaternion.Slerp(transform.rotation, latestMessage.rotationTo, Time.fixedDeltaTime * rotationLerp);
        carRigidbody.MoveRotation(predictedRotation);
    }

    /// <summary>
    /// Snaps to the received position and rotation, not to the predicted positionTo, and copies
    /// both velocities.
    /// </summary>
    public void DoWarp()
    {
        transform.position = latestMessage.position;
        transform.rotation = latestMessage.rotation;
        carRigidbody.velocity = latestMessage.velocity;
        carRigidbody.angularVelocity = latestMessage.angularVelocity;
    }
}
