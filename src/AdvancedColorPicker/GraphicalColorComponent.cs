/*
 * Same picker wiring as ColorComponent but built on MaskableGraphic, so the part draws UI graphics
 * itself. It subscribes to the picker's OnColorChanged while enabled or when Picker is set, and
 * redraws through the subclass's DisplayNewColor.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AdvancedColorPicker
{
  [ExecuteInEditMode]
  public abstract class GraphicalColorComponent : MaskableGraphic
  {
    /// <summary>
    /// Unlike ColorComponent's field, this one is visible in the inspector.
    /// </summary>
    [SerializeField] private ColorPicker picker;

    public ColorPicker Picker
    {
      set
      {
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

    protected override void OnEnable()
    {
      base.OnEnable();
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

    /// <summary>
    /// Private here, so outside code cannot trigger a redraw through this listener.
    /// </summary>
    private void OnColorChanged(Color color) => DisplayNewColor();

    protected abstract void DisplayNewColor();
  }
}
