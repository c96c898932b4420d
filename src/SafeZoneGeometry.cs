/*
 * Pure polygon helpers on XZ vertices: an even-odd point-in-polygon test and shoelace area. Both
 * return false or zero for a null polygon or one with fewer than three vertices.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AegisDome
{
    public static class SafeZoneGeometry
    {
        public static bool IsPointInPolygon(Vector2 point, Vector2[]? polygon)
        {
            if (polygon == null || polygon.Length < 3) return false;
            bool inside = false;
            // j trails i by one vertex, starting at the last one, so each edge, including the
            // closing edge, is tested once.
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var vertexI = polygon[i];
                var vertexJ = polygon[j];
                // Toggles for each edge that crosses the point's y level to the right of the
                // point. The first condition makes sure the two y values differ, so the division
                // never divides by zero. For the square (0,0),(10,0),(10,10),(0,10) and point
                // (5,5), only the edge at x = 10 counts, which gives one toggle and so inside.
                if (((vertexJ.y > point.y) != (vertexI.y > point.y)) && (point.x < (vertexI.x - vertexJ.x) * (point.y - vertexJ.y) / (vertexI.y - vertexJ.y) + vertexJ.x))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        public static float CalculatePolygonAreaXZ(Vector2[] points)
        {
            if (points == null || points.Length < 3) return 0f;
            float area = 0f;
            int j = points.Length - 1;
            for (int i = 0; i < points.Length; i++)
            {
                // Shoelace sum. For the square (0,0),(10,0),(10,10),(0,10), the terms add to -200,
                // which halves to -100, and Abs gives 100, so winding order does not matter.
                area += (points[j].x + points[i].x) * (points[j].y - points[i].y);
                j = i;
            }
            return Mathf.Abs(area * 0.5f);
        }
    }
}
