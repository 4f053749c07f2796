/*
 * Lays out the rows of an IScrollableElements list (Source, or the BaseTreeViewController or
 * LogsController on this object) under Content each time its ElementsChanged fires: one pooled
 * row per visible element from GetElementPrefab, stacked GetElementHeight() apart and filled
 * through Setup. Content is sized to the rows so its scroll view can scroll them.
 */
using System.Collections.Generic;
using UnityEngine;

public class ScrollableElementsView : MonoBehaviour
{
    public MonoBehaviour Source;
    public RectTransform Content;

    private IScrollableElements elements;
    private readonly Dictionary<GameObject, Queue<GameObject>> pools = new Dictionary<GameObject, Queue<GameObject>>();
    private readonly List<KeyValuePair<GameObject, GameObject>> rows = new List<KeyValuePair<GameObject, GameObject>>();

    protected void Start()
    {
        elements = Source as IScrollableElements;
        if (elements == null)
        {
            elements = (IScrollableElements)GetComponent<BaseTreeViewController>() ?? GetComponent<LogsController>();
        }
        if (Content == null)
        {
            Content = transform as RectTransform;
        }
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
            GameObject row = pool.Count > 0 ? pool.Dequeue() : Instantiate(prefab, Content);
            row.SetActive(true);
            row.transform.SetAsLastSibling();
            row.transform.localPosition = new Vector3(0, -rows.Count * height);
            elements.Setup(element, row);
            rows.Add(new KeyValuePair<GameObject, GameObject>(prefab, row));
        }
        Content.sizeDelta = new Vector2(elements.GetElementMaxWidth(), rows.Count * height);
    }
}
