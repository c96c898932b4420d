/*
 * The editor tracks one stone being edited and a list of XZ points the user has clicked on the
 * large map. Opening resets all state, prepares the editor UI and map graphic, and centres the map
 * on the stone. In drawing mode, each left click adds a vertex until a click near the first vertex
 * closes the shape, which is validated and saved on the stone. Right clicks undo the last vertex
 * while drawing, or otherwise delete the stone's own area. Every state change is followed by
 * SyncState or RefreshText and by marking the map graphics dirty so that UI and outlines redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AegisDome
{
    public static class AegisDomeMapEditor
    {
        /// <summary>
        /// Set by OpenEditorForStone and cleared by CloseEditor; every handler below returns early
        /// when it is null.
        /// </summary>
        public static AegisDomeStone? ActiveStone { get; private set; }
        public static bool IsEditorOpen { get; private set; } = false;
        public static bool IsDrawingMode { get; private set; } = false;
        /// <summary>
        /// Vertices in world space, with world x in Vector2.x and world z in Vector2.y.
        /// GetCurrentDrawingPoints hands out this same instance.
        /// </summary>
        private static readonly List<Vector2> s_currentDrawingPoints = new List<Vector2>();

        public static void OpenEditorForStone(AegisDomeStone stone)
        {
            // A null stone is ignored, and any editor state already open stays as it was.
            if (stone == null) return;

            ActiveStone = stone;
            IsEditorOpen = true;
            IsDrawingMode = false;
            // Clearing keeps a half-drawn contour from an earlier stone from carrying over to this
            // one.
            s_currentDrawingPoints.Clear();

            if (Minimap.instance != null)
            {
                // The UI and graphic are set up only when a minimap exists, before SyncState below
                // reads AegisDomeEditorUI.Instance.
                AegisDomeEditorUI.EnsureUI(Minimap.instance);
                AegisDomeMapGraphic.EnsureGraphic(Minimap.instance);
                Minimap.instance.ShowPointOnMap(stone.transform.position);
            }

            AegisDomeEditorUI.Instance?.SyncState();
        }

        /// <summary>
        /// CleanupStone passes true when the edited stone goes away, so the large map it was
        /// drawing on also closes.
        /// </summary>
        public static void CloseEditor(bool closeLargeMap = false)
        {
            IsEditorOpen = false;
            ActiveStone = null;
            IsDrawingMode = false;
            s_currentDrawingPoints.Clear();

            // Only the large map is switched back to small; other map modes are left alone.
            if (closeLargeMap && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
            {
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            }

            AegisDomeEditorUI.Instance?.SyncState();
        }

        public static void ToggleDrawingMode()
        {
            if (!IsEditorOpen || ActiveStone == null) return;
            IsDrawingMode = !IsDrawingMode;
            // Toggling in either direction discards the points, so turning drawing off abandons
            // the contour and turning it on starts empty.
            s_currentDrawingPoints.Clear();

            AegisDomeEditorUI.Instance?.SyncState();
            
            if (IsDrawingMode)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, AegisDomePlugin.T("Drawing Mode: Mark contour points with LMB clicks on the map.", "Режим рисования: Отмечайте контур кликами ЛКМ по карте.", "Режим малювання: Позначайте контур кліками ЛКМ по карті.", "Modo de dibujo: Marca los puntos del contorno con clic izquierdo en el mapa."));
            }
        }

        public static void HandleMapClick(Vector3 worldPoint)
        {
            if (!IsEditorOpen || !IsDrawingMode || ActiveStone == null) return;

            // The click height is dropped and world z is stored in Vector2.y.
            Vector2 pt = new Vector2(worldPoint.x, worldPoint.z);

            // Auto-close by clicking on starting point
            if (s_currentDrawingPoints.Count >= 3)
            {
                // The snap radius grows with the large map's visible UV height, with a 25 m floor.
                // Example: height 0.5 gives 90 m, while height 0.1 gives 18 m and so uses 25. With
                // no large map image the 0.1 fallback also yields 25.
                float mapSnapRadius = Mathf.Max(25f, (Minimap.instance?.m_mapImageLarge != null ? Minimap.instance.m_mapImageLarge.uvRect.height : 0.1f) * 180f);
                float distToStart = Vector2.Distance(pt, s_currentDrawingPoints[0]);
                // The closing click is not added as a vertex, because the contour wraps back to
                // point 0 on its own.
                if (distToStart < mapSnapRadius)
                {
                    CloseAndSavePolygon();
                    return;
                }
            }

            s_currentDrawingPoints.Add(pt);
            AegisDomeEditorUI.Instance?.RefreshText();
            AegisDomeMapGraphic.LargeInstance?.SetVerticesDirty();
        }

        public static void CloseAndSavePolygon()
        {
            // With fewer than 3 points this does nothing and shows no message.
            if (!IsEditorOpen || ActiveStone == null || s_currentDrawingPoints.Count < 3) return;

            // The stone receives an array copy, since the list is cleared below after a successful
            // save.
            Vector2[] pts = s_currentDrawingPoints.ToArray();
            // On failure, drawing mode and the points are kept so that the user can undo vertices
            // or keep clicking.
            if (AegisDomeValidator.ValidatePolygon(pts, ActiveStone.transform.position, out string errorMsg))
            {
                ActiveStone.SavePolygon(pts);
                SafeZoneManager.PlaySFX("sfx_malicious_ice_break", ActiveStone.transform.position);

                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, AegisDomePlugin.T("<color=#55FF55>Safe area successfully saved and ACTIVATED!</color>", "<color=#55FF55>Защитная область успешно сохранена и АКТИВИРОВАНА!</color>", "<color=#55FF55>Захисну область успішно збережено та АКТИВОВАНО!</color>", "<color=#55FF55>¡Área protegida guardada y ACTIVADA con éxito!</color>"));
                IsDrawingMode = false;
                s_currentDrawingPoints.Clear();
                
                AegisDomeEditorUI.Instance?.SyncState();
                AegisDomeMapGraphic.LargeInstance?.SetVerticesDirty();
                AegisDomeMapGraphic.SmallInstance?.SetVerticesDirty();
            }
            else
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, errorMsg);
            }
        }

        public static void HandleRightClick(Vector3 worldPoint)
        {
            if (!IsEditorOpen || ActiveStone == null) return;

            // While drawing, a right click pops the last vertex. On an empty list it leaves
            // drawing mode instead.
            if (IsDrawingMode)
            {
                if (s_currentDrawingPoints.Count > 0)
                {
                    s_currentDrawingPoints.RemoveAt(s_currentDrawingPoints.Count - 1);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, AegisDomePlugin.T("Last contour vertex removed.", "Удалена последняя вершина контура.", "Видалено останню вершину контуру.", "Último vértice del contorno eliminado."));
                    AegisDomeEditorUI.Instance?.RefreshText();
                    AegisDomeMapGraphic.LargeInstance?.SetVerticesDirty();
                }
                else
                {
                    IsDrawingMode = false;
                    AegisDomeEditorUI.Instance?.SyncState();
                    AegisDomeMapGraphic.LargeInstance?.SetVerticesDirty();
                }
            }
            else
            {
                // Check if right-clicking inside current stone's area
                Vector2 pt = new Vector2(worldPoint.x, worldPoint.z);
                // The stone's own area is checked first, so a click inside it deletes it even
                // where another zone overlaps.
                Vector2[]? poly = ActiveStone.GetPolygon();
                if (poly != null && SafeZoneGeometry.IsPointInPolygon(pt, poly))
                {
                    ActiveStone.ClearPolygon();
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, AegisDomePlugin.T("Safe area removed!", "Защитная область удалена!", "Захисну область видалено!", "¡Área protegida eliminada!"));
                    AegisDomeEditorUI.Instance?.SyncState();
                    AegisDomeMapGraphic.LargeInstance?.SetVerticesDirty();
                    AegisDomeMapGraphic.SmallInstance?.SetVerticesDirty();
                    return;
                }

                // Check if right-clicking on another AegisDome's territory
                foreach (var kv in SafeZoneManager.GetAllZones())
                {
                    SafeZoneData data = kv.Value;
                    if (data.PolygonXZ != null && SafeZoneGeometry.IsPointInPolygon(pt, data.PolygonXZ))
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, AegisDomePlugin.T("This zone can only be deleted from its runestone!", "Эту зону можно удалить только с её рунного камня!", "Цю зону можна видалити лише з її рунного каменю!", "¡Esta zona solo se puede eliminar desde su propia piedra rúnica!"));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// This returns the live list rather than a copy, so callers see later clicks and undos as
        /// they happen.
        /// </summary>
        public static List<Vector2> GetCurrentDrawingPoints() => s_currentDrawingPoints;
    }
}
