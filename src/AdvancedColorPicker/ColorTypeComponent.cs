/*
 * Adds a serialised ColorValueType choice, RGB_R by default, to a colour component; changing it to
 * a different value redraws immediately, while setting the same value does nothing.
 */
using UnityEngine;

namespace AdvancedColorPicker
{
    [ExecuteInEditMode]
    public abstract class ColorTypeComponent : ColorComponent
    {
        [SerializeField] private ColorValueType type = ColorValueType.RGB_R;
    
        public ColorValueType Type
        {
            set
            {
                if (type == value)
                    return;
                type = value;
                DisplayNewColor();
            }
            get => type;
        }
    }
}
