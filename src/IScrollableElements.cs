/*
 * A list whose rows are laid out by ScrollableElementsView: the element-info member trees, the UI
 * Toolkit properties and the logs. It hands out its visible elements, the row prefab and height
 * for them, fills a row for an element, and raises ElementsChanged when they change.
 */
using System.Collections.Generic;
using UnityEngine;

public interface IScrollableElements
{
    ElementsChanged ElementsChanged { get; }
    int GetElementHeight();
    GameObject GetElementPrefab(object element);
    IEnumerable<object> GetElements();
    void Setup(object element, GameObject gameObject);
    float GetElementMaxWidth();
}
