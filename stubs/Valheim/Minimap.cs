// Stand-in for Valheim's Minimap: Small and Large modes (the map key toggles them, Escape closes the
// large map), the large and small map images with their uvRect, the pin-type icon rows, and pins
// whose UI element and name text UpdatePins (re)creates and shows when an update is required.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Update switches modes from input, keeps the small map's uvRect centred on the local player and
/// then redraws pins. SetMapMode, AddPin and RemovePin only raise m_pinUpdateRequired, so pin
/// elements change on the next Update. Pin positions are worked out from the large map's uvRect,
/// which only ShowPointOnMap sets.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Boss,
        None
    }

    public class PinNameData
    {
        public GameObject? PinNameGameObject;
        public TMP_Text? PinNameText;
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite? m_icon;
        public bool m_save;
        public bool m_checked;
        public RectTransform? m_uiElement;
        public PinNameData? m_NamePinData;
    }

    /// <summary>The width of the large map's view, as a share of the whole map texture.</summary>
    private const float LargeZoom = 0.1f;
    private const float SmallZoom = 0.02f;
    public static Minimap? instance;
    public MapMode m_mode;
    public GameObject m_smallRoot = null!;
    public GameObject m_largeRoot = null!;
    public RawImage m_mapImageSmall = null!;
    public RawImage m_mapImageLarge = null!;
    public RectTransform m_pinRootLarge = null!;
    public Image m_selectedIcon0 = null!;
    public Image m_selectedIconBoss = null!;
    public TMP_Text m_biomeNameLarge = null!;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;

    internal List<PinData> Pins => m_pins;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        instance = null;
    }

    private void Update()
    {
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape)) SetMapMode(MapMode.Small);
        if (Player.m_localPlayer != null) m_mapImageSmall.uvRect = View(Player.m_localPlayer.transform.position, SmallZoom, m_mapImageSmall);
        UpdatePins();
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_pinUpdateRequired = true;
    }

    /// <summary>Opens the large map centred on the point.</summary>
    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapImageLarge.uvRect = View(point, LargeZoom, m_mapImageLarge);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Object.Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    private void UpdatePins()
    {
        if (!m_pinUpdateRequired) return;
        m_pinUpdateRequired = false;
        Rect uv = m_mapImageLarge.uvRect;
        Rect area = m_pinRootLarge.rect;
        // Every pin goes on the large map's pin root and is shown, even when it lies outside the
        // view or the small map is open. The game also places pins on the small map and hides
        // those out of view.
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                var go = new GameObject("Pin", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(m_pinRootLarge, false);
                pin.m_uiElement = (RectTransform)go.transform;
                pin.m_uiElement.anchorMin = pin.m_uiElement.anchorMax = Vector2.zero;
                pin.m_uiElement.sizeDelta = new Vector2(24f, 24f);
                var nameObject = new GameObject("PinName", typeof(RectTransform), typeof(TextMeshProUGUI));
                nameObject.transform.SetParent(go.transform, false);
                pin.m_NamePinData = new PinNameData { PinNameGameObject = nameObject, PinNameText = nameObject.GetComponent<TextMeshProUGUI>() };
            }
            pin.m_uiElement.GetComponent<Image>().sprite = pin.m_icon;
            Vector2 at = MapPoint(pin.m_pos);
            pin.m_uiElement.anchoredPosition = new Vector2((at.x - uv.x) / uv.width * area.width, (at.y - uv.y) / uv.height * area.height);
            pin.m_uiElement.gameObject.SetActive(true);
            PinNameData names = pin.m_NamePinData!;
            names.PinNameGameObject!.SetActive(true);
            names.PinNameText!.text = pin.m_name;
            names.PinNameText.enabled = true;
        }
    }

    /// <summary>Where a world point lies on the map texture, from 0 to 1 on each axis.</summary>
    internal Vector2 MapPoint(Vector3 world)
    {
        float size = m_textureSize * m_pixelSize;
        return new Vector2(world.x / size + 0.5f, world.z / size + 0.5f);
    }

    /// <summary>A view of the given width centred on the point, with the image's aspect ratio.</summary>
    private Rect View(Vector3 center, float width, RawImage image)
    {
        Rect r = image.rectTransform.rect;
        float height = width * r.height / r.width;
        Vector2 at = MapPoint(center);
        return new Rect(at.x - width / 2f, at.y - height / 2f, width, height);
    }
}
