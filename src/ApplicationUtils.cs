/*
 * Quits the app through Unity, can terminate the whole process one second after a kill flag is set
 * (timed in Update), and resets a slowed time scale when the app resumes.
 */
using UnityEngine;

public class ApplicationUtils : MonoBehaviour
{

    static bool isKilling;
    static float killTimer = 0;

    void Start()
    {
    }

    void Update()
    {
        if (isKilling)
        {
            killTimer += Time.deltaTime;
            // The process is terminated once at least one second of frame time has built up.
            if (killTimer >= 1f)
            {
                Kill();
                isKilling = false;
            }
        }
    }

    public static void KillApplication()
    {
        Application.Quit();
    }

    void Kill()
    {
        System.Diagnostics.Process.GetCurrentProcess().Kill();
    }


    public void OnApplicationPause(bool pause)
    {
        Debug.Log("ApplicationUtils: Unity paused");
        if (pause)
        {

        }
        else
        {
            // Runs only on resume (pause false): any time scale below 1 is forced back to 1.
            if (Time.timeScale < 1f)
            {
                Debug.LogError("app restart hack: manually restore Unity");
                Time.timeScale = 1;
            }
        }
    }
}
