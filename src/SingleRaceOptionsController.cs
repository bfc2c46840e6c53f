/*
 * Options menu that adds nothing to BaseMenuController; its Unity message handlers are empty.
 */
using UnityEngine;
using UnityEngine.UI;
using CodeStage.AntiCheat.ObscuredTypes;
using TMPro;

public class SingleRaceOptionsController : BaseMenuController
{
	void Start()
	{

	}

	void OnEnable()
	{

	}

	void OnDisable()
	{

	}
}
