/*
 * Serializable description of one track: its scene, display and localization names, country,
 * length, type, icon, and hidden and locked flags.
 */
using System;
using UnityEngine;

[Serializable]
public class Level
{
	public string SceneName;
	public string FriendlyName;
	public string levelID;
	public string Country;
	public string Length;
	public string Type;
	public Sprite Sprite;
	public bool HiddenLevel;
	public bool LockedLevel;
}
