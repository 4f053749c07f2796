/*
 * A help overlay (the help panel, the include-setup, live-update and time-scale explanations) that
 * its owner shows or hides; a click on the overlay closes it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class OverlayHelpController : MonoBehaviour, IPointerClickHandler
{
    public GameObject OverlayPanel;

    public void ChangeVisibilityOfOverlayPanel(bool visible)
    {
        OverlayPanel.SetActive(visible);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        ChangeVisibilityOfOverlayPanel(false);
    }
}
