/*
 * Colours the Image it sits on from the current theme (AltTesterDesktopController.ThemeData),
 * according to ImageColorOption, whenever it is enabled and whenever the theme changes. An image
 * with CustomImageColor keeps the colour its owner gave it.
 */
using UnityEngine;
using UnityEngine.UI;

// The first nine follow the order of ConnectionController's theme colour array (accented ... error).
public enum ImageColorOptions
{
    /// <summary>
    /// Unity stores an enum field by its integer value, so inserting or reordering members here
    /// would change the option each saved component holds; accented is 0, the value a newly added
    /// component starts with.
    /// </summary>
    accented,
    inverse,
    background,
    button,
    buttonWarning,
    disable,
    disableBackground,
    text,
    error,
    accent,
    backgroundDark,
    primaryColor,
    Normal,
    Selected,
    LIGHT_MODERATE_2,
    LIGHT_POP_2
}

public class ImageThemeColorController : MonoBehaviour
{
    public ImageColorOptions ImageColorOption;
    public bool CustomImageColor;

    protected void Awake()
    {
        // Subscribed in Awake and removed only in OnDestroy, so a disabled image still follows
        // theme changes, and OnEnable applies the current theme again when it is shown.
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
        Image image = GetComponent<Image>();
        // A missing Image or desktop controller leaves the colour as it is instead of throwing.
        if (CustomImageColor || image == null || AltTesterDesktopController.Instance == null)
        {
            return;
        }
        image.color = colorFor(ImageColorOption, AltTesterDesktopController.Instance.ThemeData);
    }

    /// <summary>
    /// Several options share one theme colour: LIGHT_POP_2, for instance, returns
    /// ButtonColorWarning just like buttonWarning, and error plus any value not listed falls
    /// through to ErrorColor.
    /// </summary>
    private static Color colorFor(ImageColorOptions option, ThemeData theme)
    {
        switch (option)
        {
            case ImageColorOptions.accented:
            case ImageColorOptions.accent:
            case ImageColorOptions.backgroundDark:
            case ImageColorOptions.Normal:
                return theme.AccentedColor;
            case ImageColorOptions.inverse:
                return theme.InverseColor;
            case ImageColorOptions.background:
                return theme.BackgroundColor;
            case ImageColorOptions.button:
            case ImageColorOptions.Selected:
                return theme.ButtonColor;
            case ImageColorOptions.buttonWarning:
            case ImageColorOptions.LIGHT_POP_2:
                return theme.ButtonColorWarning;
            case ImageColorOptions.disable:
            case ImageColorOptions.LIGHT_MODERATE_2:
                return theme.DisableColor;
            case ImageColorOptions.disableBackground:
                return theme.DisableBackgroundColor;
            case ImageColorOptions.text:
                return theme.TextColor;
            // primaryColor maps to the input background colour, not to a colour of its own.
            case ImageColorOptions.primaryColor:
                return theme.InputBackgroundColor;
            default:
                return theme.ErrorColor;
        }
    }
}
