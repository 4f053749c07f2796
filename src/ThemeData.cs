/*
 * Holds light and dark palettes set in the Inspector, plus the active colours the UI reads.
 * SetThemeColors copies one palette into the active fields, so those fields hold meaningful values
 * only after it has run for the current UITheme. FontAsset, FontSize and WarningColor sit outside
 * both palettes and stay the same across themes.
 */
using TMPro;
using UnityEngine;

[CreateAssetMenu(fileName = "ThemeData.asset", menuName = "AltTester Desktop/CreateThemeData", order = 1)]
public class ThemeData : ScriptableObject
{
    /// <summary>
    /// These are hidden from the Inspector because SetThemeColors overwrites them on every call.
    /// </summary>
    [HideInInspector]
    public Color BackgroundColor;
    [HideInInspector]
    public Color AccentedColor;
    [HideInInspector]
    public Color ButtonColor;
    [HideInInspector]
    public Color DisableColor;
    [HideInInspector]
    public Color DisableBackgroundColor;
    [HideInInspector]
    public Color InverseColor;
    [HideInInspector]
    public Color ButtonColorWarning;
    [HideInInspector]
    public Color TextColor;
    [HideInInspector]
    public Color InputBackgroundColor;
    /// <summary>
    /// This sprite is shown in the Inspector, yet SetThemeColors still replaces it with the light
    /// or dark image.
    /// </summary>
    public Sprite BackgroundImage;
    public TMP_FontAsset FontAsset;
    public int FontSize;
    [HideInInspector]
    public Color ErrorColor;
    public Color WarningColor;

    /// <summary>
    /// Each palette field here feeds one active field in SetThemeColors; the panel colour becomes
    /// AccentedColor.
    /// </summary>
    [Header("Light Theme Colors")]
    public Color BackgroundColorLight;
    public Color PanelColorLight;
    public Color ButtonColorLight;
    public Color ButtonColorWarningLight;
    public Color TextColorLight;
    public Color InputBackgroundColorLight;
    public Sprite BackgroundImageLight;
    public Color DisableColorLight;
    public Color DisableBackgroundColorLight;
    public Color ErrorColorLight;
    [Header("Dark Theme Colors")]
    public Color BackgroundColorDark;
    public Color PanelColorDark;
    public Color ButtonColorDark;
    public Color ButtonColorWarningDark;
    public Color TextColorDark;
    public Color InputBackgroundColorDark;
    public Color DisableColorDark;
    public Color DisableBackgroundColorDark;
    public Color ErrorColorDark;
    public Sprite BackgroundImageDark;

    /// <summary>
    /// Any value other than Dark selects the light palette. InverseColor takes the opposite theme's
    /// background, for example BackgroundColorLight while Dark is active.
    /// </summary>
    public void SetThemeColors(UITheme theme)
    {
        if (theme == UITheme.Dark)
        {
            this.BackgroundColor = this.BackgroundColorDark;
            this.InverseColor = this.BackgroundColorLight;
            this.AccentedColor = this.PanelColorDark;
            this.ButtonColor = this.ButtonColorDark;
            this.ButtonColorWarning = this.ButtonColorWarningDark;
            this.TextColor = this.TextColorDark;
            this.InputBackgroundColor = this.InputBackgroundColorDark;
            this.BackgroundImage = this.BackgroundImageDark;
            this.DisableColor = this.DisableColorDark;
            this.DisableBackgroundColor = this.DisableBackgroundColorDark;
            this.ErrorColor = this.ErrorColorDark;
        }
        else
        {
            this.BackgroundColor = this.BackgroundColorLight;
            this.InverseColor = this.BackgroundColorDark;
            this.AccentedColor = this.PanelColorLight;
            this.ButtonColor = this.ButtonColorLight;
            this.ButtonColorWarning = this.ButtonColorWarningLight;
            this.TextColor = this.TextColorLight;
            this.InputBackgroundColor = this.InputBackgroundColorLight;
            this.BackgroundImage = this.BackgroundImageLight;
            this.DisableColor = this.DisableColorLight;
            this.DisableBackgroundColor = this.DisableBackgroundColorLight;
            this.ErrorColor = this.ErrorColorLight;
        }
    }
}
