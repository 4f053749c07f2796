/*
 * Sits on the content object of a scroll view and lays out there the rows of the list above it (the
 * element-info member trees and UI Toolkit properties, BaseTreeViewController, or the logs,
 * LogsController) each time its ElementsChanged fires: one pooled row per visible element from
 * GetElementPrefab, stacked GetElementHeight() apart and filled through Setup. The content is sized
 * to the rows so the scroll view can scroll them.
 */
using System.Collections.Generic;
using UnityEngine;

public class ScrollableElementsView : MonoBehaviour
{
    private IScrollableElements elements;
    private readonly Dictionary<GameObject, Queue<GameObject>> pools = new Dictionary<GameObject, Queue<GameObject>>();
    private readonly List<KeyValuePair<GameObject, GameObject>> rows = new List<KeyValuePair<GameObject, GameObject>>();

    protected void Start()
    {
        elements = (IScrollableElements)GetComponentInParent<BaseTreeViewController>() ?? GetComponentInParent<LogsController>();
        elements.ElementsChanged.AddListener(refresh);
        refresh();
    }

    private void refresh()
    {
        foreach (KeyValuePair<GameObject, GameObject> row in rows)
        {
            row.Value.SetActive(false);
            pools[row.Key].Enqueue(row.Value);
        }
        rows.Clear();

        int height = elements.GetElementHeight();
        foreach (object element in elements.GetElements())
        {
            GameObject prefab = elements.GetElementPrefab(element);
            if (!pools.TryGetValue(prefab, out Queue<GameObject> pool))
            {
                pool = new Queue<GameObject>();
                pools[prefab] = pool;
            }
            GameObject row = pool.Count > 0 ? pool.Dequeue() : Instantiate(prefab, transform);
            row.SetActive(true);
            row.transform.SetAsLastSibling();
            row.transform.localPosition = new Vector3(0, -rows.Count * height);
            elements.Setup(element, row);
            rows.Add(new KeyValuePair<GameObject, GameObject>(prefab, row));
        }
        ((RectTransform)transform).sizeDelta = new Vector2(elements.GetElementMaxWidth(), rows.Count * height);
    }
}
