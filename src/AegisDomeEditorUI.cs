/*
 * Builds and runs the overlay that sits on the large map while a stone's zone is edited: a
 * top-left panel with status text, hint text, a pencil toggle button and an animated orb, plus a
 * pin filter button added above the map's pin icon row. EnsureUI makes a single AegisDomeEditorUI
 * under the large map root and keeps it in Instance; InitUI then builds the children hidden and
 * lets SyncState decide whether to show them. Each frame Update hides the container unless the
 * editor is open with an active stone and the map is in large mode, closes the editor on Escape or
 * the map key, and otherwise sends mouse clicks to AegisDomeMapEditor. RefreshText rebuilds both
 * texts and the pencil tint from ActiveStone and the drawing state.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace AegisDome
{
    /// <summary>
    /// Component on the "AegisDome_EditorUI" object that stretches over the large map root; the
    /// copy that EnsureUI creates is the one tracked by Instance.
    /// </summary>
    public class AegisDomeEditorUI : MonoBehaviour
    {
        /// <summary>
        /// Set only by EnsureUI. Checking Instance.gameObject == null as well as Instance == null
        /// uses Unity's destroyed-object equality, so a destroyed overlay counts as missing.
        /// </summary>
        public static AegisDomeEditorUI Instance { get; private set; }

        /// <summary>
        /// Can be called repeatedly: it builds a new overlay only when Instance is missing or
        /// destroyed, but it runs the pin filter button check on every call, and it passes
        /// Minimap.instance rather than the argument to that check.
        /// </summary>
        public static void EnsureUI(Minimap minimap)
        {
            if (minimap == null || minimap.m_largeRoot == null) return;

            // A child with this name but no live Instance is left over from an earlier overlay.
            // DestroyImmediate removes it now; a plain Destroy would keep it until the end of the
            // frame, so two children with the same name would exist side by side.
            Transform existing = minimap.m_largeRoot.transform.Find("AegisDome_EditorUI");
            if (existing != null && (Instance == null || Instance.gameObject == null))
            {
                Object.DestroyImmediate(existing.gameObject);
            }

            if (Instance == null || Instance.gameObject == null)
            {
                GameObject go = new GameObject("AegisDome_EditorUI", typeof(RectTransform));
                go.transform.SetParent(minimap.m_largeRoot.transform, false);

                RectTransform rootRect = go.GetComponent<RectTransform>();
                // Anchors 0..1 with zero offsets make the overlay cover the whole large map root
                // at any resolution.
                rootRect.anchorMin = Vector2.zero;
                rootRect.anchorMax = Vector2.one;
                rootRect.offsetMin = Vector2.zero;
                rootRect.offsetMax = Vector2.zero;

                Instance = go.AddComponent<AegisDomeEditorUI>();
                Instance.InitUI(minimap);

                // Moving it to the last sibling draws it after, and so above, the map's other
                // children.
                go.transform.SetAsLastSibling();
            }
            EnsureMainPinFilterButton(Minimap.instance);
        }

        /// <summary>
        /// Does two one-time layout changes. It moves the boss icon row up by 65 units, and it adds
        /// a button above the row that holds m_selectedIcon0. If the button already exists, it only
        /// refreshes that button's look.
        /// </summary>
        public static void EnsureMainPinFilterButton(Minimap minimap)
        {
            if (minimap == null || minimap.m_selectedIcon0 == null) return;

            // Walks up the hierarchy: boss icon, then its row, then the row's parent, which is
            // what gets shifted.
            Transform rowIcon = minimap.m_selectedIconBoss != null ? minimap.m_selectedIconBoss.transform.parent : null;
            Transform baseRow = rowIcon != null ? rowIcon.parent : null;

            if (baseRow != null && baseRow is RectTransform rowRect)
            {
                // The marker component records that the shift was done. Without it, every call
                // would push the row up another 65 units.
                if (baseRow.GetComponent<AegisDomeShiftedMarker>() == null)
                {
                    baseRow.gameObject.AddComponent<AegisDomeShiftedMarker>();
                    rowRect.anchoredPosition += new Vector2(0f, 65f);
                }
            }

            // Same walk for the pin icons: icon, then its row (the sizing and position template),
            // then the panel that holds the new button.
            Transform pinIconParent = minimap.m_selectedIcon0.transform.parent;
            Transform parentPanel = pinIconParent != null ? pinIconParent.parent : null;
            if (parentPanel == null) return;

            // Looked up by name, so a button made on an earlier call is reused and no second one
            // is added.
            Transform existingBtn = parentPanel.Find("AegisDome_RunestonePinBtn");
            if (existingBtn != null)
            {
                existingBtn.GetComponent<AegisDomePinFilterButton>()?.UpdateVisualState();
                return;
            }

            GameObject btnObj = new GameObject("AegisDome_RunestonePinBtn", typeof(RectTransform), typeof(Image));
            btnObj.transform.SetParent(parentPanel, false);

            RectTransform targetRect = pinIconParent as RectTransform;
            RectTransform btnRect = btnObj.GetComponent<RectTransform>();

            // Copies the template row's size, but only if it is over 20 units. A stretched or
            // unsized rect can report 0 or less. Example: a template of 48×48 gives a 48×48
            // button, while a sizeDelta of 0 falls back to 52×52.
            float rowHeight = (targetRect != null && targetRect.sizeDelta.y > 20f) ? targetRect.sizeDelta.y : 52f;
            float rowWidth = (targetRect != null && targetRect.sizeDelta.x > 20f) ? targetRect.sizeDelta.x : 52f;
            btnRect.sizeDelta = new Vector2(rowWidth, rowHeight);

            if (targetRect != null)
            {
                btnRect.anchorMin = targetRect.anchorMin;
                btnRect.anchorMax = targetRect.anchorMax;
                btnRect.pivot = targetRect.pivot;
                // Places the button one row height plus a 14-unit gap above the template. Example:
                // template y = -100 and height 48 give y = -100 + 48 + 14 = -38.
                btnRect.anchoredPosition = new Vector2(targetRect.anchoredPosition.x, targetRect.anchoredPosition.y + rowHeight + 14f);
            }

            // Sibling index 0 puts the button first in the panel's draw order, behind its other
            // children.
            btnObj.transform.SetSiblingIndex(0);

            Image btnBg = btnObj.GetComponent<Image>();
            btnBg.enabled = true;
            btnBg.raycastTarget = true;

            Sprite bgSprite = null;
            // Default dark brown, used only when neither the shifted row nor the panel has an
            // Image to copy.
            Color bgColor = new Color(0.2f, 0.16f, 0.12f, 0.95f);

            // Borrows the background from the shifted boss row first and from the panel second, so
            // the button matches whichever one has an Image.
            Image rowBgImg = baseRow != null ? baseRow.GetComponent<Image>() : null;

            if (rowBgImg != null)
            {
                bgSprite = rowBgImg.sprite;
                bgColor = rowBgImg.color;
            }
            else
            {
                Image parentImg = parentPanel.GetComponent<Image>();
                if (parentImg != null)
                {
                    bgSprite = parentImg.sprite;
                    bgColor = parentImg.color;
                }
            }

            if (bgSprite != null)
            {
                btnBg.sprite = bgSprite;
                // Sliced mode lets a borrowed framed sprite stretch to the button's size without
                // distorting its borders.
                btnBg.type = Image.Type.Sliced;
            }
            btnBg.color = bgColor;

            GameObject iconObj = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObj.transform.SetParent(btnObj.transform, false);

            RectTransform iconRect = iconObj.GetComponent<RectTransform>();
            // Anchors at 12% and 88% inset the icon by 12% on each side of the button, with zero
            // sizeDelta so it fills exactly that area.
            iconRect.anchorMin = new Vector2(0.12f, 0.12f);
            iconRect.anchorMax = new Vector2(0.88f, 0.88f);
            iconRect.sizeDelta = Vector2.zero;
            iconRect.anchoredPosition = Vector2.zero;

            Image iconImg = iconObj.GetComponent<Image>();
            iconImg.sprite = AegisDomePlugin.RunestonePinSprite;
            iconImg.color = Color.white;
            iconImg.preserveAspect = true;
            // With raycasts off on the icon, clicks fall through to the background Image, which is
            // the button's raycast target.
            iconImg.raycastTarget = false;

            AegisDomePinFilterButton filterBtn = btnObj.AddComponent<AegisDomePinFilterButton>();
            filterBtn.IconImage = iconImg;
            filterBtn.BackgroundImage = btnBg;
            // Kept so the filter button can return to this base color after any tint that
            // UpdateVisualState applies.
            filterBtn.DefaultBgColor = bgColor;
            filterBtn.UpdateVisualState();
        }

        /// <summary>
        /// m_rootContainer is the single switch for showing or hiding the overlay. Hiding this
        /// child instead of the component's own GameObject keeps Update running and does not
        /// trigger OnDisable.
        /// </summary>
        private GameObject m_rootContainer;
        private GameObject m_panelRoot;
        private TextMeshProUGUI m_statusText;
        private TextMeshProUGUI m_hintText;
        private Button m_pencilButton;
        private Image m_pencilButtonBg;
        private Image m_pencilIconImg;

        /// <summary>
        /// Runs when the large map root turns active again. It hides the overlay if there is no
        /// editing session, otherwise it resyncs, and in both cases it makes sure the pin filter
        /// button exists.
        /// </summary>
        private void OnEnable()
        {
            if (!AegisDomeMapEditor.IsEditorOpen || AegisDomeMapEditor.ActiveStone == null)
            {
                if (m_rootContainer != null)
                {
                    m_rootContainer.SetActive(false);
                }
            }
            else
            {
                SyncState();
            }
            EnsureMainPinFilterButton(Minimap.instance);
        }

        /// <summary>
        /// Runs when this object or a parent is disabled, for example when the large map root is
        /// hidden. That ends any open editing session.
        /// </summary>
        private void OnDisable()
        {
            AegisDomeMapEditor.CloseEditor(false);
        }

        /// <summary>
        /// Makes a text element stretched between the given anchors with zero offsets. It borrows
        /// the font and material of the map's biome name label when the minimap exists; otherwise
        /// it keeps TextMeshPro's default. Long text is cut with an ellipsis, and raycasts are off
        /// so the text never takes clicks.
        /// </summary>
        private TextMeshProUGUI CreateCleanText(Transform parent, string name, string defaultText, Vector2 anchorMin, Vector2 anchorMax, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);

            TextMeshProUGUI txt = go.AddComponent<TextMeshProUGUI>();
            if (Minimap.instance != null && Minimap.instance.m_biomeNameLarge != null)
            {
                txt.font = Minimap.instance.m_biomeNameLarge.font;
                txt.fontSharedMaterial = Minimap.instance.m_biomeNameLarge.fontSharedMaterial;
            }
            txt.text = defaultText;
            txt.fontSize = fontSize;
            txt.alignment = alignment;
            txt.color = color;
            txt.richText = true;
            txt.raycastTarget = false;
            txt.overflowMode = TextOverflowModes.Ellipsis;
            return txt;
        }

        /// <summary>
        /// Builds the hierarchy container → panel → (TopBox with status and hint text, pencil
        /// button, orb). The fields it fills are the ones RefreshText and Update read later.
        /// </summary>
        private void InitUI(Minimap minimap)
        {
            m_rootContainer = new GameObject("Container", typeof(RectTransform));
            m_rootContainer.transform.SetParent(transform, false);
            RectTransform rootRect = m_rootContainer.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            // Panel
            m_panelRoot = new GameObject("AegisDome_StoneMenuPanel", typeof(RectTransform), typeof(Image));
            m_panelRoot.transform.SetParent(m_rootContainer.transform, false);
            RectTransform panelRect = m_panelRoot.GetComponent<RectTransform>();
            // The anchor and pivot at the top-left corner, plus a (25, -25) offset, pin the
            // 450×345 panel 25 units in from the map's top-left corner.
            panelRect.anchorMin = new Vector2(0f, 1f);
            panelRect.anchorMax = new Vector2(0f, 1f);
            panelRect.pivot = new Vector2(0f, 1f);
            panelRect.anchoredPosition = new Vector2(25f, -25f);
            panelRect.sizeDelta = new Vector2(450f, 345f);

            Image panelImg = m_panelRoot.GetComponent<Image>();
            panelImg.sprite = AegisDomePlugin.MenuBgSprite;
            panelImg.color = Color.white;
            panelImg.type = Image.Type.Simple;

            GameObject topBox = new GameObject("TopBox", typeof(RectTransform));
            topBox.transform.SetParent(m_panelRoot.transform, false);
            RectTransform topRect = topBox.GetComponent<RectTransform>();
            // In a 450×345 panel these fractions make TopBox span about x 27–420.75 and y
            // 169–315.7.
            topRect.anchorMin = new Vector2(0.06f, 0.49f);
            topRect.anchorMax = new Vector2(0.935f, 0.915f);
            topRect.offsetMin = Vector2.zero;
            topRect.offsetMax = Vector2.zero;

            // The status text takes the top 64% of TopBox (from 0.32 to 0.96) and the hint text
            // takes the strip below it. Each call passes four translations to AegisDomePlugin.T.
            m_statusText = CreateCleanText(topBox.transform, "StatusListText", "AegisDome", new Vector2(0.05f, 0.32f), new Vector2(0.95f, 0.96f), 13.5f, TextAlignmentOptions.TopLeft, Color.white);
            m_hintText = CreateCleanText(topBox.transform, "HintText", AegisDomePlugin.T("Click [Pencil] to draw a safe zone.", "Нажмите [Карандаш], чтобы нарисовать область защиты.", "Натисніть [Олівець], щоб намалювати захисну область.", "Haz clic en el [Lápiz] para dibujar un área protegida."), new Vector2(0.03f, 0.04f), new Vector2(0.97f, 0.32f), 11.0f, TextAlignmentOptions.Center, new Color(0.82f, 0.92f, 1f, 0.9f));

            // Pencil button
            GameObject pencilSquareBtnGo = new GameObject("PencilSquareBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            pencilSquareBtnGo.transform.SetParent(m_panelRoot.transform, false);
            RectTransform pencilSquareRect = pencilSquareBtnGo.GetComponent<RectTransform>();
            // In the 450×345 panel the pencil button covers about x 76.5–159.75 and y 41.4–124.2,
            // in the panel's lower left.
            pencilSquareRect.anchorMin = new Vector2(0.17f, 0.12f);
            pencilSquareRect.anchorMax = new Vector2(0.355f, 0.36f);
            pencilSquareRect.offsetMin = Vector2.zero;
            pencilSquareRect.offsetMax = Vector2.zero;

            m_pencilButtonBg = pencilSquareBtnGo.GetComponent<Image>();
            // The background is transparent, but the Image still exists to receive raycasts, so
            // the button stays clickable.
            m_pencilButtonBg.color = Color.clear;
            m_pencilButton = pencilSquareBtnGo.GetComponent<Button>();
            // A click only switches drawing mode. The pencil tint and hint text change when
            // RefreshText next runs.
            m_pencilButton.onClick.AddListener(() =>
            {
                AegisDomeMapEditor.ToggleDrawingMode();
            });

            // Normal state is fully clear; hover and press add white at 0.15 and 0.3 alpha, so
            // feedback appears only while the button is being used.
            ColorBlock colors = m_pencilButton.colors;
            colors.normalColor = Color.clear;
            colors.highlightedColor = new Color(1f, 1f, 1f, 0.15f);
            colors.pressedColor = new Color(1f, 1f, 1f, 0.3f);
            m_pencilButton.colors = colors;

            GameObject pencilIconGo = new GameObject("PencilIcon", typeof(RectTransform), typeof(Image));
            pencilIconGo.transform.SetParent(pencilSquareBtnGo.transform, false);
            RectTransform pencilIconRect = pencilIconGo.GetComponent<RectTransform>();
            pencilIconRect.anchorMin = new Vector2(0.18f, 0.18f);
            pencilIconRect.anchorMax = new Vector2(0.82f, 0.82f);
            pencilIconRect.offsetMin = Vector2.zero;
            pencilIconRect.offsetMax = Vector2.zero;

            m_pencilIconImg = pencilIconGo.GetComponent<Image>();
            m_pencilIconImg.sprite = AegisDomePlugin.PencilSprite;
            m_pencilIconImg.color = Color.white;
            m_pencilIconImg.preserveAspect = true;
            m_pencilIconImg.raycastTarget = false;

            InitCloudOrb(minimap);

            // The container starts inactive so it appears only if SyncState finds the full set of
            // conditions met.
            m_rootContainer.SetActive(false);
            SyncState();
        }

        /// <summary>
        /// Builds a 118×118 orb centered at 72% across and 22% up the panel. Two cloud layers with
        /// different scales, scroll directions, alphas and inner radius ratios sit under the zone
        /// graphic. Later siblings draw on top, so the zone graphic ends up above both cloud
        /// layers.
        /// </summary>
        private void InitCloudOrb(Minimap minimap)
        {
            GameObject orbContainer = new GameObject("AegisDome_CloudOrbContainer", typeof(RectTransform));
            orbContainer.transform.SetParent(m_panelRoot.transform, false);
            RectTransform orbContainerRect = orbContainer.GetComponent<RectTransform>();
            orbContainerRect.anchorMin = new Vector2(0.72f, 0.22f);
            orbContainerRect.anchorMax = new Vector2(0.72f, 0.22f);
            orbContainerRect.pivot = new Vector2(0.5f, 0.5f);
            orbContainerRect.anchoredPosition = Vector2.zero;
            orbContainerRect.sizeDelta = new Vector2(118f, 118f);

            GameObject cloud1 = new GameObject("CloudLayer1", typeof(RectTransform));
            cloud1.transform.SetParent(orbContainer.transform, false);
            RectTransform cloud1Rect = cloud1.GetComponent<RectTransform>();
            cloud1Rect.anchorMin = Vector2.zero;
            cloud1Rect.anchorMax = Vector2.one;
            cloud1Rect.offsetMin = Vector2.zero;
            cloud1Rect.offsetMax = Vector2.zero;
            AegisDomeCloudOrbGraphic cloud1Graphic = cloud1.AddComponent<AegisDomeCloudOrbGraphic>();
            cloud1Graphic.color = new Color(0.90f, 0.92f, 0.96f, 0.90f);
            cloud1Graphic.UVScale = 1.3f;
            cloud1Graphic.ScrollSpeed = new Vector2(0.018f, 0.012f);
            cloud1Graphic.InnerRadiusRatio = 0.72f;
            cloud1Graphic.raycastTarget = false;

            GameObject cloud2 = new GameObject("CloudLayer2", typeof(RectTransform));
            cloud2.transform.SetParent(orbContainer.transform, false);
            RectTransform cloud2Rect = cloud2.GetComponent<RectTransform>();
            cloud2Rect.anchorMin = Vector2.zero;
            cloud2Rect.anchorMax = Vector2.one;
            cloud2Rect.offsetMin = Vector2.zero;
            cloud2Rect.offsetMax = Vector2.zero;
            AegisDomeCloudOrbGraphic cloud2Graphic = cloud2.AddComponent<AegisDomeCloudOrbGraphic>();
            cloud2Graphic.color = new Color(0.78f, 0.82f, 0.88f, 0.55f);
            cloud2Graphic.UVScale = 1.9f;
            cloud2Graphic.ScrollSpeed = new Vector2(-0.014f, 0.022f);
            cloud2Graphic.InnerRadiusRatio = 0.66f;
            cloud2Graphic.raycastTarget = false;

            GameObject minimapZonesGo = new GameObject("MiniZonesGraphic", typeof(RectTransform));
            minimapZonesGo.transform.SetParent(orbContainer.transform, false);
            RectTransform minimapRect = minimapZonesGo.GetComponent<RectTransform>();
            minimapRect.anchorMin = Vector2.zero;
            minimapRect.anchorMax = Vector2.one;
            minimapRect.offsetMin = Vector2.zero;
            minimapRect.offsetMax = Vector2.zero;
            AegisDomeMiniMapGraphic minimapGraphic = minimapZonesGo.AddComponent<AegisDomeMiniMapGraphic>();
            minimapGraphic.raycastTarget = false;
        }

        /// <summary>
        /// Tests only the panel rectangle against the pointer. A click on the pencil button or
        /// panel is therefore not also passed on as a map click, while clicks anywhere else on the
        /// map go to the editor.
        /// </summary>
        private bool IsMouseOverUI()
        {
            if (m_panelRoot != null && m_panelRoot.activeInHierarchy)
            {
                RectTransform rect = m_panelRoot.transform as RectTransform;
                if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, ZInput.pointerPosition)) return true;
            }
            return false;
        }

        private void Update()
        {
            // Same condition as SyncState. Any failure hides the container, and returning early
            // skips input handling entirely.
            if (!AegisDomeMapEditor.IsEditorOpen || AegisDomeMapEditor.ActiveStone == null || Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large)
            {
                if (m_rootContainer != null && m_rootContainer.activeSelf)
                {
                    m_rootContainer.SetActive(false);
                }
                return;
            }

            // Escape is read from both ZInput and Unity's Input, plus the gamepad B button; the
            // map key is read from the "Map" binding, a raw M key and "JoyMap". Either one closes
            // the editor.
            bool isEscape = ZInput.GetKeyDown(KeyCode.Escape, true) || Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB");
            bool isMapKey = ZInput.GetButtonDown("Map") || Input.GetKeyDown(KeyCode.M) || ZInput.GetButtonDown("JoyMap");

            if (isEscape || isMapKey)
            {
                AegisDomeMapEditor.CloseEditor(true);
            }
            else
            {
                // Turns the container back on when the conditions hold again (for example after
                // switching back to the large map), brings it to the front and refreshes the text.
                if (m_rootContainer != null && !m_rootContainer.activeSelf)
                {
                    m_rootContainer.SetActive(true);
                    transform.SetAsLastSibling();
                    RefreshText();
                }

                // Handle map clicks
                if (AegisDomeMapEditor.IsDrawingMode)
                {
                    // A left click adds a point only in drawing mode and only off the panel. A
                    // result of Vector3.zero from ScreenToWorld is treated as no hit and ignored.
                    if (Input.GetMouseButtonDown(0) && !IsMouseOverUI())
                    {
                        Vector3 worldPos = MinimapHelper.ScreenToWorld(Minimap.instance, ZInput.pointerPosition);
                        if (worldPos != Vector3.zero)
                        {
                            AegisDomeMapEditor.HandleMapClick(worldPos);
                        }
                    }
                    else if (Input.GetMouseButtonDown(1) && !IsMouseOverUI())
                    {
                        Vector3 worldPos = MinimapHelper.ScreenToWorld(Minimap.instance, ZInput.pointerPosition);
                        AegisDomeMapEditor.HandleRightClick(worldPos);
                    }
                }
                else
                {
                    // Outside drawing mode only the right click is handled, which matches the hint
                    // that RMB on a zone deletes it.
                    if (Input.GetMouseButtonDown(1) && !IsMouseOverUI())
                    {
                        Vector3 worldPos = MinimapHelper.ScreenToWorld(Minimap.instance, ZInput.pointerPosition);
                        AegisDomeMapEditor.HandleRightClick(worldPos);
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the container using the same checks as Update, and refreshes it when
        /// shown. Called from OnEnable and InitUI, and public so other code can force a resync.
        /// </summary>
        public void SyncState()
        {
            bool shouldBeOpen = AegisDomeMapEditor.IsEditorOpen && AegisDomeMapEditor.ActiveStone != null && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large;
            if (m_rootContainer != null)
            {
                m_rootContainer.SetActive(shouldBeOpen);
            }

            if (shouldBeOpen)
            {
                transform.SetAsLastSibling();
                RefreshText();
            }
        }

        /// <summary>
        /// Does nothing without an active stone. Otherwise it writes a five-line rich-text status
        /// block and then sets the hint text and pencil tint from the drawing state.
        /// </summary>
        public void RefreshText()
        {
            AegisDomeStone activeStone = AegisDomeMapEditor.ActiveStone;
            if (activeStone == null) return;

            // Green for an active dome, red for inactive.
            string statusColor = activeStone.IsActiveDome() ? "#55FF55" : "#FF5555";
            string statusStr = activeStone.IsActiveDome() ? AegisDomePlugin.T("ACTIVE", "АКТИВЕН", "АКТИВНИЙ", "ACTIVA") : AegisDomePlugin.T("INACTIVE", "НЕАКТИВЕН", "НЕАКТИВНИЙ", "INACTIVA");
            // The rate is derived from the stone's area and shown with F2. Example: 0.456 shows as
            // "0.46".
            float rate = AegisDomeStone.CalculateFuelRate(activeStone.GetArea());

            string statusLabel = AegisDomePlugin.T("Status", "Статус", "Статус", "Estado");
            string fuelLabel = AegisDomePlugin.T("Fuel", "Топливо", "Паливо", "Combustible");
            string areaLabel = AegisDomePlugin.T("Area", "Площадь", "Площа", "Área");
            string consumptionLabel = AegisDomePlugin.T("Consumption", "Расход", "Витрата", "Consumo");
            string sec = AegisDomePlugin.T("s", "с", "с", "s");
            string sqm = AegisDomePlugin.T("sq.m", "кв.м", "кв.м", "m²");
            string perSec = AegisDomePlugin.T("s/s", "с/с", "с/с", "s/s");

            // A no-cost stone shows ∞. Otherwise fuel is rounded with F0, so 123.6 shows as "124"
            // followed by the seconds unit.
            string fStr = activeStone.IsNoCost() ? "∞" : $"{activeStone.GetFuel():F0} {sec}";
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"<b><size=16><color=#E2E8F0>AegisDome</color></size></b>");
            sb.AppendLine($"{statusLabel}: <b><color={statusColor}>{statusStr}</color></b>");
            sb.AppendLine($"{fuelLabel}: <color=yellow>{fStr}</color>");
            sb.AppendLine($"{areaLabel}: <color=yellow>{activeStone.GetArea():F0}</color> {sqm}");
            sb.Append($"{consumptionLabel}: <color=yellow>{rate:F2}</color> {perSec}");

            if (m_statusText != null)
            {
                m_statusText.text = sb.ToString();
            }

            if (AegisDomeMapEditor.IsDrawingMode)
            {
                // The point count drives both the counter text and which instruction is shown.
                int pts = AegisDomeMapEditor.GetCurrentDrawingPoints().Count;
                if (m_hintText != null)
                {
                    string pointsStr = AegisDomePlugin.T(
                        $"<color=#38bdf8><b>Drawing Mode</b></color> (Points: <color=yellow>{pts}</color>)\n",
                        $"<color=#38bdf8><b>Режим рисования</b></color> (Точек: <color=yellow>{pts}</color>)\n",
                        $"<color=#38bdf8><b>Режим малювання</b></color> (Точок: <color=yellow>{pts}</color>)\n",
                        $"<color=#38bdf8><b>Modo de dibujo</b></color> (Puntos: <color=yellow>{pts}</color>)\n");

                    // From three points on, the hint tells the user to click the first point to
                    // save; below three it asks for more points.
                    string pointsMsg = pts >= 3 ? 
                        AegisDomePlugin.T("<color=#55FF55>Click the 1st point to save!</color>", "<color=#55FF55>Кликните 1-ю точку для сохранения!</color>", "<color=#55FF55>Клікніть 1-шу точку для збереження!</color>", "<color=#55FF55>¡Haz clic en el primer punto para guardar!</color>") : 
                        AegisDomePlugin.T("Place points by clicking LMB on the map.", "Ставьте точки кликом ЛКМ по карте.", "Ставте точки кліком ЛКМ по карті.", "Coloca puntos haciendo clic izquierdo en el mapa.");

                    m_hintText.text = pointsStr + pointsMsg;
                }

                if (m_pencilIconImg != null)
                {
                    // While drawing, the icon turns cyan and the button gets a faint blue fill.
                    // The else branch returns them to white and clear.
                    m_pencilIconImg.color = new Color(0.25f, 0.95f, 1f, 1f);
                }
                if (m_pencilButtonBg != null)
                {
                    m_pencilButtonBg.color = new Color(0f, 0.6f, 1f, 0.22f);
                }
            }
            else
            {
                if (m_hintText != null)
                {
                    m_hintText.text = AegisDomePlugin.T(
                        "Click <b>[Pencil]</b> to create a zone.\nRMB on a zone to delete it.",
                        "Нажмите <b>[Карандаш]</b> для создания зоны.\nПКМ по зоне на карте — удалить.",
                        "Натисніть <b>[Олівець]</b> для створення зони.\nПКМ по зоні на карті — видалити.",
                        "Haz clic en <b>[Lápiz]</b> para crear una zona.\nClic derecho en una zona para eliminarla.");
                }
                if (m_pencilIconImg != null)
                {
                    m_pencilIconImg.color = Color.white;
                }
                if (m_pencilButtonBg != null)
                {
                    m_pencilButtonBg.color = Color.clear;
                }
            }
        }
    }
}
