/*
 * Checks a drawn contour before it is saved: it needs at least 3 vertices, the stone's XZ position
 * must lie inside it, and no sampled point may fall in Mistlands, Ashlands or Deep North. Points
 * are sampled at every vertex, along each edge every 6 m at most, and on a 16 m grid over the
 * bounding box limited to points inside the polygon. The first failing check sets a localized
 * message and returns false. On success the message stays empty.
 */
using UnityEngine;

namespace AegisDome
{
    public static class AegisDomeValidator
    {
        public static bool ValidatePolygon(Vector2[] points, Vector3 stonePosition, out string errorMessage)
        {
            errorMessage = "";

            if (points == null || points.Length < 3)
            {
                errorMessage = AegisDomePlugin.T("The area must be closed and contain at least 3 vertices!", "Область должна быть замкнута и содержать минимум 3 вершины!", "Область має бути замкненою та містити щонайменше 3 вершини!", "¡El área debe estar cerrada y contener al menos 3 vértices!");
                return false;
            }

            Vector2 stonePos2D = new Vector2(stonePosition.x, stonePosition.z);
            if (!SafeZoneGeometry.IsPointInPolygon(stonePos2D, points))
            {
                errorMessage = AegisDomePlugin.T("The runestone must be located inside the safe area!", "Рунный камень обязан находиться внутри защитной области!", "Рунний камінь обов'язково має бути всередині захисної області!", "¡La piedra rúnica debe encontrarse dentro del área protegida!");
                return false;
            }

            // Check edges sampled (every 6m) to trace contours across forbidden boundaries
            for (int i = 0; i < points.Length; i++)
            {
                Vector2 start = points[i];
                // The modulo wraps the last vertex back to the first, so the closing edge is
                // checked too.
                Vector2 end = points[(i + 1) % points.Length];
                if (!CheckPointBiomes(start, out errorMessage)) return false;

                float dist = Vector2.Distance(start, end);
                // The step count divides each edge into equal pieces no longer than 6 m. Example:
                // a 20 m edge gives ceil(3.33) = 4 steps and samples at 5, 10 and 15 m. The
                // endpoints are checked as vertices. An edge of 6 m or less gives at most 1 step
                // and no inner samples.
                int steps = Mathf.CeilToInt(dist / 6f);
                for (int s = 1; s < steps; s++)
                {
                    Vector2 steppedPoint = Vector2.Lerp(start, end, (float)s / steps);
                    if (!CheckPointBiomes(steppedPoint, out errorMessage)) return false;
                }
            }

            // Check interior grid points sampled every 16m to catch forbidden biome pockets inside the polygon
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            // Vector2.y holds world z, so the bounds are in world XZ.
            for (int i = 0; i < points.Length; i++)
            {
                if (points[i].x < minX) minX = points[i].x;
                if (points[i].x > maxX) maxX = points[i].x;
                if (points[i].y < minZ) minZ = points[i].y;
                if (points[i].y > maxZ) maxZ = points[i].y;
            }

            float gridStep = 16f;
            // The grid starts at the min corner. When the extent is not a multiple of 16 the last
            // row stops short of the max, e.g. a 40 m width samples minX, +16 and +32.
            for (float x = minX; x <= maxX; x += gridStep)
            {
                for (float z = minZ; z <= maxZ; z += gridStep)
                {
                    Vector2 pt = new Vector2(x, z);
                    // Grid points outside the polygon are skipped, so concave shapes are not
                    // rejected for biomes they do not cover.
                    if (SafeZoneGeometry.IsPointInPolygon(pt, points))
                    {
                        if (!CheckPointBiomes(pt, out errorMessage)) return false;
                    }
                }
            }

            return true;
        }

        public static bool CheckPointBiomes(Vector2 pt, out string errorMessage)
        {
            errorMessage = "";
            // Uses WorldGenerator when an instance exists, otherwise Heightmap.FindBiome at height
            // 0 with x and z taken from the point.
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pt.x, pt.y, 0.02f, false) : Heightmap.FindBiome(new Vector3(pt.x, 0f, pt.y));

            if (biome == Heightmap.Biome.Mistlands)
            {
                errorMessage = AegisDomePlugin.T("The origin of this place's magic is unknown", "Происхождение магии этого места неизвестно", "Походження магії цього місця невідоме", "El origen de la magia de este lugar es desconocido");
                return false;
            }
            if (biome == Heightmap.Biome.AshLands)
            {
                errorMessage = AegisDomePlugin.T("The fury of the Ashlands burns the dome's magic to cinders", "Ярость Пепельных земель сжигает магию купола дотла", "Лють Попелястих земель спопеляє магію купола вщент", "La furia de las Tierras de Ceniza consume la magia de la cúpula");
                return false;
            }
            if (biome == Heightmap.Biome.DeepNorth)
            {
                errorMessage = AegisDomePlugin.T("The frost of the Deep North freezes the dome's magic", "Холод Дальнего Севера сковывает магию купола", "Холод Далекої Півночі сковує магію купола", "El frío del Gran Norte congela la magia de la cúpula");
                return false;
            }

            // Any biome other than the three checked above passes.
            return true;
        }
    }
}
