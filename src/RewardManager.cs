/*
 * Tracks achievement-style rewards whose counts persist in CloudPlayerPrefs under "reward" plus
 * the name. RewardManager looks rewards up by name and adds to them. The first time a count
 * crosses its required amount, the reward grants its prizes and raises OnRewardCompleted. If a
 * Google Play id is set and the user is authenticated, it also reports full progress to the social
 * platform. A finished race adds 1 to "raceWon" when the player's car has Placement 0.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using System;
using System.Collections.Generic;

/// <summary>
/// MyReward = Achievement in most cases.
/// </summary>
[System.Serializable]
public class MyReward
{
    public static event Action<MyReward> OnRewardCompleted;

    public string name;
    public string googlePlayId;
    public string gameCenterId;

    public int requiredAmount = 1;

    public List<Prize> prizes = new List<Prize>();

    public int Value
    {
        // Goes straight through CloudPlayerPrefs, so rewards that share a name share one counter.
        get { return CloudPlayerPrefs.Instance.GetInt("reward" + name, 0); }
        private set { CloudPlayerPrefs.Instance.SetInt("reward" + name, value); }
    }

    private string GetSocialId()
    {
        // Only googlePlayId is consulted; null means no social report.
        if (!string.IsNullOrEmpty(googlePlayId))
        {
            return googlePlayId;
        }
        return null;
    }

    void GivePrizes()
    {
        foreach (var prize in prizes)
        {
            // Legacy, use constant value
            if (prize.valueType == Prize.ValueType.CURRENCY_SOFT || prize.valueType == Prize.ValueType.CURRENCY_HARD)
            {
                int amount = (int)prize.value;
                CurrencyManager.CurrencyType type = prize.valueType == Prize.ValueType.CURRENCY_SOFT ? CurrencyManager.CurrencyType.SOFT : CurrencyManager.CurrencyType.HARD;
                Debug.Log("Give prize currency " + type + " for " + amount);
            }
            // Additional key
            else if (prize.valueType == Prize.ValueType.INT)
            {
                // INT prizes truncate the value, then add to or replace the key. For example, 2.7
                // with a stored 5 and increaseValue gives 7.
                int value = (int)prize.value;
                if (prize.increaseValue)
                {
                    value += CloudPlayerPrefs.Instance.GetInt(prize.key, 0);
                }
                CloudPlayerPrefs.Instance.SetInt(prize.key, value);
                Debug.Log("Give prize " + prize.key + " = " + value);
            }
            else if (prize.valueType == Prize.ValueType.FLOAT)
            {
                // With increaseValue, 0.5 on a stored 1.25 gives 1.75.
                float value = prize.value;
                if (prize.increaseValue)
                {
                    value += CloudPlayerPrefs.Instance.GetFloat(prize.key, 0);
                }
                CloudPlayerPrefs.Instance.SetFloat(prize.key, value);
                Debug.Log("Give prize " + prize.key + " = " + value.ToString("0.000"));
            }
        }
    }

    public void AddValue(int amount)
    {
        // Completion is checked before and after the change, so prizes and events fire only on the
        // crossing. For example, with requiredAmount 3, going from value 2 to 3 fires, but adding
        // again at 3 does not.
        bool wasCompleted = IsCompleted();

        Value += amount;

        if (!wasCompleted && IsCompleted())
        {
            Debug.Log("Reward completed: " + name);

            GivePrizes();

            if (OnRewardCompleted != null)
            {
                OnRewardCompleted(this);
            }

            var socialId = GetSocialId();
            if (socialId != null && Social.localUser.authenticated)
            {
                Social.ReportProgress(socialId, 100.0, (success) =>
                {
                    if (!success)
                    {
                        Debug.LogError("Social ReportProgress() failed");
                    }
                });
            }
        }
    }

    /// <summary>
    /// Does not check successful processing.
    /// </summary>
    public bool IsCompleted()
    {
        // A requiredAmount below 1 counts as 1, so completion needs a value of at least 1.
        return Value >= Mathf.Max(1, requiredAmount);
    }

    public float GetProgress()
    {
        // Progress is clamped to 0..1; for example, 3 of 4 gives 0.75 and 6 of 4 gives 1.
        return Mathf.Clamp01((float)Value / Mathf.Max(1, requiredAmount));
    }
}

public class RewardManager : MonoBehaviour
{
    public static RewardManager Instance;

    public List<MyReward> Rewards = new List<MyReward>();

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }

        Race.OnPlayerFinished += OnPlayerFinished;
    }

    void OnDestroy()
    {
        Race.OnPlayerFinished -= OnPlayerFinished;
    }

    private void OnPlayerFinished(ArcadeCarController car, float time)
    {
        if (car.IsPlayer() && car.player.Placement == 0)
        {
            AddValue("raceWon", 1);
        }
    }

    /// <summary>
    /// Linear search where the first match wins; an unknown name returns null, which AddValue
    /// skips.
    /// </summary>
    public MyReward FindReward(string reward)
    {
        foreach (var rw in Rewards)
        {
            if (rw.name == reward)
            {
                return rw;
            }
        }
        return null;
    }

    public void AddValue(string name, int amount)
    {
        MyReward myReward = FindReward(name);
        if (myReward != null)
        {
            myReward.AddValue(amount);
        }
    }
}
