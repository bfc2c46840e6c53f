/*
 * Builds a texture atlas of car skins and maps car meshes onto it. AddSkin instantiates a skin
 * prefab under this camera and marks the atlas dirty, and AddCar records a car's mesh renderers
 * and the skin key it uses. If the atlas is dirty, Pack lays the skins out in a grid, sizes the
 * RenderTexture, renders the camera into it once and hides the skins. UpdateUVs then moves each
 * car's UVs into its skin's cell, assigns a material that samples the atlas and raises
 * OnUpdateUVs.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System;

public class SkinAtlasRenderer : MonoBehaviour
{
    public static SkinAtlasRenderer Instance = null;

    /// <summary>
    /// Keyed by CarSkinDef.uniqueID; AtlasCarDef.skinName must use the same key, or UpdateUV logs
    /// an error for that car.
    /// </summary>
    private Dictionary<string, AtlasSkin> skins = new Dictionary<string, AtlasSkin>();
    private Dictionary<string, AtlasCarDef> cars = new Dictionary<string, AtlasCarDef>();

    private Camera m_camera;
    private RenderTexture m_renderTexture;

    public Material combinedMaterial;
    public Material combinedMaterialInGame;
    public Material ghostMaterial;
    private bool atlasDirty = true;
    private bool uvDirty = true;
    public bool garageRender = false;

    public static System.Action OnUpdateUVs;

    private void Awake()
    {
        m_camera = GetComponent<Camera>();
        Instance = this;
    }

    /// <summary>
    /// Destroys the skin instances and forgets all cars; the render texture and dirty flags are
    /// kept, and the next AddSkin marks the atlas dirty again.
    /// </summary>
    public void Clear()
    {
        cars.Clear();

        foreach (var skin in skins)
        {
            skin.Value.skinInstance.SetActive(false);
            Destroy(skin.Value.skinInstance);
        }
        skins.Clear();
    }

    public bool Contains(string name)
    {
        return skins.ContainsKey(name);
    }

    public void AddCar(string name, string skinName, GameObject renderRoot, bool ghost = false)
    {
        // A name that is already present is ignored, so adding the same car again with another
        // skin keeps the first skin.
        if (!cars.ContainsKey(name))
        {
            var def = new AtlasCarDef();
            def.ghost = ghost;
            def.skinName = skinName;
            def.renderers = renderRoot.GetComponentsInChildren<MeshRenderer>();
            cars.Add(name, def);
            uvDirty = true;
        }
    }

    public void AddSkin(GameObject prefab, CarSkinDef carSkin)
    {
        if (!skins.ContainsKey(carSkin.uniqueID))
        {
            GameObject skinRoot = Instantiate(prefab);
            skinRoot.transform.SetParent(transform, false);

            var carSkinInstance = skinRoot.GetComponent<CarBaseSkin>();
            carSkinInstance.SetSkin(carSkin);

            var skin = new AtlasSkin();
            skin.skinInstance = skinRoot;
            skins.Add(carSkin.uniqueID, skin);
            atlasDirty = true;
        }
    }

    public void Pack()
    {
        if (atlasDirty)
        {
            var textureSize = GetTextureSize();
            UpdateTexture(textureSize);
            DoRender();
            atlasDirty = false;
    
            // A rebuilt atlas can move every skin to another cell, so every car's UVs must be
            // redone.
            foreach (var kvp in cars)
            {
                kvp.Value.uvDirty = true;
            }
            uvDirty = true;
        }

        // Runs on every Pack, but does nothing unless a car was added or the atlas was rebuilt.
        UpdateUVs();
    }

    public void DoRender()
    {
        // The camera stays disabled except for this manual render. The skins are hidden
        // afterwards, so they are visible only while the atlas is drawn, and GetTextureSize shows
        // them again before the next render.
        m_camera.enabled = true;
        m_camera.Render();
        m_camera.enabled = false;

        foreach (var skin in skins)
        {
            skin.Value.skinInstance.gameObject.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        DestroyTexture();
    }

    /// <summary>
    /// Returns the texture size in pixels and, as a side effect, places each skin in a square grid.
    /// Skin counts of 1, 2-4, 5-9, 10-16 and 17 or more give grids 1, 2, 3, 4 and 6 cells wide. For
    /// more than one skin the sizes 512, 1024, 1024 and 2048 are halved unless in the garage or
    /// garageRender. A single skin gets 256, or 1024 in the garage.
    /// </summary>
    public int GetTextureSize()
    {
        int skinCount = skins.Count;
        int atlasDivision = 2;
        int newTextureSize = 1;
        int skinAtlasQ = 256;
        if (MenuStateController.Instance != null && MenuStateController.Instance.IsGarage())
        {
            atlasDivision = 1;
            skinAtlasQ = 1024;
        }

        if (garageRender)
        {
            atlasDivision = 1;
            skinAtlasQ = 1024;
        }

        if (skinCount > 1)
        {
            newTextureSize = 2;
            skinAtlasQ = 512 / atlasDivision;
        }
        if (skinCount > 4)
        {
            newTextureSize = 3;
            skinAtlasQ = 1024 / atlasDivision;
        }
        if (skinCount > 9)
        {
            newTextureSize = 4;
            skinAtlasQ = 1024 / atlasDivision;
        }
        if (skinCount > 16)
        {
            newTextureSize = 6;
            skinAtlasQ = 2048 / atlasDivision;
        }

        int idx = 0;
        float unit = 1f / newTextureSize;
        float discZoom = 0.1f;
        foreach (var kvp in skins)
        {
            kvp.Value.skinInstance.gameObject.SetActive(true);
            // Cells fill row by row from the atlas origin: in a 3x3 grid unit is 1/3, and skin
            // index 4 gets pos (1/3, 1/3).
            kvp.Value.pos = new Vector2((idx % newTextureSize) * unit, (idx / newTextureSize) * unit);
            kvp.Value.size = new Vector2(unit, unit);

            Vector2 index = kvp.Value.pos / unit;
            float xAdj = index.x - (newTextureSize * 0.5f);
            float yAdj = index.y - (newTextureSize * 0.5f);

            kvp.Value.skinInstance.transform.localScale = Vector3.one * unit * discZoom;
            // Centres the grid on the camera's axis at depth 5: in a 2x2 grid index 0 sits at
            // (-0.25, -0.25) and index 3 at (0.25, 0.25), each scaled to 0.05.
            kvp.Value.skinInstance.transform.localPosition = new Vector3(xAdj * unit + unit * 0.5f, yAdj * unit + unit * 0.5f, 5f);
            ++idx;
        }

        return skinAtlasQ;
    }

    private void UpdateTexture(int textureSize)
    {
        // The texture is rebuilt only when the size changes; the new one becomes the camera target
        // and the main texture of all three materials.
        if (m_renderTexture == null || m_renderTexture.width != textureSize || m_renderTexture.height != textureSize)
        {
            DestroyTexture();
            m_renderTexture = new RenderTexture(textureSize, textureSize, 0, RenderTextureFormat.Default);
            m_renderTexture.hideFlags = HideFlags.DontSave;
            m_renderTexture.antiAliasing = 8;
            m_camera.targetTexture = m_renderTexture;
            combinedMaterial.mainTexture = m_renderTexture;
            combinedMaterialInGame.mainTexture = m_renderTexture;
            // The texture is set on a fresh copy rather than on the material that was referenced.
            ghostMaterial = new Material(ghostMaterial);
            ghostMaterial.mainTexture = m_renderTexture;
        }
    }
    private void DestroyTexture()
    {
        if (m_renderTexture != null)
        {
            m_renderTexture.Release();
            DestroyImmediate(m_renderTexture);
            m_renderTexture = null;
        }
    }

    public void UpdateUVs()
    {
        if (uvDirty)
        {
            foreach (var car in cars)
            {
                UpdateUV(car.Value);
            }
            uvDirty = false;

            if (OnUpdateUVs != null)
            {
                OnUpdateUVs();
            }
        }
    }

    private void UpdateUV(AtlasCarDef atlasCar)
    {
        var isInGame = SceneManager.GetActiveScene().name != Singleton.mainmenuScene;
        Material newMat = null;
        if (atlasCar.ghost)
        {
            // Each ghost car gets its own copy of the ghost material.
            newMat = new Material(ghostMaterial);
        }
        if (atlasCar.uvDirty)
        {
            var renderList = atlasCar.renderers;
            var skinName = atlasCar.skinName;
            for (int i = 0; i < renderList.Length; ++i)
            {
                if (renderList[i] != null)
                {
                    var meshFilter = renderList[i].GetComponent<MeshFilter>();
                    if (meshFilter != null)
                    {
                        // Reading MeshFilter.mesh gives this renderer its own mesh instance, so
                        // the UV edits do not touch the shared mesh asset.
                        Mesh m = meshFilter.mesh;
                        if (m != null)
                        {
                            var uvs = m.uv;
                            // uv2 keeps the untransformed UVs: the first pass copies uv into uv2,
                            // and later passes read uv2, so repacking maps from the originals
                            // instead of compounding offsets.
                            var uvs2 = m.uv2;
                            if (uvs2.Length > 0)
                            {
                                uvs = uvs2;
                            }
                            m.uv2 = uvs;

                            if (skins.ContainsKey(skinName))
                            {
                                var offset = skins[skinName].pos;
                                var componentSize = skins[skinName].size.x;
                                for (int j = 0; j < uvs.Length; ++j)
                                {
                                    // Scales each UV into the skin's cell and shifts it to the
                                    // cell's corner: with pos (0.5, 0) and size 0.5, uv (1, 1)
                                    // becomes (1, 0.5).
                                    uvs[j] = uvs[j] * componentSize + offset;
                                }
                                m.uv = uvs;
                                renderList[i].GetComponent<MeshFilter>().mesh = m;
                                if (atlasCar.ghost)
                                {
                                    renderList[i].material = newMat;
                                }
                                else if (isInGame)
                                {
                                    renderList[i].material = combinedMaterialInGame;
                                }
                                else
                                {
                                    renderList[i].material = combinedMaterial;
                                }
                            }
                            else
                            {
                                Debug.LogError("not found in the atlas!!" + skinName);
                            }
                        }
                        else
                        {
                            Debug.LogError("updateUV: mesh null");
                        }
                    }
                    else
                    {
                        Debug.LogError("UpdateUV:MeshFilter null");
                    }
                }
                else
                {
                    Debug.LogError("UpdateUV: object null");
                }
            }
            // Cleared even when some renderers failed, so those are not retried until the atlas is
            // rebuilt.
            atlasCar.uvDirty = false;
        }
    }
}
