/*
 * Drives the projected shadow of one car. Unless the shadows setting is Off, Start points a shared
 * material at the car's shadow sprite texture. It hands the sprite's atlas cell and UV rect to a
 * FastShadowReceiver mesh receiver, which draws onto the scene's shadow mesh. Each LateUpdate
 * keeps the mesh renderer in step with the car's visibility helper and places the projector behind
 * the car along a light direction bent toward straight down. Start needs an ArcadeCarController
 * and a CarEffectsController in the parents, because it registers itself with the car before
 * leaving the hierarchy.
 */
using UnityEngine;
using FastShadowReceiver;

public class CarShadow : MonoBehaviour
{
    public Transform car;
    public Transform projector;
    public GameObject shadowModel;
    public Transform light;
    private CarVisibilityHelper carVisibility;
    public ArcadeCarController arcadeCar;
    public Renderer shadowRenderer;

    private bool visible;
    private Vector3 lightForward;
    /// <summary>
    /// The shared material is static, so all car shadows use one copy of the renderer's material.
    /// FirstInit makes that copy once, and makes it again if it has been destroyed.
    /// </summary>
    private static Material sharedMaterial;
    private static bool firstInit = false;
    private float alpha = 1f;
    /// <summary>
    /// This turns false only in Awake, when shadows are Off and the object is destroyed.
    /// </summary>
    private bool shadowEnabled = true;

    public float projectorDistance = 6f;

    void Awake()
    {
        string str = SettingsManager.GetString("shadows");
        if (str == "Off")
        {
            shadowEnabled = false;
            Destroy(gameObject);
            return;
        }
    }

    public void FirstInit()
    {
        if (!firstInit || sharedMaterial == null)
        {
            firstInit = true;
            sharedMaterial = new Material(shadowRenderer.sharedMaterial);
        }
    }

    void Start()
    {
        FirstInit();
        Sprite sprite = arcadeCar.storedCar.shadowSprite;
        // The sprite texture is read as an atlas of 64-pixel cells. A 512 by 256 texture gives 8
        // cells across and 4 down.
        int widthCount = sprite.texture.width / 64;
        int heightCount = sprite.texture.height / 64;
        if (widthCount < 1)
        {
            Debug.LogError("Width count less than zero");
            widthCount = 1;
        }
        if (heightCount < 1)
        {
            Debug.LogError("Height count less than zero");
            heightCount = 1;
        }
        // The cell index is row times cells-per-row plus column. With 8 cells across, a
        // textureRect at x 128, y 192 is row 3, column 2, which gives 3*8+2 = 26.
        int uvId = (int)(sprite.textureRect.y / 64f * widthCount) + (int)(sprite.textureRect.x / 64f);
        sharedMaterial.mainTexture = sprite.texture;
        shadowRenderer.sharedMaterial = sharedMaterial;
        GetComponentInParent<ArcadeCarController>().shadow = this;
        carVisibility = GetComponentInParent<CarEffectsController>().visibilityHelper;
        UpdateVisibility();
        // From here on this object no longer moves with the car through the hierarchy.
        transform.parent = null;
        if (SceneReferences.Instance != null)
        {
            light = SceneReferences.Instance.CarShadowLight;
            // The shadow direction is the scene light bent 20% of the way toward straight down.
            lightForward = Vector3.Slerp(light.forward, -Vector3.up, 0.2f);
            MeshShadowReceiver receiver = GetComponent<MeshShadowReceiver>();
            receiver.meshTransform = SceneReferences.Instance.MeshTransform;
            receiver.meshTree = SceneReferences.Instance.MeshTree;
            float texWidth = sprite.texture.width;
            float texHeight = sprite.texture.height;
            Rect rect = sprite.textureRect;
            // The pixel rect is divided by the texture size to get 0..1 UVs. For example, x 128 on
            // a 512-wide texture gives 0.25.
            receiver.uvRect = new Rect(rect.x / texWidth, rect.y / texHeight, rect.width / texWidth, rect.height / texHeight);
            receiver.uvID = uvId;
            receiver.uvWidthCount = widthCount;
            receiver.uvHeightCount = heightCount;
        }
    }

    public void UpdateVisibility()
    {
        visible = carVisibility.IsVisible();
        GetComponent<MeshRenderer>().enabled = visible;
    }

    /// <summary>
    /// This returns true until Start has fetched the visibility helper.
    /// </summary>
    public bool IsVisible()
    {
        if (carVisibility == null)
        {
            return true;
        }
        return carVisibility.IsVisible();
    }

    public void SetAlpha(float a)
    {
        alpha = a;
        // Reading .material gives this renderer its own material instance, so the alpha does not
        // reach the shared copy.
        Color color = shadowRenderer.material.color;
        // Full alpha is capped at 0.36 opacity, so SetAlpha(0.5) gives 0.18.
        color.a = 0.36f * a;
        shadowRenderer.material.color = color;
    }

    void Update()
    {

    }

    void LateUpdate()
    {
        if (!shadowEnabled)
        {
            return;
        }
        // The renderer is touched only when the car's visibility has changed since the last check.
        if (visible != carVisibility.IsVisible())
        {
            UpdateVisibility();
        }
        if (visible)
        {
            // The projector sits projectorDistance units back up the light direction from the car
            // and looks along it. Using the car's forward as its up vector makes the projected
            // sprite turn with the car.
            projector.position = car.position - lightForward * projectorDistance;
            projector.rotation = Quaternion.LookRotation(lightForward, car.forward);
        }
    }
}
