/*
 * After all Update calls each frame, moves two marker transforms from the car's latest SyncData:
 * one to the received position and one to the positionTo target, both using rotationTo.
 */
using UnityEngine;

public class MultiplayerVisualization : MonoBehaviour
{
    public MultiplayerCar mpCar;
    public Transform latestMessagePos;
    public Transform extrapolatedPos;

    void Start ()
    {

    }

    void Update ()
    {

    }

    void LateUpdate()
    {
        SyncData latestMessage = mpCar.GetLatestMessage();
        latestMessagePos.position = latestMessage.position;
        latestMessagePos.rotation = latestMessage.rotationTo;

        extrapolatedPos.position = latestMessage.positionTo;
        extrapolatedPos.rotation = latestMessage.rotationTo;
    }
}
