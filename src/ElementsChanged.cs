/*
 * Raised by a scrollable list (IScrollableElements) when its elements change, so its rows are
 * laid out again (ScrollableElementsView).
 */
using System;
using UnityEngine.Events;

[Serializable]
public class ElementsChanged : UnityEvent
{
}
