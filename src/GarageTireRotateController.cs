/*
 * Spins rotateRoot about its local z axis in proportion to how far this object moved along its own
 * forward axis since the last frame, so the wheel appears to roll.
 */
using UnityEngine;

public class GarageTireRotateController : MonoBehaviour
{    
    private float circleLength;
    public Transform rotateRoot;
    
    private Vector3 oldPosition;
    
    public float rotateMult = 60f;
    public float tireRadius = 1f;
    
    void Start()
    {
        circleLength = Mathf.PI * 2f * tireRadius;
        
        oldPosition = transform.position;
    }

    void Update()
    {
    }

    void LateUpdate()
    {
        Vector3 currentPosition = transform.position;
        Vector3 positionChange = currentPosition - oldPosition;
        oldPosition = currentPosition;
        
        float movement = Vector3.Dot(transform.forward, positionChange);
        
        // Distance over circumference times 360 degrees: with radius 1, a forward move of 3.14
        // gives 180 degrees, and backward motion gives negative rotation.
        float rot = movement / circleLength * Mathf.PI * 2f * Mathf.Rad2Deg;
        
        // must be rotated on z not x for this to work ...
        rotateRoot.localRotation *= Quaternion.Euler(new Vector3(0f, 0f, rot));

    }

    public void OnDrawGizmos()
    {
        Gizmos.DrawWireSphere(transform.position, tireRadius);
    }

}
