/*
 * Base for colour picker UI parts that redraw themselves when the assigned ColorPicker's colour
 * changes. The OnColorChanged subscription follows both the enabled state and the Picker setter,
 * and every change ends in the subclass's DisplayNewColor.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace AdvancedColorPicker
{
    [ExecuteInEditMode]
    public abstract class ColorComponent : UIBehaviour
    {
        /// <summary>
        /// Serialised but hidden from the inspector, so it is assigned in code through Picker.
        /// </summary>
        [SerializeField][HideInInspector] private ColorPicker picker;
        
        public ColorPicker Picker
        {
            set
            {
                // Assigning the same picker does nothing; otherwise the listener moves from the
                // old picker to the new one and the part redraws at once.
                if (picker == value)
                    return;

                if (picker != null)
                    picker.OnColorChanged.RemoveListener(OnColorChanged);
                
                picker = value;
                
                if (picker != null)
                    picker.OnColorChanged.AddListener(OnColorChanged);
                
                DisplayNewColor();
            }
            get => picker;
        }
        /// <summary>
        /// Null when the object has no RectTransform.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
        
        protected override void OnEnable()
        {
            base.OnEnable();
            // Redraws before subscribing, so the part shows the current colour right after it is
            // enabled.
            DisplayNewColor();
            if (picker != null)
                picker.OnColorChanged.AddListener(OnColorChanged);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (picker != null)
                picker.OnColorChanged.RemoveListener(OnColorChanged);
        }

        public void OnColorChanged(Color color) { DisplayNewColor(); }

        protected abstract void DisplayNewColor();
    }
}
