/*
 * Shows one of two help overlays on request and hides the other, and reports pointer hover over
 * the screenshot area through the desktop controller's focus flags.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ScreenshotAreaController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public OverlayHelpController LiveUpdateOverlay;
    public OverlayHelpController TimeScaleOverlay;

    private long FocusTimeStart;

    /// <summary>
    /// The handlers added here are removed in OnDestroy, so UiEvents keeps no reference to a
    /// destroyed controller.
    /// </summary>
    protected void Start()
    {
        UiEvents.Instance.ShowHideLiveUpdateOverlay += onShowHideLiveUpdateOverlay;
        UiEvents.Instance.ShowHideTimeScaleOverlay += onShowHideTimeScaleOverlay;
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.ShowHideLiveUpdateOverlay -= onShowHideLiveUpdateOverlay;
        UiEvents.Instance.ShowHideTimeScaleOverlay -= onShowHideTimeScaleOverlay;

    }

    /// <summary>
    /// Despite the event name, this always shows its own overlay and hides the other rather than
    /// toggling.
    /// </summary>
    private void onShowHideLiveUpdateOverlay()
    {
        LiveUpdateOverlay.ChangeVisibilityOfOverlayPanel(true);
        TimeScaleOverlay.ChangeVisibilityOfOverlayPanel(false);
    }

    private void onShowHideTimeScaleOverlay()
    {
        TimeScaleOverlay.ChangeVisibilityOfOverlayPanel(true);
        LiveUpdateOverlay.ChangeVisibilityOfOverlayPanel(false);
    }

    /// <summary>
    /// Entering this area takes focus away from the elements details and hierarchy areas.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        AltTesterDesktopController.Instance.IsScreenshotAreaFocused = true;
        AltTesterDesktopController.Instance.IsElementsDetailsAreaFocused = false;
        AltTesterDesktopController.Instance.IsHierarchyAreaFocused = false;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        AltTesterDesktopController.Instance.IsScreenshotAreaFocused = false;
    }
}
