// Stand-in for UnityEngine.UI and UnityEngine.EventSystems: graphics that keep the vertices and
// triangles their OnPopulateMesh builds (rebuilt at the end of a frame once dirty), Image,
// RawImage, Button and the pointer click handler that the host's `press` clicks.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<Vector3> m_positions = new List<Vector3>();
        private readonly List<Color32> m_colors = new List<Color32>();
        private readonly List<Vector2> m_uvs = new List<Vector2>();
        private readonly List<int> m_indices = new List<int>();

        public int currentVertCount => m_positions.Count;
        public int currentIndexCount => m_indices.Count;

        public void Clear()
        {
            m_positions.Clear();
            m_colors.Clear();
            m_uvs.Clear();
            m_indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            m_positions.Add(position);
            m_colors.Add(color);
            m_uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_indices.Add(idx0);
            m_indices.Add(idx1);
            m_indices.Add(idx2);
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        private static Material? s_defaultMaterial;
        [NonSerialized] internal int m_triangleCount;
        public Color color = Color.white;
        public bool raycastTarget = true;
        private Material? m_material;

        public virtual Material material
        {
            get => m_material ?? (s_defaultMaterial ??= new Material(Shader.Find("UI/Default")));
            set => m_material = value;
        }

        public virtual Material materialForRendering => material;

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public RectTransform rectTransform => (RectTransform)transform;

        public virtual void SetVerticesDirty() => Engine.MarkDirty(this);

        /// <summary>By default a graphic is one quad over its rect.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            if (r.width <= 0f || r.height <= 0f) return;
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), color, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), color, Vector2.one);
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), color, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            m_triangleCount = vh.currentIndexCount / 3;
        }

        protected virtual void OnDestroy()
        {
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// With no mesh override here, an Image draws one plain quad over its rect whatever its sprite,
    /// type or preserveAspect; Unity's Image slices, tiles and fills by these fields.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite? sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture? texture;
        /// <summary>
        /// uvRect is not applied to the quad's UVs, which stay 0 to 1; Unity's RawImage maps its
        /// vertices to this rect.
        /// </summary>
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
    }

    public class Button : MonoBehaviour, IPointerClickHandler
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white };

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only isActiveAndEnabled is checked; Unity's Button also requires it to be
            // interactable and the click to come from the left button.
            if (isActiveAndEnabled) onClick.Invoke();
        }

        public class ButtonClickedEvent
        {
            private readonly List<Action> m_listeners = new List<Action>();

            public void AddListener(Action call) => m_listeners.Add(call);

            public void Invoke()
            {
                foreach (Action a in m_listeners.ToArray()) a();
            }
        }
    }
}
