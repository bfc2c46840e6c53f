/*
 * Scene-wide particle helper reached through the static ptr set in Awake. It throttles smoke as
 * the smoke system fills and emits single collision sparks.
 */
using UnityEngine;

public class ParticleManager : MonoBehaviour
{
    public ParticleSystem collisionParticles;
    public ParticleSystem smokeParticles;
    public ParticleSystem turboParticles;
    public int maxSmokeCount = 150;

    ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams();
    ParticleSystem.Particle p = new ParticleSystem.Particle();

    public static ParticleManager ptr = null;

    void Awake()
    {
        ptr = this;
    }

    void Start()
    {

    }

    void Update()
    {

    }

    public bool CanEmitSmoke()
    {
        int count = smokeParticles.particleCount;
        // With maxSmokeCount 150, below 75 live particles always allows smoke. Below 112.5 it
        // allows 8 in 10 calls, and above that 5 in 10.
        if (count < maxSmokeCount * 0.5f)
        {
            return true;
        }
        else if (count < maxSmokeCount * 0.75f)
        {
            return Random.Range(0, 10) < 8;
        }
        return Random.Range(0, 10) < 5;
    }

    public void HitParticles(Vector3 position, Vector3 forward, Vector3 velocity)
    {
        Vector3 randomDir = Random.insideUnitSphere;
        forward = Random.insideUnitSphere.normalized;
        emitParams.position = position;
        // Spark speed is 6 to 12 along a random direction plus 40% of the given velocity. The
        // particle is rotated to face its own motion.
        emitParams.velocity = forward * Random.Range(6f, 12f) + velocity * 0.4f;
        emitParams.rotation3D = Quaternion.LookRotation(emitParams.velocity.normalized).eulerAngles;
        emitParams.startSize = Random.Range(0.25f, 0.32f);
        emitParams.startLifetime = Random.Range(0.4f, 0.6f);
        emitParams.startColor = Color.yellow;
        collisionParticles.Emit(emitParams, 1);
    }
}
