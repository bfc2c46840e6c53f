/*
 * Displays one reward chest model at a time and plays its opening. ShowChest activates the first
 * entry in chests matching the type and freezes its open clip on the first frame. OpenChest relies
 * on the index ShowChest picked: it restarts that clip at normal speed and emits particles, while
 * Update swaps the idle sway for an ease back to rest.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using System;

public class ChestController : MonoBehaviour
{

    [Serializable]
    public class Reward
    {
        public GameObject root;
        public ChestType type;

        public string openAnimationClip;
    }

    public Transform chestRoot;
    public GameObject ribbonRoot;
    public ParticleSystem chestParticles;

    int currentChest;

    public List<Reward> chests = new List<Reward>();

    bool rotate = true;

    void Update()
    {
        if (rotate)
        {
            // Sways about ±3° pitch, ±30° yaw and ±2° roll, with phase offsets keeping the axes
            // out of step.
            Vector3 newRotation = new Vector3(Mathf.Sin(Time.time + 0.3f) * 3f, Mathf.Sin(Time.time) * 30, Mathf.Sin(Time.time + 0.6f) * 2f);

            chestRoot.localRotation = Quaternion.Euler(newRotation);
        }
        else
        {
            chestRoot.localRotation = Quaternion.Slerp(chestRoot.localRotation, Quaternion.identity,
                Time.deltaTime * 8);
        }
    }

    public void OpenChest()
    {
        rotate = false;

        Reward chest = chests[currentChest];

        var ani = chest.root.GetComponent<Animator>();

        ani.GetComponent<Animator>().speed = 1;
        ani.GetComponent<Animator>().Play(chest.openAnimationClip, -1, 0f);

        // Random.Range with ints excludes the upper bound, so this emits 15 to 24 particles.
        chestParticles.Emit(UnityEngine.Random.Range(15, 25));

    }

    public void DisableAll()
    {
        for (int i = 0; i < chests.Count; i++)
        {
            chests[i].root.SetActive(false);
        }
    }

    public void ShowChest(ChestType chestType)
    {
        rotate = true;

        DisableAll();

        ribbonRoot.SetActive(true);

        // With no matching type the index stays 0 and no chest is activated, but chest 0's
        // animator is still reset and frozen.
        currentChest = 0;

        for (int i = 0; i < chests.Count; i++)
        {
            if (chests[i].type == chestType)
            {
                currentChest = i;
                chests[i].root.SetActive(true);
                break;
            }
        }

        Reward chest = chests[currentChest];

        var ani = chest.root.GetComponent<Animator>();

        ani.GetComponent<Animator>().speed = 0;
        ani.GetComponent<Animator>().Play(chest.openAnimationClip, -1, 0f);
    }
}
