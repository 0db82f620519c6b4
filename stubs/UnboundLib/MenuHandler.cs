// Stand-in for the UnboundLib mod framework: menu controls, kept as plain components a host can list and change.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uiText, int fontSize = 60, bool forceUpper = true)
        {
            GameObject child = Child("Text", parent);
            uiText = child.AddComponent<TextMeshProUGUI>();
            uiText.text = forceUpper ? text.ToUpperInvariant() : text;
            uiText.fontSize = fontSize;
            Control(child, MenuControlKind.Text, text, fontSize, forceUpper);
            return child;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, Action<bool> onValueChangedAction, int fontSize = 60, bool forceUpper = true)
        {
            GameObject child = Child("Toggle", parent);
            // The Slider added here gets none of the range, default value, whole-number flag or
            // callback, which stay on the MenuControl only; UnboundLib sets up the slider it hands
            // back with them.
            MenuControl control = Control(child, MenuControlKind.Toggle, text, fontSize, forceUpper);
            control.Value = value ? 1 : 0;
            control.MaxValue = 1;
            control.WholeNumbers = true;
            control.ToggleChanged = onValueChangedAction;
            return child;
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue, Action<float> onValueChangedAction, out Slider slider, bool wholeNumbers = false, Color? sliderColor = null, Slider.Direction direction = Slider.Direction.LeftToRight, bool forceUpper = true)
        {
            GameObject child = Child("Slider", parent);
            MenuControl control = Control(child, MenuControlKind.Slider, text, fontSize, forceUpper);
            control.MinValue = minValue;
            control.MaxValue = maxValue;
            control.WholeNumbers = wholeNumbers;
            control.Value = control.Limit(defaultValue);
            control.SliderChanged = onValueChangedAction;
            slider = child.AddComponent<Slider>();
            return child;
        }

        private static GameObject Child(string kind, GameObject parent)
        {
            GameObject child = new GameObject(kind);
            child.transform.parent = parent.transform;
            return child;
        }

        private static MenuControl Control(GameObject child, MenuControlKind kind, string text, int fontSize, bool forceUpper)
        {
            MenuControl control = child.AddComponent<MenuControl>();
            control.Kind = kind;
            control.Label = forceUpper ? text.ToUpperInvariant() : text;
            control.FontSize = fontSize;
            return control;
        }
    }

    public enum MenuControlKind
    {
        Text,
        Toggle,
        Slider
    }

    /// <summary>
    /// One control that MenuHandler added to a menu. A toggle's Value is 1 or 0. Find them with
    /// menu.GetComponentsInChildren&lt;MenuControl&gt;().
    /// </summary>
    public sealed class MenuControl : MonoBehaviour
    {
        public MenuControlKind Kind;
        public string Label;
        public int FontSize;
        public float Value, MinValue, MaxValue;
        public bool WholeNumbers;
        public Action<bool> ToggleChanged;
        public Action<float> SliderChanged;

        /// <summary>
        /// Moves the control as a user would: a slider value is clamped to its range (and rounded
        /// when whole-number), a toggle is on for any non-zero value. The callback runs only when
        /// the value changes.
        /// </summary>
        public void Set(float value)
        {
            if (Kind == MenuControlKind.Text)
            {
                throw new InvalidOperationException("A text line has no value.");
            }
            float next = Kind == MenuControlKind.Toggle ? (value != 0 ? 1 : 0) : Limit(value);
            if (next == Value)
            {
                return;
            }
            Value = next;
            if (Kind == MenuControlKind.Toggle)
            {
                ToggleChanged?.Invoke(next != 0);
            }
            else
            {
                SliderChanged?.Invoke(next);
            }
        }

        public void Set(bool on)
        {
            Set(on ? 1f : 0f);
        }

        internal float Limit(float value)
        {
            value = Mathf.Clamp(value, MinValue, MaxValue);
            return WholeNumbers ? Mathf.Round(value) : value;
        }
    }
}
