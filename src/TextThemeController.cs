/*
 * Colours the text it sits on with the theme's text colour whenever it is enabled and whenever the
 * theme changes. A text with CustomFontColor keeps the colour its owner gave it.
 */
using TMPro;
using UnityEngine;

public class TextThemeController : MonoBehaviour
{
    public bool CustomFontColor;

    protected void Awake()
    {
        UiEvents.Instance.ThemeChanged += ThemeChanged;
    }

    protected void OnEnable()
    {
        ThemeChanged();
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.ThemeChanged -= ThemeChanged;
    }

    public void ThemeChanged()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (CustomFontColor || text == null || AltTesterDesktopController.Instance == null)
        {
            return;
        }
        text.color = AltTesterDesktopController.Instance.ThemeData.TextColor;
    }
}
