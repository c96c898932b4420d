/*
 * Converts between world XZ positions, normalised 0..1 minimap coordinates, and screen points on
 * the large map. Map coordinates centre the world origin at 0.5, and each texture pixel covers
 * m_pixelSize world units. ScreenToWorldPoint maps a screen point into the visible part of the map
 * through uvRect and then calls MapPointToWorld.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AegisDome
{
    public static class MinimapExtensions
    {
        public static void WorldToMapPoint(this Minimap minimap, Vector3 p, out float mx, out float my)
        {
            if (minimap == null)
            {
                mx = 0f;
                my = 0f;
                return;
            }
            int halfTexture = minimap.m_textureSize / 2;
            // Example with m_textureSize 256 and m_pixelSize 12: halfTexture is 128, so x = 0
            // gives mx = 0.5 and x = 1536 gives (128 + 128) / 256 = 1.0.
            mx = (p.x / minimap.m_pixelSize + halfTexture) / minimap.m_textureSize;
            my = (p.z / minimap.m_pixelSize + halfTexture) / minimap.m_textureSize;
        }

        public static Vector3 MapPointToWorld(this Minimap minimap, float mx, float my)
        {
            if (minimap == null) return Vector3.zero;
            int halfTexture = minimap.m_textureSize / 2;
            // The inverse of WorldToMapPoint. The result has y = 0, because map coordinates carry
            // no height.
            float x = (mx * minimap.m_textureSize - halfTexture) * minimap.m_pixelSize;
            float z = (my * minimap.m_textureSize - halfTexture) * minimap.m_pixelSize;
            return new Vector3(x, 0f, z);
        }

        public static Vector3 ScreenToWorldPoint(this Minimap minimap, Vector3 mousePos)
        {
            if (minimap == null || minimap.m_mapImageLarge == null) return Vector3.zero;

            RectTransform? rectTransform = minimap.m_mapImageLarge.transform as RectTransform;
            // A null camera suits an overlay canvas. Vector3.zero is returned both on failure and
            // for the world origin, so callers cannot tell the two apart.
            if (rectTransform != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, mousePos, null, out Vector2 localPoint))
            {
                Vector2 normalizedPoint = Rect.PointToNormalized(rectTransform.rect, localPoint);
                // uvRect is the part of the map texture being shown, so the normalised rect point
                // is scaled into it before conversion to world space.
                Rect uvRect = minimap.m_mapImageLarge.uvRect;
                float mx = uvRect.xMin + normalizedPoint.x * uvRect.width;
                float my = uvRect.yMin + normalizedPoint.y * uvRect.height;
                return minimap.MapPointToWorld(mx, my);
            }
            return Vector3.zero;
        }
    }
}
