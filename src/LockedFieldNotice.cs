/*
 * Added at run time to an input field that gets locked (the licence key while the server runs):
 * a click on the field while it is not interactable calls back, so the owner can say why.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class LockedFieldNotice : MonoBehaviour, IPointerClickHandler
{
    private TMP_InputField field;
    private Action onLockedInteraction;

    public void Init(TMP_InputField field, Action onLockedInteraction)
    {
        this.field = field;
        this.onLockedInteraction = onLockedInteraction;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (field != null && !field.interactable)
        {
            onLockedInteraction?.Invoke();
        }
    }
}
