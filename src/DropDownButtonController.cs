/*
 * Drives a collapsible section: pressing the button toggles whether ObjectToReveal is active,
 * swaps the arrow sprite to match, and asks the LayoutController found among the parents to
 * rebuild the layout. When OnEnabledToShowContent is set, enabling the object opens the section.
 */
using UnityEngine;
using UnityEngine.UI;

public class DropDownButtonController : MonoBehaviour
{
    public GameObject ObjectToReveal;
    public Sprite DownArrow;
    public Sprite RightArrow;
    public Image DropDownImage;
    public bool IsShowing = false;
    public bool OnEnabledToShowContent = false;
    LayoutController layoutController;

    public void Start()
    {
        // Resolved once here; DropDownPressed relies on it, so a missing parent controller is only
        // logged and the later UpdateLayout call will fail.
        layoutController = transform.GetComponentInParent<LayoutController>();
        if (layoutController == null)
        {
            Debug.LogError("No layout controller found");
        }
    }
    protected void OnEnable()
    {
        // Only forces the open state; a section that is already showing is not closed.
        if (OnEnabledToShowContent)
        {
            DropDownImage.sprite = DownArrow;
            ObjectToReveal.SetActive(true);
            IsShowing = true;
        }
    }
    public void DropDownPressed()
    {
        if (IsShowing == true)
        {
            DropDownImage.sprite = RightArrow;
            ObjectToReveal.SetActive(false);
        }
        else
        {
            DropDownImage.sprite = DownArrow;
            ObjectToReveal.SetActive(true);
        }
        // Flipped after the visuals so the sprite and active state always match the state being
        // left.
        IsShowing = !IsShowing;
        // the following force the recalculation of the layout
        layoutController.UpdateLayout();    
    }
}
