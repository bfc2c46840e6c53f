/*
 * Saves a 1280x720 PNG to the persistent data path when Space is pressed or a touch begins.
 * StartScreenshot pauses time and creates a fresh render texture. Update then waits until the
 * texture reports it is created. It renders every enabled, active camera that draws to the screen
 * into the texture in depth order, reads the pixels back, writes the file and sets the time scale
 * back to 1.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

public class ScreenshotHelper : MonoBehaviour
{
    public enum ScreenShotState
    {
        NONE,
        CREATE_TEXTURE,
        TEXTURE_READY
    }

    private RenderTexture m_renderTexture = null;
    private ScreenShotState screenShotState = ScreenShotState.NONE;
    int width = 1280;
    int height = 720;

    void Start()
    {
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Space))
        {
            StartScreenshot();
        }

        if (Input.touches.Length > 0 && Input.touches[0].phase == TouchPhase.Began)
        {
            StartScreenshot();
        }

        if (m_renderTexture != null)
        {
            // Both checks run in the same Update, so the capture happens on the frame the texture
            // is first seen as created.
            if (screenShotState == ScreenShotState.CREATE_TEXTURE && m_renderTexture.IsCreated())
            {
                Debug.Log("render texture created");
                screenShotState = ScreenShotState.TEXTURE_READY;
            }

            if (screenShotState == ScreenShotState.TEXTURE_READY)
            {
                TakeActualScreenshot();
                screenShotState = ScreenShotState.NONE;
            }
        }
    }

    List<Camera> FindCameras()
    {
        var allCameras = (Camera[])GameObject.FindObjectsOfType(typeof(Camera));
        List<Camera> list = new List<Camera>();
        for (int i = 0; i < allCameras.Length; i++)
        {
            // Cameras that already draw to a render texture are left out, as are disabled or
            // inactive ones.
            if (allCameras[i].enabled && allCameras[i].gameObject.activeInHierarchy && allCameras[i].targetTexture == null)
            {
                list.Add(allCameras[i]);
            }
        }
        // Sorted lowest depth first, so higher-depth cameras draw over lower ones, as they do on
        // screen.
        list.Sort(CameraCompare);
        return list;
    }

    public int CameraCompare(Camera left, Camera right)
    {
        if (left.depth < right.depth)
        {
            return -1;
        }
        else if (right.depth < left.depth)
        {
            return 1;
        }
        else
        {
            return 0;
        }
    }

    public void StartScreenshot()
    {
        // A request made while a capture is pending is only logged. The previous texture is
        // released and destroyed before a new one is made.
        if (screenShotState == ScreenShotState.NONE)
        {
            Debug.Log("start screenshot");

            if (m_renderTexture != null)
            {
                Debug.Log("destroy old render texture");
                m_renderTexture.Release();
                GameObject.DestroyImmediate(m_renderTexture);
                m_renderTexture = null;
            }

            m_renderTexture = new RenderTexture(width, height, 24);
            screenShotState = ScreenShotState.CREATE_TEXTURE;

            // Time stays frozen until the capture finishes, and afterwards it is set to 1 rather
            // than to its earlier value.
            Time.timeScale = 0;

            m_renderTexture.Create();
        }
        else
        {
            Debug.Log("screenshot status not ready!");
        }
    }

    void TakeActualScreenshot()
    {
        Debug.Log("start actual screenshot");
        var allCameras = FindCameras();
        for (int i = 0; i < allCameras.Count; i++)
        {
            allCameras[i].targetTexture = m_renderTexture;
            allCameras[i].Render();
            allCameras[i].targetTexture = null;
            Debug.Log("render camera: " + allCameras[i].name);
        }

        // ReadPixels reads from the active render texture, so that texture is made active for the
        // read and cleared afterwards.
        RenderTexture.active = m_renderTexture;
        var screenshot = new Texture2D(width, height, TextureFormat.RGBA32, false);
        screenshot.ReadPixels(new Rect(0, 0, (float)width, (float)height), 0, 0);
        screenshot.Apply();
        RenderTexture.active = null;

        var bytes = screenshot.EncodeToPNG();
        GameObject.Destroy(screenshot);
        string path;
        path = Application.persistentDataPath + "/testScreenshot.png";
        File.WriteAllBytes(path, bytes);
        Debug.Log("screenshot saved: " + path);

        Time.timeScale = 1;
    }
}
