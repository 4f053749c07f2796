/*
 * A picker part: a slider (0..1) for one channel of the colour of the ColorPicker above it,
 * chosen by Type. Moving the slider sets that channel; a colour change from elsewhere moves the
 * slider without echo.
 */
using UnityEngine.UI;

namespace AdvancedColorPicker
{
    public class ColorSlider : ColorTypeComponent
    {
        public Slider Slider;

        private bool isListening;

        protected override void OnEnable()
        {
            if (!isListening)
            {
                Slider.minValue = 0f;
                Slider.maxValue = 1f;
                Slider.onValueChanged.AddListener(value => Picker?.SetValue(Type, value));
                isListening = true;
            }
            base.OnEnable();
            if (Picker == null)
                Picker = GetComponentInParent<ColorPicker>();
        }

        protected override void DisplayNewColor()
        {
            if (Picker != null && Slider != null)
                Slider.SetValueWithoutNotify(Picker.GetValue(Type));
        }
    }
}
