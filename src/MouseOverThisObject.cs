/*
 * Tells the ScreenshotViewController above this object whether the pointer is over it, setting
 * MouseOnScreenshot on enter and clearing it on exit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MouseOverThisObject : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private ScreenshotViewController screenshotViewController;

    protected void Start()
    {
        // Looked up once, from this object upward through its parents.
        this.screenshotViewController = GetComponentInParent<ScreenshotViewController>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        this.screenshotViewController.MouseOnScreenshot = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        this.screenshotViewController.MouseOnScreenshot = false;
    }
}
