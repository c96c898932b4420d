/*
 * Overlays safe-zone outlines on the game's large and small map images by attaching mesh-building
 * UI graphics as children of those images and rebuilding their meshes on a short timer or whenever
 * the visible map window moves. Zone polygons come from SafeZoneManager.GetAllZones, in-progress
 * outline points from AegisDomeMapEditor, and overall visibility from AegisDomePinFilter, which
 * the filter button toggles. A separate ring graphic renders a soft-edged disc textured from the
 * map material's cloud or fog texture, and a panel graphic draws every zone across the whole map
 * at once. EnsureGraphic has to run before the large and small overlays exist, and each graphic
 * draws nothing while Minimap.instance is null.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AegisDome
{
    /// <summary>
    /// Converts each zone's world XZ polygon into map-image pixels through the map's current
    /// uvRect, so outlines follow panning and zooming; one instance is kept per map image.
    /// </summary>
    public class AegisDomeMapGraphic : MaskableGraphic
    {
        /// <summary>
        /// The map image whose uvRect (the visible window of the whole map) and rect drive every
        /// coordinate conversion; Update and OnPopulateMesh do nothing until Init sets it.
        /// </summary>
        private RawImage m_mapImage;
        private bool m_isSmallMap;
        /// <summary>
        /// The uvRect used for the last rebuild; a mismatch means the map was panned or zoomed and
        /// forces an immediate redraw.
        /// </summary>
        private Rect m_lastUvRect;
        
        /// <summary>
        /// Set by EnsureGraphic and recreated there when null or when its GameObject has been
        /// destroyed.
        /// </summary>
        public static AegisDomeMapGraphic LargeInstance { get; private set; }
        public static AegisDomeMapGraphic SmallInstance { get; private set; }

        /// <summary>
        /// Must be called after the component is added, because Update and OnPopulateMesh both bail
        /// out while m_mapImage is null.
        /// </summary>
        public void Init(RawImage mapImage, bool isSmallMap)
        {
            m_mapImage = mapImage;
            m_isSmallMap = isSmallMap;
            raycastTarget = false; // Let clicks pass through to the map
        }

        /// <summary>
        /// Can be called repeatedly: a child that already carries the expected name is reused
        /// instead of creating a duplicate, and an instance is rebuilt only when it is missing or
        /// its GameObject has been destroyed.
        /// </summary>
        public static void EnsureGraphic(Minimap minimap)
        {
            if (minimap == null) return;

            if (minimap.m_mapImageLarge != null && (LargeInstance == null || LargeInstance.gameObject == null))
            {
                Transform existing = minimap.m_mapImageLarge.transform.Find("AegisDome_MapGraphic_Large");
                // Reusing the named child means a second call finds the existing object instead of
                // stacking a new overlay on top of it.
                GameObject go = existing != null ? existing.gameObject : new GameObject("AegisDome_MapGraphic_Large", typeof(RectTransform));
                go.transform.SetParent(minimap.m_mapImageLarge.transform, false);
                
                RectTransform rt = go.GetComponent<RectTransform>();
                ResetRect(rt);
                
                // Reuses the component if it is already attached, so repeated setup does not add a
                // second graphic to the same object.
                LargeInstance = go.GetComponent<AegisDomeMapGraphic>() ?? go.AddComponent<AegisDomeMapGraphic>();
                LargeInstance.Init(minimap.m_mapImageLarge, false);
                // UI renders later siblings on top, so moving the overlay last keeps outlines
                // above anything else parented to the map image.
                go.transform.SetAsLastSibling();
            }

            if (minimap.m_mapImageSmall != null && (SmallInstance == null || SmallInstance.gameObject == null))
            {
                Transform existing = minimap.m_mapImageSmall.transform.Find("AegisDome_MapGraphic_Small");
                GameObject go = existing != null ? existing.gameObject : new GameObject("AegisDome_MapGraphic_Small", typeof(RectTransform));
                go.transform.SetParent(minimap.m_mapImageSmall.transform, false);
                
                RectTransform rt = go.GetComponent<RectTransform>();
                ResetRect(rt);
                
                SmallInstance = go.GetComponent<AegisDomeMapGraphic>() ?? go.AddComponent<AegisDomeMapGraphic>();
                SmallInstance.Init(minimap.m_mapImageSmall, true);
                go.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Stretching the anchors to the full parent with zero size delta makes this rect equal the
        /// map image's rect, which WorldToLocal relies on when it places vertices using
        /// m_mapImage.rectTransform.rect.
        /// </summary>
        private static void ResetRect(RectTransform rt)
        {
            if (rt == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Rebuilds the mesh immediately when the uvRect changes, every frame while an outline is
        /// being drawn so the rubber-band line tracks the cursor, and otherwise about every 0.1 s
        /// so the pulsing alpha animates.
        /// </summary>
        private void Update()
        {
            if (Minimap.instance == null || m_mapImage == null) return;

            // Only active when correct mode is open/shown (large for large, small for small)
            bool isCorrectMode = m_isSmallMap
                ? Minimap.instance.m_mode == Minimap.MapMode.Small
                : Minimap.instance.m_mode == Minimap.MapMode.Large;

            if (!isCorrectMode) return;

            bool uvChanged = m_mapImage.uvRect != m_lastUvRect;
            // Only the large map shows the editor's drawing overlay, so only it needs per-frame
            // rebuilds in drawing mode.
            bool needsPulseUpdate = !m_isSmallMap && AegisDomeMapEditor.IsEditorOpen && AegisDomeMapEditor.IsDrawingMode;

            m_pulseTimer += Time.deltaTime;
            if (uvChanged || needsPulseUpdate || m_pulseTimer >= 0.1f)
            {
                // Every rebuild resets the timer, including rebuilds caused by a uvRect change, so
                // the next timed refresh comes 0.1 s later.
                m_pulseTimer = 0f;
                m_lastUvRect = m_mapImage.uvRect;
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// Seconds since the last rebuild, shared by all three redraw triggers in Update.
        /// </summary>
        private float m_pulseTimer = 0f;

        /// <summary>
        /// Zones are emitted first and the editor overlay after, so markers and preview lines land
        /// on top; the mesh is cleared first, so any early return leaves the graphic empty.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            // When AegisDomePinFilter hides the overlay the mesh stays empty, which hides every
            // outline on both maps.
            if (Minimap.instance == null || m_mapImage == null || !AegisDomePinFilter.IsVisible) return;

            // Only render on the active player map
            if (m_isSmallMap && Minimap.instance.m_mode != Minimap.MapMode.Small) return;
            if (!m_isSmallMap && Minimap.instance.m_mode != Minimap.MapMode.Large) return;

            Rect uvRect = m_mapImage.uvRect;
            Rect rect = m_mapImage.rectTransform.rect;

            // Colors
            float activePulse = 0.55f + 0.35f * Mathf.Sin(Time.time * 2.5f);
            Color activeColor = new Color(0.15f, 0.75f, 1f, activePulse); // Deep Sky Blue

            float depletedPulse = 0.55f + 0.35f * Mathf.Sin(Time.time * 3.5f);
            Color depletedColor = new Color(1f, 0.15f, 0.15f, depletedPulse); // Pulsing Red

            // Line width scaling
            float lineWidth = m_isSmallMap ? 2.2f : 3.5f;

            // 1. Draw all active/depleted safe zone boundaries
            foreach (KeyValuePair<ZDOID, SafeZoneData> kvp in SafeZoneManager.GetAllZones())
            {
                SafeZoneData data = kvp.Value;
                // Fewer than three points cannot enclose an area, so such zones are skipped along
                // with hidden ones.
                if (!data.IsVisibleOnMap || data.PolygonXZ == null || data.PolygonXZ.Length < 3) continue;

                // A zone counts as active only if it is flagged active and still has fuel; an
                // active zone with zero fuel is drawn red.
                Color c = (data.IsActive && data.Fuel > 0) ? activeColor : depletedColor;
                DrawPolygon(vh, data.PolygonXZ, c, lineWidth, true, uvRect, rect);
            }

            // 2. Draw real-time boundary being drawn in Create Mode (only on the world map, not mini-map widget)
            if (!m_isSmallMap && AegisDomeMapEditor.IsEditorOpen && AegisDomeMapEditor.ActiveStone != null && AegisDomeMapEditor.IsDrawingMode)
            {
                List<Vector2> drawPoints = AegisDomeMapEditor.GetCurrentDrawingPoints();
                Color drawingCyan = new Color(0.3f, 0.85f, 1f, 1f);

                if (drawPoints.Count > 0)
                {
                    // Draw markers for each drawn vertex (squares)
                    for (int i = 0; i < drawPoints.Count; i++)
                    {
                        Vector2 localMarker = WorldToLocal(new Vector3(drawPoints[i].x, 0, drawPoints[i].y), uvRect, rect);
                        // Make the first marker large and highlighted in green as the closure target
                        Color markerCol = (i == 0 && drawPoints.Count >= 3) ? new Color(0.2f, 1f, 0.3f, 1f) : drawingCyan;
                        float markerSize = i == 0 ? 12f : 8f;
                        DrawSquare(vh, localMarker, markerSize, markerCol);
                    }

                    // Draw persistent lines between placed points
                    if (drawPoints.Count > 1)
                    {
                        // Drawn open (close false), so n points give n-1 segments and the closing
                        // edge appears only as the snap preview below.
                        DrawPolygon(vh, drawPoints.ToArray(), drawingCyan, 3f, false, uvRect, rect);
                    }

                    // Draw dynamic preview rubber-band line from last vertex to current cursor position
                    Vector3 worldMouse3D = MinimapHelper.ScreenToWorld(Minimap.instance, ZInput.pointerPosition);
                    Vector2 worldMouse = new Vector2(worldMouse3D.x, worldMouse3D.z);

                    Vector2 localLast = WorldToLocal(new Vector3(drawPoints[drawPoints.Count - 1].x, 0, drawPoints[drawPoints.Count - 1].y), uvRect, rect);
                    Vector2 localMouse = WorldToLocal(new Vector3(worldMouse.x, 0, worldMouse.y), uvRect, rect);

                    // Snap radius in world units, scaled with the map zoom (at least 25)
                    float worldDistanceThreshold = Mathf.Max(25f, Minimap.instance.m_mapImageLarge.uvRect.height * 180f);
                    // Snapping is offered only when a polygon could be closed, meaning at least
                    // three points, and the cursor is within the radius of the first point.
                    bool isSnappingToStart = drawPoints.Count >= 3 && Vector2.Distance(worldMouse, drawPoints[0]) < worldDistanceThreshold;

                    if (isSnappingToStart)
                    {
                        // If hovering within the snap radius of the starting point, show bright green preview highlight line
                        Vector2 localStart = WorldToLocal(new Vector3(drawPoints[0].x, 0, drawPoints[0].y), uvRect, rect);
                        DrawLine(vh, localLast, localStart, new Color(0.2f, 1f, 0.3f, 1f), 4f);
                    }
                    else
                    {
                        // Standard cyan rubber band follow line
                        DrawLine(vh, localLast, localMouse, new Color(0.3f, 0.85f, 1f, 0.7f), 2.5f);
                    }
                }
            }
        }

        /// <summary>
        /// WorldToMapPoint yields a position normalized across the whole map, which is re-expressed
        /// as a fraction of the visible uvRect and then scaled into rect; for example nx 0.55 with
        /// xMin 0.5 and width 0.1 gives 0.5, the horizontal center of the image, while points
        /// outside the window land outside the rect.
        /// </summary>
        private Vector2 WorldToLocal(Vector3 worldPos, Rect uvRect, Rect rect)
        {
            MinimapExtensions.WorldToMapPoint(Minimap.instance, worldPos, out float nx, out float ny);
            float uv_x = (nx - uvRect.xMin) / uvRect.width;
            float uv_y = (ny - uvRect.yMin) / uvRect.height;
            return new Vector2(rect.xMin + uv_x * rect.width, rect.yMin + uv_y * rect.height);
        }

        /// <summary>
        /// When close is true the modulo wraps the last point back to the first, giving Length
        /// segments; when false the loop runs Length-1 times, so an empty or one-point array draws
        /// nothing.
        /// </summary>
        private void DrawPolygon(VertexHelper vh, Vector2[] poly, Color color, float width, bool close, Rect uvRect, Rect rect)
        {
            int count = close ? poly.Length : poly.Length - 1;
            for (int i = 0; i < count; i++)
            {
                Vector2 p1 = poly[i];
                Vector2 p2 = poly[(i + 1) % poly.Length];

                Vector2 local1 = WorldToLocal(new Vector3(p1.x, 0, p1.y), uvRect, rect);
                Vector2 local2 = WorldToLocal(new Vector3(p2.x, 0, p2.y), uvRect, rect);

                DrawLine(vh, local1, local2, color, width);
            }
        }

        /// <summary>
        /// Each segment becomes a quad offset half the width to either side along the
        /// perpendicular; from (0,0) to (10,0) at width 4 gives a normal of (0,2) and corners
        /// (0,-2),(0,2),(10,2),(10,-2). Segments under 0.01 units are skipped before the direction
        /// is normalized.
        /// </summary>
        private void DrawLine(VertexHelper vh, Vector2 from, Vector2 to, Color color, float width)
        {
            Vector2 diff = to - from;
            float dist = diff.magnitude;
            if (dist < 0.01f) return;

            diff /= dist;
            Vector2 normal = new Vector2(-diff.y, diff.x) * (width * 0.5f);

            // Triangle indices are relative to the current vertex count, so quads can be appended
            // after any earlier geometry in the same mesh.
            int startVertIdx = vh.currentVertCount;
            vh.AddVert(from - normal, color, Vector2.zero);
            vh.AddVert(from + normal, color, Vector2.zero);
            vh.AddVert(to + normal, color, Vector2.zero);
            vh.AddVert(to - normal, color, Vector2.zero);

            vh.AddTriangle(startVertIdx + 0, startVertIdx + 1, startVertIdx + 2);
            vh.AddTriangle(startVertIdx + 0, startVertIdx + 2, startVertIdx + 3);
        }

        /// <summary>
        /// Axis-aligned square centered on the point, built from the same two-triangle quad layout
        /// as DrawLine.
        /// </summary>
        private void DrawSquare(VertexHelper vh, Vector2 center, float size, Color color)
        {
            int startVertIdx = vh.currentVertCount;
            float halfSize = size * 0.5f;

            vh.AddVert(new Vector2(center.x - halfSize, center.y - halfSize), color, Vector2.zero);
            vh.AddVert(new Vector2(center.x - halfSize, center.y + halfSize), color, Vector2.zero);
            vh.AddVert(new Vector2(center.x + halfSize, center.y + halfSize), color, Vector2.zero);
            vh.AddVert(new Vector2(center.x + halfSize, center.y - halfSize), color, Vector2.zero);

            vh.AddTriangle(startVertIdx + 0, startVertIdx + 1, startVertIdx + 2);
            vh.AddTriangle(startVertIdx + 0, startVertIdx + 2, startVertIdx + 3);
        }
    }

    // ────────────────────────────────────────────────────────
    // AegisDomeCloudOrbGraphic: Annular cloud ring textured with the map's cloud/fog texture
    // ────────────────────────────────────────────────────────
    public class AegisDomeCloudOrbGraphic : MaskableGraphic
    {
        /// <summary>
        /// Multiplies every UV, so with 1.4 the center samples (0.7,0.7) and the outer ring spans
        /// UVs from 0 to 1.4, repeating part of the texture.
        /// </summary>
        public float UVScale = 1.4f;
        /// <summary>
        /// UV units per second added to the material's texture offset in Update, which drifts the
        /// texture across the disc.
        /// </summary>
        public Vector2 ScrollSpeed = new Vector2(0.015f, 0.01f);
        /// <summary>
        /// Fraction of the outer radius where the fully opaque inner disc ends and the fade to
        /// transparent begins.
        /// </summary>
        public float InnerRadiusRatio = 0.7f;

        private Vector2 m_uvOffset = Vector2.zero;
        private Texture m_cloudTexture;
        private Material m_runtimeMaterial;

        /// <summary>
        /// The lookup is retried on every access while no texture has been found, and white is
        /// returned until one appears.
        /// </summary>
        public override Texture mainTexture
        {
            get
            {
                if (m_cloudTexture == null)
                {
                    m_cloudTexture = GetVanillaCloudTexture();
                }
                return m_cloudTexture != null ? m_cloudTexture : Texture2D.whiteTexture;
            }
        }

        /// <summary>
        /// Creates one material per instance on first access and reassigns the texture every time,
        /// so a texture found later still replaces the white fallback.
        /// </summary>
        public override Material materialForRendering
        {
            get
            {
                if (m_runtimeMaterial == null)
                {
                    Shader s = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
                    m_runtimeMaterial = new Material(s);
                }
                m_runtimeMaterial.mainTexture = mainTexture;
                return m_runtimeMaterial;
            }
        }

        /// <summary>
        /// Lookup order is the large map's "_CloudTex", then its "_FogLayerTex", then the small
        /// map's "_CloudTex"; it returns null if Minimap.instance or every lookup is missing.
        /// </summary>
        private static Texture GetVanillaCloudTexture()
        {
            if (Minimap.instance != null)
            {
                if (Minimap.instance.m_mapImageLarge != null && Minimap.instance.m_mapImageLarge.material != null)
                {
                    Texture t = Minimap.instance.m_mapImageLarge.material.GetTexture("_CloudTex");
                    if (t != null) return t;
                    t = Minimap.instance.m_mapImageLarge.material.GetTexture("_FogLayerTex");
                    if (t != null) return t;
                }
                if (Minimap.instance.m_mapImageSmall != null && Minimap.instance.m_mapImageSmall.material != null)
                {
                    Texture t = Minimap.instance.m_mapImageSmall.material.GetTexture("_CloudTex");
                    if (t != null) return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Subtracting 10 once the offset passes 10 keeps the value bounded; the offset reaches the
        /// material only after materialForRendering has created it.
        /// </summary>
        private void Update()
        {
            m_uvOffset += ScrollSpeed * Time.deltaTime;
            if (m_uvOffset.x > 10f) m_uvOffset.x -= 10f;
            if (m_uvOffset.y > 10f) m_uvOffset.y -= 10f;

            if (m_runtimeMaterial != null)
            {
                m_runtimeMaterial.mainTextureOffset = m_uvOffset;
            }
        }

        /// <summary>
        /// Vertex 0 is the center, vertices 1 to 48 form the inner ring and 49 to 96 the outer
        /// ring; the radius is half the smaller side, so a 200x100 rect gives an outer radius of 50
        /// and an inner radius of 35.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            Rect r = rectTransform.rect;
            float w = Mathf.Min(r.width, r.height) * 0.5f;
            Vector2 center = r.center;

            int segments = 48;
            float innerRadius = w * InnerRadiusRatio;

            Color innerColor = color; // Inner disc color (opacity = color.a)
            // The outer ring keeps the RGB but has zero alpha, so the band between the rings fades
            // out and gives the disc a soft edge.
            Color outerColor = new Color(color.r, color.g, color.b, 0f); // Outer fade

            vh.AddVert(center, innerColor, new Vector2(0.5f, 0.5f) * UVScale);

            for (int i = 0; i < segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);

                Vector2 pos = center + new Vector2(cos, sin) * innerRadius;
                // UV radius grows in proportion to position radius (0.35 here against 0.5 at the
                // outer ring), so the texture is not stretched across the fade band.
                Vector2 uv = new Vector2(cos, sin) * (InnerRadiusRatio * 0.5f) * UVScale + new Vector2(0.5f, 0.5f) * UVScale;

                vh.AddVert(pos, innerColor, uv);
            }

            for (int i = 0; i < segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);

                Vector2 pos = center + new Vector2(cos, sin) * w;
                Vector2 uv = new Vector2(cos, sin) * 0.5f * UVScale + new Vector2(0.5f, 0.5f) * UVScale;

                vh.AddVert(pos, outerColor, uv);
            }

            // Fan of 48 triangles from the center to the inner ring, wrapping from the last
            // segment back to the first through the modulo.
            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                vh.AddTriangle(0, 1 + i, 1 + next);
            }

            int innerStart = 1;
            int outerStart = 1 + segments;

            // Each segment between the rings is one quad split into two triangles, with the same
            // wrap at segment 47.
            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                int iInner = innerStart + i;
                int iInnerNext = innerStart + next;
                int iOuter = outerStart + i;
                int iOuterNext = outerStart + next;

                vh.AddTriangle(iInner, iOuter, iInnerNext);
                vh.AddTriangle(iInnerNext, iOuter, iOuterNext);
            }
        }

        /// <summary>
        /// The material was created with new Material at runtime, so it is destroyed here along
        /// with the component.
        /// </summary>
        protected override void OnDestroy()
        {
            if (m_runtimeMaterial != null)
            {
                Object.Destroy(m_runtimeMaterial);
                m_runtimeMaterial = null;
            }
            base.OnDestroy();
        }
    }

    // ────────────────────────────────────────────────────────
    // AegisDomeMiniMapGraphic: MaskableGraphic drawing zone paths inside the editor panel's cloud orb
    // ────────────────────────────────────────────────────────
    public class AegisDomeMiniMapGraphic : MaskableGraphic
    {
        /// <summary>
        /// Seconds since the last rebuild while the editor panel is active.
        /// </summary>
        private float m_timer = 0f;

        /// <summary>
        /// Redraws about every 0.1 s, and only while the editor panel is active in the hierarchy,
        /// which keeps the pulse colors animating.
        /// </summary>
        private void Update()
        {
            if (AegisDomeEditorUI.Instance != null && AegisDomeEditorUI.Instance.gameObject.activeInHierarchy)
            {
                m_timer += Time.deltaTime;
                if (m_timer >= 0.1f)
                {
                    m_timer = 0f;
                    SetVerticesDirty();
                }
            }
        }

        /// <summary>
        /// Unlike the map overlays, this ignores uvRect and the pin filter, so the rect always
        /// shows the entire map with every zone that has at least three points.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Minimap.instance == null) return;

            Rect rect = rectTransform.rect;
            float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 3.5f);

            Color cyan = new Color(0.2f, 0.95f, 1f, 0.95f);
            Color redPulse = new Color(1f, 0.2f, 0.2f, pulse);
            Color gold = new Color(1f, 0.95f, 0.3f, 1f);
            Color mintPulse = new Color(0.3f, 1f, 0.4f, pulse);

            foreach (KeyValuePair<ZDOID, SafeZoneData> kvp in SafeZoneManager.GetAllZones())
            {
                SafeZoneData data = kvp.Value;
                if (data.PolygonXZ == null || data.PolygonXZ.Length < 3) continue;

                // Array equality here compares references, so a zone counts as edited only if
                // GetPolygon returns the very array the zone stores.
                bool isBeingEdited = AegisDomeMapEditor.ActiveStone != null && AegisDomeMapEditor.ActiveStone.GetPolygon() == data.PolygonXZ;
                // Red for a depleted or inactive zone overrides the mint edit highlight; a gold
                // dot marks each stone's position.
                Color polyCol = (!data.IsActive || data.Fuel <= 0) ? redPulse : (isBeingEdited ? mintPulse : cyan);

                DrawPolygon(vh, data.PolygonXZ, polyCol, 2f, rect);
                Vector2 centerLocal = WorldToLocal(data.StonePosition, rect);
                DrawDot(vh, centerLocal, 3.5f, gold);
            }

            // The in-progress outline is drawn as an open amber polyline with no cursor preview,
            // and it needs only an open editor in drawing mode, not an active stone.
            if (AegisDomeMapEditor.IsEditorOpen && AegisDomeMapEditor.IsDrawingMode)
            {
                List<Vector2> drawPoints = AegisDomeMapEditor.GetCurrentDrawingPoints();
                if (drawPoints.Count > 1)
                {
                    DrawPolygon(vh, drawPoints.ToArray(), new Color(1f, 0.8f, 0.2f, 0.95f), 1.8f, rect, false);
                }
            }
        }

        /// <summary>
        /// The normalized map point maps straight onto the rect; nx 0.25 with xMin -50 and width
        /// 100 gives -25.
        /// </summary>
        private Vector2 WorldToLocal(Vector3 worldPos, Rect rect)
        {
            MinimapExtensions.WorldToMapPoint(Minimap.instance, worldPos, out float nx, out float ny);
            return new Vector2(rect.xMin + nx * rect.width, rect.yMin + ny * rect.height);
        }

        /// <summary>
        /// Same segment rules as the large-map version, but closing is on by default and the rect
        /// covers the whole map.
        /// </summary>
        private void DrawPolygon(VertexHelper vh, Vector2[] poly, Color color, float width, Rect rect, bool close = true)
        {
            int count = close ? poly.Length : poly.Length - 1;
            for (int i = 0; i < count; i++)
            {
                Vector2 p1 = poly[i];
                Vector2 p2 = poly[(i + 1) % poly.Length];

                Vector2 local1 = WorldToLocal(new Vector3(p1.x, 0, p1.y), rect);
                Vector2 local2 = WorldToLocal(new Vector3(p2.x, 0, p2.y), rect);

                DrawLine(vh, local1, local2, color, width);
            }
        }

        private void DrawLine(VertexHelper vh, Vector2 from, Vector2 to, Color color, float width)
        {
            Vector2 diff = to - from;
            float dist = diff.magnitude;
            if (dist < 0.01f) return;

            diff /= dist;
            Vector2 normal = new Vector2(-diff.y, diff.x) * (width * 0.5f);

            int startVertIdx = vh.currentVertCount;
            vh.AddVert(from - normal, color, Vector2.zero);
            vh.AddVert(from + normal, color, Vector2.zero);
            vh.AddVert(to + normal, color, Vector2.zero);
            vh.AddVert(to - normal, color, Vector2.zero);

            vh.AddTriangle(startVertIdx + 0, startVertIdx + 1, startVertIdx + 2);
            vh.AddTriangle(startVertIdx + 0, startVertIdx + 2, startVertIdx + 3);
        }

        /// <summary>
        /// A size of 3.5 yields a square spanning 1.75 units on each side of the center.
        /// </summary>
        private void DrawDot(VertexHelper vh, Vector2 center, float size, Color color)
        {
            int startVertIdx = vh.currentVertCount;
            float halfSize = size * 0.5f;

            vh.AddVert(new Vector2(center.x - halfSize, center.y - halfSize), color, Vector2.zero);
            vh.AddVert(new Vector2(center.x - halfSize, center.y + halfSize), color, Vector2.zero);
            vh.AddVert(new Vector2(center.x + halfSize, center.y + halfSize), color, Vector2.zero);
            vh.AddVert(new Vector2(center.x + halfSize, center.y - halfSize), color, Vector2.zero);

            vh.AddTriangle(startVertIdx + 0, startVertIdx + 1, startVertIdx + 2);
            vh.AddTriangle(startVertIdx + 0, startVertIdx + 2, startVertIdx + 3);
        }
    }

    // ────────────────────────────────────────────────────────
    // Minimap Marker Filter Button Click Behavior
    // ────────────────────────────────────────────────────────
    public class AegisDomePinFilterButton : MonoBehaviour, IPointerClickHandler
    {
        public Image IconImage;
        public Image BackgroundImage;
        public Color DefaultBgColor = new Color(0.2f, 0.16f, 0.12f, 0.95f);

        /// <summary>
        /// The toggle changes global state that AegisDomeMapGraphic checks on its next mesh
        /// rebuild, which its timed refresh triggers within about 0.1 s while its map mode is
        /// shown.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            AegisDomePinFilter.ToggleVisibility();
            UpdateVisualState();
        }

        /// <summary>
        /// When hidden, the icon turns translucent grey and the background RGB is scaled to 45%
        /// with alpha kept, so the default (0.2,0.16,0.12) becomes (0.09,0.072,0.054).
        /// </summary>
        public void UpdateVisualState()
        {
            bool visible = AegisDomePinFilter.IsVisible;

            if (IconImage != null)
            {
                IconImage.color = visible ? Color.white : new Color(0.4f, 0.4f, 0.4f, 0.8f);
            }

            if (BackgroundImage != null)
            {
                BackgroundImage.color = visible ? DefaultBgColor : new Color(DefaultBgColor.r * 0.45f, DefaultBgColor.g * 0.45f, DefaultBgColor.b * 0.45f, DefaultBgColor.a);
            }
        }
    }

    /// <summary>
    /// Has no fields or methods, so attaching it only affects component lookups for this type on a
    /// GameObject.
    /// </summary>
    public class AegisDomeShiftedMarker : MonoBehaviour
    {
    }
}
