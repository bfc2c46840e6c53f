/*
 * Serializable record for one computer opponent: its car, skin and tuning values.
 */
using UnityEngine;

[System.Serializable]
public class AIDef {
	public string car;
	public string skin;
	public float upgrades = 0;
	public float boostUsage = 0;
	public float difficulty;
	public float rubberband = 0;
	public float looseSteering = 0;
}
