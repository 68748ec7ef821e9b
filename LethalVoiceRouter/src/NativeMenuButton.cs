/*
 * Keeps a UI button's label and optional check icon coloured by state: black whenever the button
 * is chosen, under the pointer or focused, otherwise the stored normal colour (white for the
 * icon). Initialize must run before any event, since SetChosen and Paint use the button and label
 * unchecked.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LethalVoiceRouter
{
    public sealed class NativeMenuButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        private static readonly Color Orange = new Color(1.0f, 0.4f, 0.0f);
        private Button button; private TMP_Text label; private Image check; private Color normal; private Action hover; private bool chosen, pointer, focused;
        internal void Initialize(Button target, TMP_Text text, Image icon, Color color, Action onHover) { button = target; label = text; check = icon; normal = color; hover = onHover; SetChosen(false); }
        /// <summary>
        /// An almost transparent normal colour hides the background unless chosen; zero fade makes
        /// colour changes instant.
        /// </summary>
        internal void SetChosen(bool value) { chosen = value; ColorBlock colors = button.colors; colors.normalColor = value ? Orange : new Color(0,0,0,.01f); colors.highlightedColor = Orange; colors.selectedColor = Orange; colors.pressedColor = new Color(.8f,.3f,0,1); colors.fadeDuration = 0; button.colors = colors; Paint(); }
        private void Paint() { label.color = chosen || pointer || focused ? Color.black : normal; if (check != null) check.color = chosen || pointer || focused ? Color.black : Color.white; }
        /// <summary>
        /// The hover callback runs on every pointer entry and must be non-null.
        /// </summary>
        public void OnPointerEnter(PointerEventData data) { pointer = true; Paint(); hover(); } public void OnPointerExit(PointerEventData data) { pointer = false; Paint(); }
        public void OnSelect(BaseEventData data) { focused = true; Paint(); } public void OnDeselect(BaseEventData data) { focused = false; Paint(); }
        /// <summary>
        /// Clearing pointer and focus keeps a re-enabled button from staying black; the null check
        /// covers disabling before Initialize.
        /// </summary>
        private void OnDisable() { pointer = focused = false; if (label != null) Paint(); }
    }

}
