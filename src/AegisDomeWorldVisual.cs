/*
 * Draws a terrain-hugging boundary ribbon with rising particles along a polygon outline, and
 * blends its colour between an active and an inactive look. Setup stores the bounds and the active
 * flag, reuses or adds the mesh components, and rebuilds the ribbon mesh and the particle emitter
 * only when the polygon's hash changes or no mesh exists yet. BuildRibbonMesh subdivides each
 * edge, drops each sample to ground height and gives it four vertices that form two low skirts and
 * a tall fading wall. Update checks every half second whether the local player is within 160 m of
 * the bounds, and only while near does it animate the colour transition and the alpha pulse.
 * OnDestroy releases the mesh and both materials this component created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AegisDome
{
    public class AegisDomeWorldVisual : MonoBehaviour
    {
        /// <summary>
        /// Update blends between the two wall colours by the eased transition value; the wall's
        /// alpha comes from the pulse, not from these colours.
        /// </summary>
        private static readonly Color ColorActiveWall = new Color(0.18f, 0.82f, 1.00f);
        private static readonly Color ColorInactiveWall = new Color(0.92f, 0.22f, 0.15f);
        /// <summary>
        /// The particle colours carry their own alpha, because Update copies the blended colour
        /// straight onto the particle material.
        /// </summary>
        private static readonly Color ColorActiveParticles = new Color(0.40f, 0.90f, 1.00f, 0.85f);
        private static readonly Color ColorInactiveParticles = new Color(1.00f, 0.35f, 0.25f, 0.50f);

        /// <summary>
        /// These are the layers that the fallback raycast in GetGroundHeight may hit when
        /// ZoneSystem reports no height.
        /// </summary>
        private static readonly int s_terrainMask = LayerMask.GetMask("terrain", "Default", "piece", "static_solid");

        private MeshFilter m_meshFilter;
        private MeshRenderer m_meshRenderer;
        private ParticleSystem m_particleSystem;
        
        private Material m_wallMaterial;
        private Material m_particleMaterial;
        
        /// <summary>
        /// This rectangle is in world x/z, with Rect.y holding world z, and is used only for
        /// distance culling.
        /// </summary>
        private Rect m_bounds;
        private float m_cullTimer = 0f;
        /// <summary>
        /// This starts true so the visuals show until the first distance check decides otherwise.
        /// </summary>
        private bool m_isNear = true;
        private bool m_isActiveDome = true;

        /// <summary>
        /// The hash of the polygon last built; it is 0 both before the first build and for a null
        /// polygon.
        /// </summary>
        private int m_lastPolyHash = 0;
        /// <summary>
        /// 0 is fully inactive and 1 is fully active; at 0.75 per second a full swap takes about
        /// 1.33 s.
        /// </summary>
        private float m_transitionProgress = 1f;
        private const float TransitionSpeed = 0.75f;
        /// <summary>
        /// This makes the first Setup snap to the target state instead of animating toward it.
        /// </summary>
        private bool m_isInitialized = false;

        private static Texture2D s_gradientTexture;
        /// <summary>
        /// One texture is shared by every instance and built on first use; OnDestroy does not free
        /// it.
        /// </summary>
        private static Texture2D GetOrCreateGradientTexture()
        {
            if (s_gradientTexture != null) return s_gradientTexture;
            
            // Every column gets the same value, so only the vertical gradient matters and a narrow
            // width is enough.
            int width = 4;
            int height = 128;
            s_gradientTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            s_gradientTexture.name = "AegisDome_GradientTex";
            s_gradientTexture.wrapMode = TextureWrapMode.Clamp;
            s_gradientTexture.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                float t = (float)y / (height - 1); // 0 (bottom) to 1 (top)
                float alpha;
                
                // Example: at t = 0.04, SmoothStep of 0.5 gives alpha 0.5. Both branches meet at
                // alpha 1 at t = 0.08, which is the peak.
                if (t < 0.08f)
                {
                    // Soft smooth ramp-up from 0 to 1 over 0-8% height
                    alpha = Mathf.SmoothStep(0.0f, 1.0f, t / 0.08f);
                }
                else
                {
                    // Power-curve fade-out from 1 to 0 over 8-100% height
                    float normalized = 1.0f - (t - 0.08f) / 0.92f;
                    // Example: at t = 0.54, normalized is 0.5 and 0.5^1.7 ≈ 0.31; at the top (t =
                    // 1) the alpha reaches 0.
                    alpha = Mathf.Pow(Mathf.Clamp01(normalized), 1.7f);
                }

                // RGB stays white, so the hue comes from the material colour and the texture
                // supplies only alpha.
                Color c = new Color(1f, 1f, 1f, alpha);
                for (int x = 0; x < width; x++)
                {
                    pixels[y * width + x] = c;
                }
            }
            
            s_gradientTexture.SetPixels(pixels);
            // Apply uploads the pixels to the GPU; without it SetPixels has no visible effect.
            s_gradientTexture.Apply();
            
            return s_gradientTexture;
        }

        private static Material CreateBoundaryMaterial()
        {
            // Shader.Find returns null for a missing shader, so the ?? chain tries each name in
            // turn.
            Shader shader = Shader.Find("Sprites/Default") ?? 
                            Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? 
                            Shader.Find("Particles/Standard Unlit");
            
            Material mat = new Material(shader);
            mat.mainTexture = GetOrCreateGradientTexture();

            // Each property is set only if the chosen shader exposes it, so the same code works
            // across the candidate shaders.
            if (mat.HasProperty("_Mode"))
                mat.SetFloat("_Mode", 2f);
            if (mat.HasProperty("_BlendMode"))
                mat.SetFloat("_BlendMode", 2f);
            // Standard alpha blending with no depth writes; culling is off so the wall shows from
            // both inside and outside.
            if (mat.HasProperty("_SrcBlend"))
                mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend"))
                mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty("_ZWrite"))
                mat.SetInt("_ZWrite", 0);
            if (mat.HasProperty("_Cull"))
                mat.SetInt("_Cull", (int)CullMode.Off);
            
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // Queue 3100 draws after the default Transparent queue (3000).
            mat.renderQueue = 3100;

            return mat;
        }

        /// <summary>
        /// Folds every vertex's x and y into the hash in order, with the 17/31 scheme; the int
        /// arithmetic wraps on overflow.
        /// </summary>
        private int ComputePolygonHash(Vector2[] poly)
        {
            if (poly == null) return 0;
            int hash = 17;
            for (int i = 0; i < poly.Length; i++)
            {
                hash = hash * 31 + poly[i].x.GetHashCode();
                hash = hash * 31 + poly[i].y.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// Setup can be called many times. The bounds and active flag are updated on every call,
        /// and on later calls Update animates toward the new state.
        /// </summary>
        public void Setup(Vector2[] polygon, Rect bounds, bool isActive)
        {
            m_bounds = bounds;
            m_isActiveDome = isActive;

            if (!m_isInitialized)
            {
                m_transitionProgress = isActive ? 1f : 0f;
                m_isInitialized = true;
            }

            if (m_meshFilter == null)
                m_meshFilter = gameObject.GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
            if (m_meshRenderer == null)
                m_meshRenderer = gameObject.GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();

            // The wall material is created once per component and reused across rebuilds.
            if (m_wallMaterial == null)
            {
                m_wallMaterial = CreateBoundaryMaterial();
                m_meshRenderer.material = m_wallMaterial;
                m_meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
                m_meshRenderer.receiveShadows = false;
            }

            int newHash = ComputePolygonHash(polygon);
            // Rebuilds when the outline changes or no mesh exists. If the last build returned null
            // (fewer than 3 points), sharedMesh stays null and each call tries again.
            if (newHash != m_lastPolyHash || m_meshFilter.sharedMesh == null)
            {
                m_lastPolyHash = newHash;
                if (m_meshFilter.sharedMesh != null)
                {
                    // The old mesh belongs to this component and is destroyed before being
                    // replaced.
                    Destroy(m_meshFilter.sharedMesh);
                    m_meshFilter.sharedMesh = null;
                }

                Mesh ribbonMesh = BuildRibbonMesh(polygon);
                m_meshFilter.sharedMesh = ribbonMesh;

                // The particles reuse the ribbon mesh as their emission shape.
                SetupParticles(ribbonMesh, polygon);
            }
        }

        private Mesh BuildRibbonMesh(Vector2[] polygon)
        {
            if (polygon == null || polygon.Length < 3) return null;

            List<Vector3> boundaryPoints = new List<Vector3>(polygon.Length * 8);
            for (int i = 0; i < polygon.Length; i++)
            {
                Vector2 p1 = polygon[i];
                Vector2 p2 = polygon[(i + 1) % polygon.Length];
                float dist = Vector2.Distance(p1, p2);
                // Keeps each step at most 1.5 units long. Example: a 4-unit edge gets ceil(2.67) =
                // 3 samples at 0, 1/3 and 2/3; its endpoint is the first sample of the next edge,
                // so the ring has no duplicates.
                int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 1.5f));

                for (int s = 0; s < steps; s++)
                {
                    Vector2 lerpPt = Vector2.Lerp(p1, p2, (float)s / steps);
                    float groundY = GetGroundHeight(lerpPt.x, lerpPt.y);
                    boundaryPoints.Add(new Vector3(lerpPt.x, groundY, lerpPt.y));
                }
            }

            int count = boundaryPoints.Count;
            if (count < 3) return null;

            // Each sample gets four vertices: back base, raised centre, front base, and top.
            int vertsPerPoint = 4;
            int totalVerts = count * vertsPerPoint;

            Vector3[] vertices = new Vector3[totalVerts];
            Color[] colors = new Color[totalVerts];
            Vector2[] uvs = new Vector2[totalVerts];
            // Three quads of six indices each give 18 indices per sample.
            List<int> tris = new List<int>(count * 18);

            for (int i = 0; i < count; i++)
            {
                Vector3 curr = boundaryPoints[i];
                Vector3 next = boundaryPoints[(i + 1) % count];
                // Indices wrap, so the first sample's previous point is the last one.
                Vector3 prev = boundaryPoints[(i - 1 + count) % count];

                Vector2 dirPrev = new Vector2(curr.x - prev.x, curr.z - prev.z).normalized;
                Vector2 dirNext = new Vector2(next.x - curr.x, next.z - curr.z).normalized;
                // The miter averages the incoming and outgoing directions; if they cancel on a
                // full reversal, the outgoing direction is used.
                Vector2 miterDir = (dirPrev + dirNext).normalized;
                if (miterDir.sqrMagnitude < 0.001f) miterDir = dirNext;

                Vector2 perpDir = new Vector2(-miterDir.y, miterDir.x);
                float dot = Vector2.Dot(perpDir, new Vector2(-dirPrev.y, dirPrev.x));
                // 1/dot widens the skirt at corners, clamped to 0.6–1.6. Example: for a 90° turn
                // from (1,0) to (0,1), dot ≈ 0.707, so the scale is ≈ 1.41 and the half-width is ≈
                // 0.42. A dot of 0.1 or less uses scale 1.
                float miterScale = Mathf.Clamp(dot > 0.1f ? 1f / dot : 1f, 0.6f, 1.6f);
                Vector2 offset = perpDir * (0.30f * miterScale);

                float xBack = curr.x - offset.x;
                float zBack = curr.z - offset.y;
                float xFront = curr.x + offset.x;
                float zFront = curr.z + offset.y;

                // The skirt edges take their own ground heights so the skirt follows slopes across
                // its width.
                float groundBack = GetGroundHeight(xBack, zBack);
                float groundFront = GetGroundHeight(xFront, zFront);

                // The small lifts keep the base slightly above the sampled ground; the wall top
                // sits 1.40 above the centre.
                Vector3 vBaseBack = new Vector3(xBack, groundBack + 0.04f, zBack);
                Vector3 vCenter = new Vector3(curr.x, curr.y + 0.06f, curr.z);
                Vector3 vBaseFront = new Vector3(xFront, groundFront + 0.04f, zFront);
                Vector3 vTop = new Vector3(curr.x, curr.y + 1.40f, curr.z);

                int vIdx = i * vertsPerPoint;
                // u runs from 0 toward 1 around the ring; since all texture columns match, u does
                // not change the result.
                float u = (float)i / count;

                vertices[vIdx + 0] = vBaseBack;
                // Only the centre vertex has vertex alpha 1, so the skirts and wall fade toward
                // their outer edges.
                colors[vIdx + 0] = new Color(1, 1, 1, 0);
                uvs[vIdx + 0] = new Vector2(u, 0);

                vertices[vIdx + 1] = vCenter;
                colors[vIdx + 1] = new Color(1, 1, 1, 1);
                // v = 0.08 lands on the gradient's peak; the base vertices at v = 0 and the top at
                // v = 1 both sample alpha 0.
                uvs[vIdx + 1] = new Vector2(u, 0.08f);

                vertices[vIdx + 2] = vBaseFront;
                colors[vIdx + 2] = new Color(1, 1, 1, 0);
                uvs[vIdx + 2] = new Vector2(u, 0);

                vertices[vIdx + 3] = vTop;
                colors[vIdx + 3] = new Color(1, 1, 1, 0);
                uvs[vIdx + 3] = new Vector2(u, 1);
            }

            for (int i = 0; i < count; i++)
            {
                int currIdx = i * vertsPerPoint;
                // The last sample wraps to the first, closing the ring.
                int nextIdx = ((i + 1) % count) * vertsPerPoint;

                // These build the back skirt, the front skirt and the vertical wall, in that
                // order.
                AddQuad(tris, currIdx + 0, currIdx + 1, nextIdx + 0, nextIdx + 1);
                AddQuad(tris, currIdx + 1, currIdx + 2, nextIdx + 1, nextIdx + 2);
                AddQuad(tris, currIdx + 1, currIdx + 3, nextIdx + 1, nextIdx + 3);
            }

            Mesh mesh = new Mesh();
            mesh.name = "AegisDome_BoundaryRibbon";
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.uv = uvs;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Splits the quad along the tl–br diagonal; winding does not matter here because culling
        /// is off.
        /// </summary>
        private static void AddQuad(List<int> tris, int bl, int tl, int br, int tr)
        {
            tris.Add(bl); tris.Add(tl); tris.Add(br);
            tris.Add(tl); tris.Add(tr); tris.Add(br);
        }

        /// <summary>
        /// Tries ZoneSystem first, then a raycast from y = 400 straight down for 800 units, then
        /// the fixed 30 below.
        /// </summary>
        private static float GetGroundHeight(float x, float z)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float h))
            {
                return h;
            }

            if (Physics.Raycast(new Vector3(x, 400f, z), Vector3.down, out RaycastHit hit, 800f, s_terrainMask))
            {
                return hit.point.y;
            }

            return 30f;
        }

        private void SetupParticles(Mesh mesh, Vector2[] polygon)
        {
            // Without a mesh there is no emission shape, so the particles are left as they are.
            if (mesh == null) return;

            if (m_particleSystem == null)
            {
                m_particleSystem = gameObject.GetComponent<ParticleSystem>() ?? gameObject.AddComponent<ParticleSystem>();
            }

            var main = m_particleSystem.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.0f, 3.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
            main.startColor = Color.white;
            // World space keeps emitted particles in place even if this object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 140;

            var emission = m_particleSystem.emission;
            // 2.5 particles per second per polygon vertex, clamped to 10–35. Example: 6 vertices
            // give 15/s, while 20 vertices would give 50 and are capped at 35.
            emission.rateOverTime = Mathf.Clamp(polygon.Length * 2.5f, 10f, 35f);

            var shape = m_particleSystem.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Mesh;
            shape.mesh = mesh;
            // Emits across the triangles, so particles spread over the skirts and the wall.
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;

            var velOverLife = m_particleSystem.velocityOverLifetime;
            velOverLife.enabled = true;
            velOverLife.space = ParticleSystemSimulationSpace.World;
            velOverLife.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            // A random upward drift of 0.12–0.35 on world y, with no sideways drift.
            velOverLife.y = new ParticleSystem.MinMaxCurve(0.12f, 0.35f);
            velOverLife.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var colorOverLife = m_particleSystem.colorOverLifetime;
            colorOverLife.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha fades in over the first quarter of the lifetime, holds at 0.85 until 65%, then
            // fades out.
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0.0f), new GradientColorKey(Color.white, 1.0f) },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0.0f, 0.0f),
                    new GradientAlphaKey(0.85f, 0.25f),
                    new GradientAlphaKey(0.85f, 0.65f),
                    new GradientAlphaKey(0.0f, 1.0f)
                }
            );
            colorOverLife.color = gradient;

            ParticleSystemRenderer psRenderer = m_particleSystem.GetComponent<ParticleSystemRenderer>();
            // The particle material is created once; its colour is overwritten every near frame in
            // Update.
            if (psRenderer != null && m_particleMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit");
                m_particleMaterial = new Material(shader);
                m_particleMaterial.mainTexture = Texture2D.whiteTexture;
                m_particleMaterial.color = Color.white;
                psRenderer.material = m_particleMaterial;
                psRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                psRenderer.sortingOrder = 10;
            }

            // Play runs after each rebuild so the new shape takes effect.
            m_particleSystem.Play();
        }

        private void Update()
        {
            // While effects are disabled, this hides the wall and clears the particles and skips
            // all other work.
            if (!AegisDomePlugin.VisualEffectsEnabled)
            {
                if (m_meshRenderer != null && m_meshRenderer.enabled) m_meshRenderer.enabled = false;
                if (m_particleSystem != null && m_particleSystem.isPlaying)
                {
                    m_particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                return;
            }

            m_cullTimer += Time.deltaTime;
            // The distance check is throttled to once every half second.
            if (m_cullTimer >= 0.5f)
            {
                m_cullTimer = 0f;
                CheckDistance();
            }

            // When far, colour animation is skipped entirely.
            if (!m_isNear) return;

            float targetProgress = m_isActiveDome ? 1.0f : 0.0f;
            if (!Mathf.Approximately(m_transitionProgress, targetProgress))
            {
                // MoveTowards never overshoots the target, so progress ends exactly at 0 or 1.
                m_transitionProgress = Mathf.MoveTowards(m_transitionProgress, targetProgress, Time.deltaTime * TransitionSpeed);
            }

            float smoothT = Mathf.SmoothStep(0f, 1f, m_transitionProgress);

            if (m_wallMaterial != null)
            {
                Color baseColor = Color.Lerp(ColorInactiveWall, ColorActiveWall, smoothT);
                float pulseSpeed = Mathf.Lerp(1.6f, 2.2f, smoothT);
                float baseAlpha = Mathf.Lerp(0.32f, 0.56f, smoothT);
                float amplitude = Mathf.Lerp(0.08f, 0.16f, smoothT);
                // Active: alpha 0.56 ± 0.16 (0.40–0.72) at 2.2 rad/s, a period of about 2.86 s.
                // Inactive: 0.32 ± 0.08 (0.24–0.40) at 1.6 rad/s.
                float pulse = baseAlpha + amplitude * Mathf.Sin(Time.time * pulseSpeed);
                m_wallMaterial.color = new Color(baseColor.r, baseColor.g, baseColor.b, pulse);
            }

            if (m_particleMaterial != null)
            {
                m_particleMaterial.color = Color.Lerp(ColorInactiveParticles, ColorActiveParticles, smoothT);
            }
        }

        private void CheckDistance()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            Vector3 pos = player.transform.position;
            Vector2 p2D = new Vector2(pos.x, pos.z);

            // Distance from the player to the rectangle on each axis, which is zero inside it.
            // Example: with xMax = 0 and the player at x = 10, dx = 10.
            float dx = Mathf.Max(0f, Mathf.Max(m_bounds.xMin - p2D.x, p2D.x - m_bounds.xMax));
            float dy = Mathf.Max(0f, Mathf.Max(m_bounds.yMin - p2D.y, p2D.y - m_bounds.yMax));
            float distSq = dx * dx + dy * dy;
            // 160 squared is 25600, so "near" means within 160 units of the bounds.
            bool shouldBeNear = distSq < 25600f; // 160m radius squared

            // Visibility changes only when the state flips, so Play and Pause are not called on
            // every check.
            if (shouldBeNear != m_isNear)
            {
                m_isNear = shouldBeNear;
                if (m_meshRenderer != null) m_meshRenderer.enabled = m_isNear;
                if (m_particleSystem != null)
                {
                    if (m_isNear) m_particleSystem.Play();
                    else m_particleSystem.Pause();
                }
            }
        }

        /// <summary>
        /// Frees the mesh and the two materials this component created; the shared gradient texture
        /// stays alive.
        /// </summary>
        private void OnDestroy()
        {
            if (m_meshFilter != null && m_meshFilter.sharedMesh != null)
            {
                Destroy(m_meshFilter.sharedMesh);
                m_meshFilter.sharedMesh = null;
            }
            if (m_wallMaterial != null)
            {
                Destroy(m_wallMaterial);
                m_wallMaterial = null;
            }
            if (m_particleMaterial != null)
            {
                Destroy(m_particleMaterial);
                m_particleMaterial = null;
            }
        }
    }
}
