// Stand-in for Unity's uGUI (UnityEngine.UI) and the canvas types of UnityEngine (Canvas,
// CanvasGroup, RectTransform): the layout and look fields the menu sets are kept as plain values;
// buttons and sliders fire their events when the host clicks or moves them.
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Empty in this stub: it records nothing, whereas Unity's GraphicRaycaster finds the graphics
    /// under a pointer for the event system.
    /// </summary>
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new(100, 100);

        // The corners' offsets from the anchors follow from position, size and pivot; setting one
        // corner keeps the other where it is.
        public Vector2 offsetMin
        {
            get => new(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set => SetCorners(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => new(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
            set => SetCorners(offsetMin, value);
        }

        internal override void CopyFrom(Transform source)
        {
            base.CopyFrom(source);
            if (source is not RectTransform rect) return;
            (anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta) = (rect.anchorMin, rect.anchorMax, rect.pivot, rect.anchoredPosition, rect.sizeDelta);
        }

        private void SetCorners(Vector2 min, Vector2 max)
        {
            sizeDelta = new(max.x - min.x, max.y - min.y);
            anchoredPosition = new(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand,
            Shrink,
        }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new(800, 600);

        public ScreenMatchMode screenMatchMode { get; set; }
    }

    public class GraphicRaycaster : BaseRaycaster
    {
    }

    /// <summary>
    /// Empty in this stub, so nothing is clipped, while Unity's RectMask2D clips child graphics to
    /// its rectangle.
    /// </summary>
    public class RectMask2D : UIBehaviour
    {
    }

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }

        public Sprite? sprite { get; set; }

        public Type type { get; set; }

        public bool fillCenter { get; set; } = true;

        public float pixelsPerUnitMultiplier { get; set; } = 1;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        public float colorMultiplier { get; set; }

        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white,
            highlightedColor = new(0.96f, 0.96f, 0.96f, 1),
            pressedColor = new(0.78f, 0.78f, 0.78f, 1),
            selectedColor = new(0.96f, 0.96f, 0.96f, 1),
            disabledColor = new(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1,
            fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour
    {
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public Graphic? targetGraphic { get; set; }

        public bool interactable { get; set; } = true;

        // A canvas group up the parents that is not interactable blocks the control, unless a
        // group nearer to it ignores its parents.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var node = transform; node != null; node = node.parent)
            {
                var group = node.gameObject.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();

        // A player's click: only an active, interactable button reacts.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // The event data is ignored here, so any button press clicks; Unity's Button reacts
            // only to the left mouse button.
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float minimum;
        private float maximum = 1;
        private bool whole;
        private float current;

        public SliderEvent onValueChanged { get; set; } = new();

        public RectTransform? handleRect { get; set; }

        public float minValue { get => minimum; set { minimum = value; Set(current, true); } }

        public float maxValue { get => maximum; set { maximum = value; Set(current, true); } }

        public bool wholeNumbers { get => whole; set { whole = value; Set(current, true); } }

        // Setting the value clamps (and rounds) it, and notifies listeners only when it changed.
        public float value { get => current; set => Set(value, true); }

        public float normalizedValue => Math.Abs(maximum - minimum) < 1e-6f ? 0 : (current - minimum) / (maximum - minimum);

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            var next = Math.Min(Math.Max(input, minimum), maximum);
            if (whole) next = MathF.Round(next);
            if (next == current) return;
            current = next;
            // Moves the handle along the track, as its anchors place it.
            if (handleRect != null)
            {
                // The stub has no direction, so the handle always moves along x as for Unity's
                // default LeftToRight; Unity also honours the other directions and updates a fill
                // rect.
                handleRect.anchorMin = new(normalizedValue, 0);
                handleRect.anchorMax = new(normalizedValue, 1);
            }
            if (notify) onValueChanged.Invoke(current);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom,
        }

        public RectTransform? handleRect { get; set; }

        public Direction direction { get; set; }
    }

    /// <summary>
    /// Only settings are kept: this stub never moves the content, while Unity's ScrollRect scrolls,
    /// clamps and drives its scrollbars.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport,
        }

        public RectTransform? content { get; set; }

        public RectTransform? viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1;

        public Scrollbar? verticalScrollbar { get; set; }

        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }
}
