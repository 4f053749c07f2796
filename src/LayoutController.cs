/*
 * Sits on an ancestor of collapsible sections and rebuilds their layout after one of them opens
 * or closes, so the sections below move up or down at once.
 */
using UnityEngine;
using UnityEngine.UI;

public class LayoutController : MonoBehaviour
{
    public void UpdateLayout()
    {
        LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
    }
}
