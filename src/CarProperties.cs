/*
 * Holds a car's tuning as two Values sets, minValues and maxValues, whose eight factors can be
 * packed into 32 bytes and rebuilt from them. Each Get method blends the min and max factor by a
 * 0..1 amount t, and six of them multiply the blend by a fixed constant; boost per second and
 * offroad come back unscaled.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CarProperties : MonoBehaviour
{
	/// <summary>
	/// Range attributes only limit the sliders in the Unity inspector, so code such as SetValues
	/// can store values outside them.
	/// </summary>
	[Serializable]
	public class Values
	{
		[Range(0f, 0.5f)]
		public float offroad;
		[Range(0.5f, 2f)]
		public float acceleration = 1f;
		[Range(0.5f, 2f)]
		public float normalMaxSpeed = 1f;
		[Range(0.5f, 2f)]
		public float boostMaxSpeed = 1f;
		[Range(0.5f, 2f)]
		public float turnSpeed = 1f;
		[Range(0.5f, 2f)]
		public float normalfriction = 1f;
		[Range(0.5f, 2f)]
		public float driftFriction = 1f;
		[Range(0f, 1f)]
		public float boostPerSecond = 0.1f;
	

        /// <summary>
        /// Writes the floats in a fixed order that differs from declaration order, with offroad
        /// last at byte offset 28, and DeSerialize must read that same order. BitConverter gives 4
        /// bytes per float in the machine's byte order, so 8 values make 32 bytes. Passing anything
        /// but a Values throws InvalidCastException at the cast.
        /// </summary>
        public static byte[] Serialize(object values)
        {
			Values v = (Values)values;
			List<float> sValues = new List<float>() {
				v.acceleration,
				v.normalMaxSpeed,
				v.boostMaxSpeed,
				v.turnSpeed,
				v.normalfriction,
				v.driftFriction,
				v.boostPerSecond,
				v.offroad
			};
			byte[] bytes = new byte[sValues.Count * 4];
			int start = 0;
			foreach(float val in sValues)
            {
				byte[] newBytes = System.BitConverter.GetBytes(val);
				Buffer.BlockCopy(newBytes, 0, bytes, start, newBytes.Length);
				start += newBytes.Length;
			}
			return bytes;
        }

		/// <summary>
		/// Reads four bytes per field at offsets 0, 4 ... 28; an array shorter than 32 bytes makes
		/// BitConverter.ToSingle throw.
		/// </summary>
		public static Values DeSerialize(byte[] bytes)
        {
			Values v = new Values();
			int start = 0;
			v.acceleration = BitConverter.ToSingle(bytes, start);
			start += 4;
			v.normalMaxSpeed = BitConverter.ToSingle(bytes, start);
			start += 4;
			v.boostMaxSpeed = BitConverter.ToSingle(bytes, start);
			start += 4;
			v.turnSpeed = BitConverter.ToSingle(bytes, start);
			start += 4;
			v.normalfriction = BitConverter.ToSingle(bytes, start);
			start += 4;
			v.driftFriction = BitConverter.ToSingle(bytes, start);
			start += 4;
			v.boostPerSecond = BitConverter.ToSingle(bytes, start);
			start += 4;
			v.offroad = BitConverter.ToSingle(bytes, start);
			start += 4;
			return v;
		}

		public byte[] Serialize()
        {
			return Serialize(this);
        }

		/// <summary>
		/// Sets all eight factors to one value, including offroad and boostPerSecond, whose
		/// inspector ranges differ from the others.
		/// </summary>
		public void SetValues(float val)
        {
			acceleration = val;
			normalMaxSpeed = val;
			boostMaxSpeed = val;
			turnSpeed = val;
			normalfriction = val;
			driftFriction = val;
			boostPerSecond = val;
			offroad = val;
		}

		public override string ToString()
        {
			return string.Format("acceleration: {0}, normalMaxSpeed: {1}, boostMaxSpeed: {2}, turnSpeed: {3}, normalfriction: {4}, driftFriction: {5}, boostPerSecond: {6}, offroad: {7}",
				acceleration, normalMaxSpeed, boostMaxSpeed, turnSpeed, normalfriction, driftFriction, boostPerSecond, offroad);
        }
	}

    public Values minValues = new Values();

	public Values maxValues = new Values();

	public static float accelerationConvert = 1f;

	public static float normalMaxSpeedConvert = 1f;

	public static float boostMaxSpeedConvert = 1f;

	public static float turnSpeedConvert = 1f;

	public static float normalfrictionConvert = 1f;

	public static float driftFrictionConvert = 1f;

	public static float boostPerSecondConvert = 2f;

	public static float offroadConvert = 2f;

	/// <summary>
	/// Mathf.Lerp clamps t, so 0 gives the min factor and 1 the max; e.g. min 1, max 2 and t 0.5
	/// give 1.5 * 38.4 = 57.6.
	/// </summary>
	public float GetNormalMaxSpeed(float t)
    {
		return Mathf.Lerp(minValues.normalMaxSpeed, maxValues.normalMaxSpeed, t) * 38.4f;
	}

	public float GetBoostMaxSpeed(float t)
	{
		return Mathf.Lerp(minValues.boostMaxSpeed, maxValues.boostMaxSpeed, t) * 1.3f;
	}

	public float GetAcceleration(float t)
	{
		return Mathf.Lerp(minValues.acceleration, maxValues.acceleration, t) * 18f;
	}

	public float GetTurnSpeed(float t)
	{
		return Mathf.Lerp(minValues.turnSpeed, maxValues.turnSpeed, t) * 0.83f;
	}

	public float GetNormalFriction(float t)
	{
		return Mathf.Lerp(minValues.normalfriction, maxValues.normalfriction, t) * 4.3f;
	}

	public float GetDriftFriction(float t)
	{
		return Mathf.Lerp(minValues.driftFriction, maxValues.driftFriction, t) * 1.9f;
	}

	public float GetBoostPerSecond(float t)
	{
		return Mathf.Lerp(minValues.boostPerSecond, maxValues.boostPerSecond, t);
	}

	public float GetOffroad(float t)
	{
		return Mathf.Lerp(minValues.offroad, maxValues.offroad, t);
	}
}
