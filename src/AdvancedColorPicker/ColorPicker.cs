/*
 * The colour picker: holds the current colour and tells its parts (ColorComponent and
 * GraphicalColorComponent subclasses) and its owner through OnColorChanged when the colour
 * changes. Parts read and write single channels through GetValue/SetValue.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace AdvancedColorPicker
{
    [Serializable]
    public class ColorChangedEvent : UnityEvent<Color>
    {
    }

    public class ColorPicker : MonoBehaviour
    {
        public ColorChangedEvent OnColorChanged = new ColorChangedEvent();

        [SerializeField] private Color currentColor = Color.white;

        // Setting a different colour raises OnColorChanged; the same colour does nothing.
        public Color CurrentColor
        {
            get => currentColor;
            set
            {
                if (currentColor == value)
                    return;
                currentColor = value;
                OnColorChanged.Invoke(currentColor);
            }
        }

        public float GetValue(ColorValueType type)
        {
            switch (type)
            {
                case ColorValueType.RGB_R: return currentColor.r;
                case ColorValueType.RGB_G: return currentColor.g;
                case ColorValueType.RGB_B: return currentColor.b;
                default: return currentColor.a;
            }
        }

        public void SetValue(ColorValueType type, float value)
        {
            Color color = currentColor;
            switch (type)
            {
                case ColorValueType.RGB_R: color.r = value; break;
                case ColorValueType.RGB_G: color.g = value; break;
                case ColorValueType.RGB_B: color.b = value; break;
                default: color.a = value; break;
            }
            CurrentColor = color;
        }
    }
}
