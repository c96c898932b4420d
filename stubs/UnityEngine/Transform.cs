// Stand-in for Unity's Transform and RectTransform: parent and children with sibling order, and
// RectTransform layout laid out against the parent's rect on one 1920 x 1080 overlay canvas.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [System.NonSerialized] internal Transform? m_parent;
        [System.NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            // World position here is only the sum of the parents' local positions; Unity also
            // applies each parent's rotation and scale.
            get => m_parent is null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent is null ? value : value - m_parent.position;
        }

        public Quaternion rotation
        {
            // Gives the local rotation, whereas Unity's rotation combines it with every parent's
            // rotation.
            get => localRotation;
            set => localRotation = value;
        }

        public Transform? parent => m_parent;

        public Transform root => m_parent is null ? this : m_parent.root;

        public void SetParent(Transform? newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            SetParentQuiet(newParent);
            if (worldPositionStays) position = world;
            Engine.Refresh(gameObject);
        }

        /// <summary>Moves the transform without waking or disabling anything, for building clones.</summary>
        internal void SetParentQuiet(Transform? newParent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }

        public Transform? Find(string n)
        {
            foreach (Transform child in m_children)
            {
                // Only direct children with exactly that name match; Unity's Find also follows
                // paths such as a/b.
                if (child.name == n && !child.m_destroyed) return child;
            }
            return null;
        }

        public void SetAsLastSibling()
        {
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Mathf.Clamp(index, 0, m_parent.m_children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        internal const float ScreenWidth = 1920f;
        internal const float ScreenHeight = 1080f;

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rect in local space, with the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Rect screen = ScreenRect();
                return new Rect(-pivot.x * screen.width, -pivot.y * screen.height, screen.width, screen.height);
            }
        }

        /// <summary>Where the rect lies on the screen, in pixels from the bottom-left corner.</summary>
        internal Rect ScreenRect()
        {
            Rect p = m_parent is RectTransform parentRect ? parentRect.ScreenRect() : new Rect(0f, 0f, ScreenWidth, ScreenHeight);
            float width = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
            float height = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
            float pivotX = p.x + p.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x) + anchoredPosition.x;
            float pivotY = p.y + p.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y) + anchoredPosition.y;
            return new Rect(pivotX - pivot.x * width, pivotY - pivot.y * height, width, height);
        }
    }

    public class Camera : Behaviour
    {
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera? cam, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true; Unity projects through the
            // camera for canvases that are not in overlay mode.
            Rect screen = rect.ScreenRect();
            localPoint = new Vector2(screenPoint.x - screen.x - rect.pivot.x * screen.width, screenPoint.y - screen.y - rect.pivot.y * screen.height);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => rect.ScreenRect().Contains(screenPoint);
    }
}
