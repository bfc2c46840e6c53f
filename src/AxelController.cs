/*
 * Each physics step, places this object midway between two tire transforms and turns it so that
 * its local x axis points from the left tire toward the right one.
 */
using UnityEngine;

public class AxelController : MonoBehaviour
{
    public Transform tireLeft;
    public Transform tireRight;

    private void Start()
    {

    }

    private void Update()
    {

    }

    private void FixedUpdate()
    {
        transform.position = tireLeft.position + (tireRight.position - tireLeft.position) * 0.5f;
        // LookRotation aims local z from the right tire to the left tire. The extra 90 degree yaw
        // turns local x onto that line, pointing toward the right tire.
        transform.rotation = Quaternion.LookRotation((tireLeft.position - tireRight.position).normalized) * Quaternion.Euler(new Vector3(0, 90, 0));
    }
}
