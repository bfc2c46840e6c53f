/*
 * Each run of four Points, stepping by three so neighbouring runs share an endpoint, is a cubic
 * Bezier. UpdateRealPoints samples these into RealPoints at least PointInterval apart, with a
 * matching entry in Directions. Lookups by index, by 0..1 fraction or by nearest sample use these
 * local-space samples and convert to world space through the transform unless local values are
 * asked for. NoGoPoints and BoostPoints are read as pairs of inclusive start and end indices.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public class Spline : MonoBehaviour
{
	public float PointInterval = 10f;
	public bool useRaycast = true;
	public List<Vector3> Points = new List<Vector3>(new Vector3[]{
																	new Vector3(0, 0, 0),
																	new Vector3(0, 0, 10 * 1),
																	new Vector3(0, 0, 10 * 2),
																	new Vector3(0, 0, 10 * 3)
																	});
	public List<Vector3> RealPoints = new List<Vector3>();
	public List<Vector3> Directions = new List<Vector3>();
	public List<int> NoGoPoints = new List<int>();
	public List<int> BoostPoints = new List<int>();

	public class SplinePosition
	{
		public Vector3 pos;
		public Vector3 dir;
		public int index;
	}

	/// <summary>
	/// An index inside a no-go range moves to one before the range start, e.g. NoGoPoints {10, 15}
	/// turns 12 into 9; an unpaired last entry is ignored because the loop stops at Count - 1.
	/// </summary>
	public int ValidateSplineIndex(int lastSplineIndex)
    {
		for (int i = 0; i < NoGoPoints.Count - 1; i += 2)
        {
			if (lastSplineIndex >= NoGoPoints[i] && lastSplineIndex <= NoGoPoints[i + 1])
            {
				int adjust = NoGoPoints[i] - 1;
				return adjust;
			}
        }
		return lastSplineIndex;
    }

	public bool CheckForBoostPoint(int lastSplineIndex)
    {
		for (int i = 0; i < BoostPoints.Count - 1; i += 2)
		{
			if (lastSplineIndex >= BoostPoints[i] && lastSplineIndex <= BoostPoints[i + 1])
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Tests index - 1, so with {10, 15} index 11 is a no-go and index 10 is not.
	/// </summary>
	public bool CheckIfNoGO(int index)
    {
		for (int i = 0; i < NoGoPoints.Count - 1; i += 2)
        {
			if (index - 1 >= NoGoPoints[i] && index - 1 <= NoGoPoints[i + 1])
            {
				return true;
            }
        }
		return false;
    }

	public static Vector3 GetPoint(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
	{
		t = Mathf.Clamp01(t);
		float oneMinusT = 1f - t;
		return
			oneMinusT * oneMinusT * oneMinusT * p0 +
			3f * oneMinusT * oneMinusT * t * p1 +
			3f * oneMinusT * t * t * p2 +
			t * t * t * p3;
	}

	public static Vector3 GetPoint(Vector3 p0, Vector3 p1, Vector3 p2, float t)
	{
		t = Mathf.Clamp01(t);
		float oneMinusT = 1f - t;
		return
			oneMinusT * oneMinusT * p0 +
			2f * oneMinusT * t * p1 +
			t * t * p2;
	}

	public static Vector3 GetPointInLine(Vector3 p, Vector3 a, Vector3 b)
	{
		Vector3 aToP = p - a;
		Vector3 aTob = (b - a);
		// The dot product is divided by the squared length, so t is the 0..1 fraction along the
		// segment.
		float t = Vector3.Dot(aToP, aTob) / aTob.sqrMagnitude;
		if (t <= 0)
			return a;
		if (t >= 1)
			return b;
		return a + aTob * t;
	}

	/// <summary>
	/// Here distance is the projection length in world units, because the dot product is divided by
	/// the magnitude rather than its square. It is set before clamping, so it can be negative or
	/// longer than the segment while the returned point stays on it.
	/// </summary>
	public static Vector3 GetPointInLine(Vector3 p, Vector3 a, Vector3 b, out float distance)
	{
		Vector3 aToP = p - a;
		Vector3 aTob = (b - a);
		distance = Vector3.Dot(aToP, aTob) / aTob.magnitude;
		if (distance <= 0)
			return a;
		if (distance >= aTob.magnitude)
			return b;
		return a + aTob.normalized * distance;
	}

	/// <summary>
	/// The direction comes from the segment starting one before the nearest control point, and p
	/// goes after that point if it lies ahead along it, else before. With points at z 0, 10, 20, 30
	/// and p at z 14, the nearest is index 1, the direction is +z and p is inserted at index 2.
	/// </summary>
	public void AddPoint(Vector3 p)
	{
		if (Points.Count > 1)
        {
			int closestPoint = -1;
			for (int i = 0; i < Points.Count; i++)
            {
				if (closestPoint == -1 || Vector3.Distance(Points[i], p) < Vector3.Distance(Points[closestPoint], p))
                {
					closestPoint = i;
                }
            }
			int pointIndex = Mathf.Clamp(closestPoint - 1, 0, Points.Count - 1);
			int nextPointIndex = pointIndex + 1;
			Vector3 dir = (Points[nextPointIndex] - Points[pointIndex]).normalized;
			{
				float dd = Vector3.Dot(p - Points[closestPoint], dir);
				if (dd >= 0)
				{
					Points.Insert(closestPoint + 1, p);
				}
				else
				{
					Points.Insert(closestPoint, p);
				}
			}
		}
		else
        {
			Points.Add(p);
		}
	}

	/// <summary>
	/// Only whole segments are sampled; control points after the last index that is a multiple of
	/// three are ignored.
	/// </summary>
	public void UpdateRealPoints()
	{
		RealPoints.Clear();
		Directions.Clear();
		
		if (Points.Count > 0)
		{
			Vector3 lastRealPoint = Points[0];
			RealPoints.Add(lastRealPoint);
			Directions.Add((Points[1] - Points[0]).normalized);

			for(int i = 3; i < Points.Count; i += 3)
			{
				Vector3 diff = Points[i] - Points[i - 3];
				float dist = diff.magnitude;
				// Uses 200 samples per unit of chord length, so a segment whose ends are 30 apart
				// is tested at 6001 points.
				int splits = (int)(dist * 200f);
				float recipCount = 1f / splits;
				for (int j = 0; j <= splits; j++)
				{
					float t = Mathf.Clamp01(j * recipCount);
					Vector3 point = Spline.GetPoint(Points[i-3], Points[i-2], Points[i-1], Points[i], t);
					// A sample is kept only once it is at least PointInterval from the last kept
					// one, so spacing follows distance rather than t, and each direction is the
					// chord from the previous kept sample.
					if (Vector3.Distance(lastRealPoint, point) >= PointInterval)
					{
						if (Vector3.Distance(lastRealPoint, point) > 50)
							Debug.LogError("UpdateRealPoints");
						Directions.Add((point - lastRealPoint).normalized);
						RealPoints.Add(point);
						lastRealPoint = point;
					}
				}
			}
			
			// A closed spline whose last sample lies within PointInterval of the start repeats the
			// first sample and direction, so the path ends where it began.
			if(closedSpline && (Vector3.Distance(RealPoints[RealPoints.Count - 1],RealPoints[0]) < PointInterval))
			{
				RealPoints.Add(RealPoints[0]); 
				Directions.Add(Directions[0]); 
			}
		}
	}

	public bool closedSpline;

	public float length;

	/// <summary>
	/// Sums local-space chords between samples, so it must follow UpdateRealPoints.
	/// </summary>
	public void CalculateLength()
    {
		length = 0;
		for (int i = 0; i < RealPoints.Count - 1; i++)
        {
			length += Vector3.Distance(RealPoints[i], RealPoints[i + 1]);
        }
		Debug.Log("spline length: " + length);
    }

	public void ClearRealPoints()
	{
		RealPoints.Clear();
	}

	// find closest point in Spline from a point taking into account transform position and rotation
	private int index;
	private float dist;
	private float thisDist;
	private int listCount;
	private int counter;
	private float pX, pY, pZ;
	private float tempX, tempY, tempZ;
	private Vector3 tempPos = Vector3.zero;

	/// <summary>
	/// Checks limit samples from startIndex, wrapping to 0: with 100 samples, start 95 and limit 10
	/// it checks 95 to 99 and 0 to 4, and a limit of zero or less checks all. Distances are squared
	/// and taken in local space, and the fields above are scratch storage that each call
	/// overwrites.
	/// </summary>
	public int GetClosestIndex(Vector3 p, int startIndex = 0, int limit = 10)
	{
		if (limit <= 0)
			limit = RealPoints.Count;
		index = 0;
		p = transform.InverseTransformPoint(p);
		pX = p.x;
		pY = p.y;
		pZ = p.z;
		dist = Mathf.Infinity;

		listCount = RealPoints.Count;
		counter = Mathf.Clamp(limit, 1, listCount);
		int i = startIndex;
		while (counter > 0)
		{
			if( i >= listCount)
            {
				i = 0;
            }
			tempPos = RealPoints[i];
			tempX = tempPos.x;
			tempY = tempPos.y;
			tempZ = tempPos.z;
			thisDist = (pX - tempX) * (pX - tempX) + (pY - tempY) * (pY - tempY) + (pZ - tempZ) * (pZ - tempZ);
			if (thisDist < dist)
			{
				dist = thisDist;
				index = i;
			}
			counter--;
			i++;
		}
		return index;
	}

	/// <summary>
	/// GetPoint and GetPointWithIndex fill and return this one object, so a held result changes on
	/// the next call.
	/// </summary>
	private SplinePosition result = new SplinePosition();
	// returns a point in the array depending on the given index (0 - 1)
	public SplinePosition GetPoint(float t, bool localPosition = false)
	{
		if (RealPoints.Count > 0)
		{
			if(RealPoints.Count == 1)
			{
				result.pos = RealPoints[0]; 
				result.dir = Directions[0]; 
				result.index = 0;
			}
			else
			{
				if (t >= 1)
				{
					return GetPointWithIndex(RealPoints.Count - 1, localPosition);
				}
				else if (t <= 0)
				{
					return GetPointWithIndex(0, localPosition);
				}
				else
				{
					// With 11 samples and t 0.35, f is 3.5, giving the midpoint of samples 3 and
					// 4, with index 3.
					float f = t * (RealPoints.Count - 1);
					// between point 0 and length-1
					int indexA = (int)f;
					//normalised
					float r = Mathf.Clamp01(f - (int)f);
					int indexB = Mathf.Clamp(indexA + 1, 0, RealPoints.Count - 1);
					indexA = Mathf.Clamp(indexA, 0, RealPoints.Count - 1);

					result.pos = Vector3.Lerp(RealPoints[indexA], RealPoints[indexB], r);
					result.dir = Vector3.Lerp(Directions[indexA], Directions[indexB], r).normalized;
					result.index = indexA;
				}
			}

			if (!localPosition)
			{
				result.pos = transform.TransformPoint(result.pos);
				result.dir = transform.TransformDirection(result.dir);
			}

			return result;
		}
		else
        {
			return null;
		}
	}

	public SplinePosition GetPointWithIndex(int index, bool localPosition = false)
	{
		index = Mathf.Clamp(index, 0, RealPoints.Count - 1);
		result.pos = GetPosition(index, localPosition);
		result.dir = GetDirection(index, localPosition);
		result.index = index;
		return result;
	}

	public Vector3 GetDirection(int index, bool localPosition = false)
	{
		index = Mathf.Clamp(index, 0, RealPoints.Count - 1);
		if (localPosition)
			return Directions[index];
		else
			return transform.TransformDirection(Directions[index]);
	}

	public Vector3 GetPosition(int index, bool localPosition = false)
	{
		index = Mathf.Clamp(index, 0, RealPoints.Count - 1);
		if (localPosition)
			return RealPoints[index];
		else
			return transform.TransformPoint(RealPoints[index]);
	}

	/// <summary>
	/// Wraps by at most one lap; with 10 samples, i 8 and add 3 give 1.
	/// </summary>
	public int NextRealPoint(int i, int add)
	{
		i += add;
		if (i > RealPoints.Count - 1)
			i -= RealPoints.Count;
		else if (i < 0)
			i += RealPoints.Count;
		return i;
	}
	// returns a valid point in the array
	public int NextPoint(int i, int add)
	{
		i += add;
		if (i > Points.Count - 1)
			i -= Points.Count;
		else if (i < 0)
			i += Points.Count;
		return i;
	}
	public void Reverse()
	{
		Points.Reverse();
		UpdateRealPoints();
	}
}
