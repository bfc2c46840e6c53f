/*
 * Holds the camera origin and look target for the normal garage view and the paint view.
 */
using UnityEngine;

public class GarageCameraPositions : MonoBehaviour {
    public Transform normalPosition;
    public Transform normalTarget;

    public Transform paintPosition;
    public Transform paintTarget;
    
    void Start () {
    
    }
    
    void Update () {
    
    }
}
