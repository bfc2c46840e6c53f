/*
 * Snaps a checkpoint to the nearest sample of the scene's default spline when it wakes. It exposes
 * that sample's position, and a rotation facing its direction, as the respawn pose.
 */
using UnityEngine;

public class Checkpoint : MonoBehaviour
{
    public Vector3 SpawnPosition { get; private set; }
    public Quaternion SpawnRotation { get; private set; }

    private void Awake()
    {
        Spline defaultSpline = SceneReferences.Instance.DefaultSpline;
        // The closest-point search covers every real spline point, from index 0 to the count.
        int closestIndex = defaultSpline.GetClosestIndex(transform.position, 0, defaultSpline.RealPoints.Count);
        Spline.SplinePosition pointWithIndex = defaultSpline.GetPointWithIndex(closestIndex);
        SpawnPosition = pointWithIndex.pos;
        SpawnRotation = Quaternion.LookRotation(pointWithIndex.dir);
    }
}
