/*
 * Fakes a networked car feed on one machine. At a fixed rate it copies the target car's rigidbody
 * state and steering into a queue. Each snapshot is passed to the MultiplayerCar only once it is
 * sendDelay seconds old, which imitates network latency. Sending and releasing both happen inside
 * the same FixedUpdate pass.
 */
using UnityEngine;
using System.Collections.Generic;

public class MultiplayerSimulator : MonoBehaviour
{
    public struct Message
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angVel;
        public float steering;
        public double timeStamp;
    }

    public Transform targetCar;

    private int sendFPS = 10;
    private double sendDelay = 0.1;

    private int sendFrame = 3;

    public MultiplayerCar multiplayerCar;

    int currentFrame = 0;

    float sendTimer = 0;
    double timer = 0;

    public List<Message> messages = new List<Message>();

    void Start ()
    {

    }

    /// <summary>
    /// Maps steering to a byte code: 0 when it is exactly zero, 1 when positive and 2 when
    /// negative.
    /// </summary>
    byte GetSteeringByte(float steering)
    {
        byte b = 0;
        if (steering != 0)
        {
            if (steering > 0)
            {
                b = 1;
            }
            else
            {
                b = 2;
            }
        }
        return b;
    }

    void FixedUpdate ()
    {
        timer += Time.fixedDeltaTime;
        currentFrame++;

        sendTimer += Time.fixedDeltaTime;
        // Sends sendFPS times per second. For example, with a 0.02 s fixed step, sendTimer reaches
        // 0.1 after five steps. Resetting to zero instead of subtracting the interval drops any
        // overshoot.
        if (sendTimer >= 1f / sendFPS)
        {
            Debug.Log("fixed time: " + Time.fixedTime);
            sendTimer = 0;
            Rigidbody rb = targetCar.GetComponentInChildren<ArcadeCarController>().carRigidBody;

            var msg = new Message();
            msg.position = rb.position;
            msg.rotation = rb.rotation;
            msg.velocity = rb.velocity;
            msg.angVel = rb.angularVelocity;
            msg.steering = targetCar.GetComponentInChildren<ArcadeCarController>().steeringInput;
            msg.timeStamp = Time.fixedTime;
            messages.Add(msg);
        }

        var toRemove = new List<int>();
        toRemove.Clear();
        for (int i = 0; i < messages.Count; i++)
        {
            // A snapshot taken in this same step is not yet old enough, so it is held for at least
            // sendDelay.
            if (Time.fixedTime >= messages[i].timeStamp + sendDelay)
            {
                var msg = messages[i];
                multiplayerCar.SendTestData(msg.position, msg.rotation, msg.velocity, msg.angVel, msg.steering, msg.timeStamp);
                toRemove.Add(i);
            }
        }

        // Removing from the highest stored index down keeps the lower stored indices valid.
        for (int i = toRemove.Count - 1; i >= 0; i--)
            messages.RemoveAt(toRemove[i]);
    }
}
