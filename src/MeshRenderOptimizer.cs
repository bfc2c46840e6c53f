/*
 * Packs named car textures into one square atlas and points car meshes at it. AddTexture marks the
 * atlas dirty. Pack then lays the names out on a grid, renders a textured copy of quad for each
 * into a render texture with the attached camera, and remaps every car's UVs into its cell through
 * UpdateUV. Pack needs Awake to have run so that m_camera is set.
 */
using System.Collections.Generic;
using UnityEngine;
public class AtlasTexture
{
	public Texture tex;
	public Vector2 pos;
	public Vector2 size;
	public AtlasTexture() { }
}
public class MeshRenderOptimizer : MonoBehaviour
{

	public static MeshRenderOptimizer Instance = null;

	private int index = 0;
	public GameObject quad;
	private Camera m_camera;
	private RenderTexture m_renderTexture;

	public Material combinedMaterial;
	private Material combinedMaterialInstance;

	public Material unlitMaterial;

	private Dictionary<string, AtlasTexture> textures = new Dictionary<string, AtlasTexture>();

	/// <summary>
	/// Starts true so the first Pack call builds the atlas even if no texture was added.
	/// </summary>
	private bool atlasDirty = true;
	
	private void Awake()
	{
		m_camera = GetComponent<Camera>();
		Instance = this;
	}
	public void Clear()
	{
		textures.Clear();
	}
	public bool Contains(string name)
	{
		return textures.ContainsKey(name);
	}
	public void AddTexture(string name)
	{
		if (!textures.ContainsKey(name))
		{
			AtlasTexture t = new AtlasTexture();
			// The texture stays null until Pack loads it, and Pack clears it again after
			// rendering.
			t.tex = null;
			textures.Add(name, t);
			atlasDirty = true;
		}
	}

	public void Pack()
	{
		if (atlasDirty)
		{
			// Grid is 2x2 for up to 4 names, 3x3 for 5 to 9, and 4x4 above that. For example, 6
			// names at the default quality (divide 2) give limit 3, resolution 512 and cells of
			// 1/3.
			int count = textures.Count;
			string textureQuality = SettingsManager.GetString("textureQuality");
			int divide =2;
			if (textureQuality == "Low") divide = 4;
			else if (textureQuality == "High") divide = 1;

			int limit = 2;
			int resolution = 512 / divide;
			if (count > 4)
			{
				limit = 3;
				resolution = 1024 / divide;
			}
			if (count > 9)
			{
				limit = 4;
				resolution = 1024 / divide;
			}
			int i = 0;
			float offset = 1f / limit;
			foreach (var item in textures)
			{
				// Fills cells row by row: with limit 3, the fifth name (i = 4) gets pos (1/3,
				// 1/3).
				item.Value.pos = new Vector2((i % limit) * offset, (i / limit) * offset);
				item.Value.size = new Vector2(offset, offset);
				i++;
			}
			quad.SetActive(true);
			quad.GetComponent<MeshRenderer>().material = unlitMaterial;
			// Releases any previous atlas before a new one is assigned to the camera.
			DestroyTexture();
			m_renderTexture = new RenderTexture(resolution, resolution, 0, RenderTextureFormat.Default);
			m_renderTexture.hideFlags = HideFlags.DontSave;
			m_camera.targetTexture = m_renderTexture;
			List<GameObject> objs = new List<GameObject>();
			foreach (var item in textures)
			{
				var tex = Resources.Load<Texture>("CarTextures/" + item.Key);
				item.Value.tex = tex;
				Debug.Log("loading texture: " + "CarTextures/" + item.Key);
				// Converts UV cell to grid indices, which are then centred on the camera. With
				// limit 3, grid (1,1) gives x = -0.5 and a local x of -0.5/3 + 1/6 = 0.
				Vector2 gridPos = item.Value.pos / offset;

				GameObject go = GameObject.Instantiate(quad);
				go.transform.parent = transform;
				float x = gridPos.x - limit * 0.5f;
				float y = gridPos.y - limit * 0.5f;

				go.transform.localScale = Vector3.one * offset;
				go.transform.localPosition = new Vector3(x * offset + offset * 0.5f, y * offset + offset * 0.5f, 5);
				go.GetComponent<MeshRenderer>().material.mainTexture = item.Value.tex;
				objs.Add(go);
			}

			quad.GetComponent<MeshRenderer>().material.mainTexture = m_renderTexture;
			combinedMaterialInstance = new Material(combinedMaterial);
			combinedMaterialInstance.mainTexture = m_renderTexture;

			// The camera is enabled only for this one manual Render, so it does not draw the quads
			// on later frames.
			m_camera.enabled = true;
			m_camera.Render();

			quad.GetComponent<MeshRenderer>().material = combinedMaterialInstance;
			m_camera.enabled = false;
			quad.SetActive(false);
			
			

			for (int j = 0; j < objs.Count; j++)
			{
				Destroy(objs[j].gameObject);
			}
			foreach (var item in textures)
			{
				// The textures are dropped once their pixels are in the atlas, so
				// UnloadUnusedAssets can free them.
				item.Value.tex = null;
			}
			Resources.UnloadUnusedAssets();
			Debug.Log("packed " + textures.Count + " textures");
			atlasDirty = false;
		}
		// Runs even when the atlas is clean, so cars added since the last pack still get remapped
		// UVs.
		var cars = GameManager.Instance.Cars;
		for (int i = 0; i < cars.Count; i++)
		{
			UpdateUV(cars[i].carRenderers, cars[i].textureName);
		}
	}

	// Update is called once per frame
	void Update()
	{
	}

	void OnDestroy()
	{
		DestroyTexture();
	}
	
	void DestroyTexture()
	{
		if (m_renderTexture != null)
		{
			m_renderTexture.Release();
			DestroyImmediate(m_renderTexture);
			m_renderTexture = null;
		}
	}

	/// <summary>
	/// Remaps each renderer's UVs into the cell for textureName and switches it to the atlas
	/// material.
	/// </summary>
	public void UpdateUV(MeshRenderer[] objects, string textureName)
	{
		for (int i = 0; i < objects.Length; i++)
		{
			Mesh mesh = objects[i].GetComponent<MeshFilter>().mesh;
			Vector2[] uvs = mesh.uv;
			Vector2[] uvs2 = mesh.uv2;
			// uv2 keeps the untouched UVs from the first call. Later calls start from them instead
			// of scaling already-remapped UVs a second time.
			if (uvs2.Length > 0)
			{
				uvs = uvs2;
			}
			mesh.uv2 = uvs;
			if (textures.ContainsKey(textureName))
			{
				Vector2 offset = textures[textureName].pos;
				float scale = textures[textureName].size.x;

				for (int j = 0; j < uvs.Length; j++)
				{
					// uv (0.5,0.5) in a 1/3 cell at (1/3,1/3) maps to (0.5,0.5)*1/3 + 1/3 =
					// (0.5,0.5).
					uvs[j] = uvs[j] * scale + offset;
				}
			}
			else
			{
				// An unknown name leaves the UVs unmapped, but the renderer still gets the atlas
				// material below.
				Debug.LogError("not found in the atlas!!" + textureName);
			}

			mesh.uv = uvs;
			objects[i].GetComponent<MeshFilter>().mesh = mesh;
			objects[i].material = combinedMaterialInstance;
		}
	}
}
