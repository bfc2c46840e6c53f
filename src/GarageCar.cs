/*
 * Gives the car a damped vertical bounce each time it is enabled by offsetting the parent of
 * carMesh along a sine wave whose amplitude shrinks linearly to zero.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GarageCar : MonoBehaviour
{
    public Transform carMesh;
    
    private Transform target;
    private Vector3 originalPosition;
    
    private float sineTimer;
    private float amplitude = 0f;
    
    private float suspensionHeight = 0.1f;
    private float offset = 1.8f;
    
    private float speed = 13f;
    private float dampen = 0.2f;

    // we don't have any nice pre-existing list
    public List<GarageTireRotateController> tireRotateControllers = new List<GarageTireRotateController>();

    void Awake()
    {
        target = carMesh.parent;
        originalPosition = target.localPosition;
    }

    void Start()
    {
    }

    void OnEnable()
    {
        // Starting at 1.8 radians puts the sine near its peak, about 0.97, so the bounce begins
        // close to full height.
        sineTimer = offset;
        amplitude = suspensionHeight;                
    }

    // Update is called once per frame
    void Update () 
    {
        sineTimer += Time.deltaTime * speed;
        float sineOfTime = Mathf.Sin(sineTimer) * amplitude;
        
        // At a height of 0.1 and a drop of 0.2 per second the bounce dies out after 0.5 s, roughly
        // one 0.48 s period at speed 13.
        amplitude -= Time.deltaTime * dampen;

        if (amplitude <= 0f)
        {
            amplitude = 0f;
        }
        
        target.localPosition = originalPosition + new Vector3(0f, sineOfTime, 0f);
    }
}
