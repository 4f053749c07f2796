/*
 * Shows a virtualized, collapsible tree of scene objects received from a connected app, and keeps
 * its selection, search matches and scroll position in step with UI events. Start subscribes
 * handlers to UiEvents. setAllElements turns a flat list of light objects into HierarchyElement
 * rows with paths, generations and parent links, and setTree then indexes them by id and by
 * transform id. updateElementsVisibility drops rows under collapsed ancestors to form
 * listVisibleElements, and after the frame ends showContent builds only the rows that fit the
 * viewport, using two pools of recycled objects. Built rows are found again by their GameObject
 * name, which is the element id, so selection, deselection and scrolling all depend on that
 * naming.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using AltTester.AltTesterSDK.Driver;
using System.Globalization;

public class HierarchyController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{

    public GameObject ParentElementPrefab;
    public GameObject ChildElementPrefab;

    public GameObject Content;
    public HierarchyData HierarchyData;
    public ScrollRect ScrollRect;
    public SearchData SearchData;

    /// <summary>
    /// Shared count of search matches in the current tree; it is reset to zero when the search text
    /// changes and recounted when matches arrive.
    /// </summary>
    public static int NrOfAllMatches = 0;

    /// <summary>
    /// Every element in depth-first order as built from the app's list, with parents before their
    /// children; the disabled pass, isExpandable and setElements all rely on this order.
    /// </summary>
    private List<HierarchyElement> hierarchyElements;
    /// <summary>
    /// Rows currently on screen, each named with its element id as an invariant-culture string.
    /// </summary>
    private List<GameObject> activeGameObjects;
    /// <summary>
    /// Recycled rows, kept apart so parent-prefab rows are reused only for scene or expandable rows
    /// and child-prefab rows only for leaves.
    /// </summary>
    private Queue<GameObject> poolParentElements;
    private Queue<GameObject> poolChildElements;

    /// <summary>
    /// Lookup by transform id, used to walk up parent links.
    /// </summary>
    private Dictionary<int, HierarchyElement> hierarchyByTransformId;
    private Dictionary<int, HierarchyElement> hierarchyById;
    private HierarchyElement selectedHierarchyElement;

    /// <summary>
    /// Subset of hierarchyElements not hidden by a collapsed ancestor, in the same order; an
    /// element's index here sets its row position.
    /// </summary>
    private List<HierarchyElement> listVisibleElements;

    /// <summary>
    /// Index into hierarchyElements of the match last chosen by findNextMatch.
    /// </summary>
    private int indexOfNextMatch;
    /// <summary>
    /// One-based number of the current match, shown as "n of m"; zero until the first match is
    /// picked.
    /// </summary>
    private int nrOfCurrentMatch;

    /// <summary>
    /// Scene id stored by the right-click handler and read later when the menu's expand or collapse
    /// command fires.
    /// </summary>
    private int idOfSceneToExpandOrCollapseChildren;

    private Tracker tracker;

    private long FocusTimeStart = 0;
    /// <summary>
    /// Fixed pixel height of a row; both the content height and the first visible row are derived
    /// from it.
    /// </summary>
    private readonly int ELEMENT_HEIGHT = 20;
    /// <summary>
    /// Copy of the last list received, used to skip rebuilding when the same list arrives again.
    /// </summary>
    private List<AltObjectLight> currentAltObjects = new List<AltObjectLight>();

    /// <summary>
    /// Read on pointer exit to decide whether the hierarchy area stays focused.
    /// </summary>
    public static bool isInArea;

    /// <summary>
    /// Collections are created here rather than in Start so they exist before any handler that
    /// Start subscribes can run.
    /// </summary>
    protected void Awake()
    {
        hierarchyElements = new List<HierarchyElement>();
        hierarchyByTransformId = new Dictionary<int, HierarchyElement>();
        hierarchyById = new Dictionary<int, HierarchyElement>();
        poolParentElements = new Queue<GameObject>();
        poolChildElements = new Queue<GameObject>();
        activeGameObjects = new List<GameObject>();
        listVisibleElements = new List<HierarchyElement>();
    }

    protected void Start()
    {

        tracker = Tracker.Instance;
        // Content starts at a 1000 by 1000 size until updateElementsVisibility sets the real
        // height from the row count.
        Content.transform.GetComponent<RectTransform>().sizeDelta = Vector2.one * 1000;
        HierarchyData.ScrollWidth = ScrollRect.viewport.rect.width;
        ScrollRect.verticalScrollbar.onValueChanged.AddListener(scrollMoved);
        // One selection change runs three handlers in turn: select the row, publish its path, and
        // pass the object to OnGetAltID.
        UiEvents.Instance.SelectedElementChanged += SelectAltElement;
        UiEvents.Instance.SelectedElementChanged += getPathCalledFromEvent;
        UiEvents.Instance.SelectedElementChanged += getAltId;

        UiEvents.Instance.AllElementsChanged += setAllElements;
        UiEvents.Instance.ConnectionLost += onConnectionLost;
        UiEvents.Instance.ElementExpandToggle += ToggleExpanded;
        UiEvents.Instance.ScreenSizeChanged += screenSizeChanged;
        UiEvents.Instance.ValueInSearchbarChanged += searchTextInHierarchy;
        UiEvents.Instance.FindNextMatch += findNextMatch;
        UiEvents.Instance.HighlightColorChanged += changeSelectedHierarchyElementsHighlightColor;
        UiEvents.Instance.MatchingElementsResponse += onMatchingElementsReceived;
        UiEvents.Instance.RightClickSceneInHierarchy += onRightClickScene;
        UiEvents.Instance.ExpandChildrenInScene += onExpandAllChildrenInScene;
        UiEvents.Instance.CollapseChildrenInScene += onCollapseAllChildrenInScene;
        UiEvents.Instance.FindObjectAtCoordinates += getPathCalledForRecording;
        UiEvents.Instance.ElementListAreaSizeChanged += updateElementsVisibility;
        UiEvents.Instance.ClearHierarchy += cleanUp;
    }

    protected void OnDestroy()
    {
        // Each subscription made in Start is removed so the shared UiEvents instance keeps no
        // handlers on a destroyed controller.
        UiEvents.Instance.SelectedElementChanged -= SelectAltElement;
        UiEvents.Instance.SelectedElementChanged -= getPathCalledFromEvent;
        UiEvents.Instance.SelectedElementChanged -= getAltId;
        UiEvents.Instance.AllElementsChanged -= setAllElements;
        UiEvents.Instance.ConnectionLost -= onConnectionLost;
        UiEvents.Instance.ElementExpandToggle -= ToggleExpanded;
        UiEvents.Instance.ScreenSizeChanged -= screenSizeChanged;
        UiEvents.Instance.ValueInSearchbarChanged -= searchTextInHierarchy;
        UiEvents.Instance.FindNextMatch -= findNextMatch;
        UiEvents.Instance.HighlightColorChanged -= changeSelectedHierarchyElementsHighlightColor;
        UiEvents.Instance.MatchingElementsResponse -= onMatchingElementsReceived;
        UiEvents.Instance.RightClickSceneInHierarchy -= onRightClickScene;
        UiEvents.Instance.ExpandChildrenInScene -= onExpandAllChildrenInScene;
        UiEvents.Instance.CollapseChildrenInScene -= onCollapseAllChildrenInScene;
        UiEvents.Instance.FindObjectAtCoordinates -= getPathCalledForRecording;
        UiEvents.Instance.ElementListAreaSizeChanged -= updateElementsVisibility;
        UiEvents.Instance.ClearHierarchy -= cleanUp;
    }

    /// <summary>
    /// Flips one element's expanded flag and recomputes the visible rows; the id must be in the
    /// current tree because the lookup result is dereferenced.
    /// </summary>
    public void ToggleExpanded(int id)
    {
        HierarchyElement hierarchyElement = getHierarchyElement(id);
        hierarchyElement.Expanded = !hierarchyElement.Expanded;
        updateElementsVisibility();
    }

    /// <summary>
    /// Clears the previous selection first, and a null target then only triggers a refresh. When
    /// scrolling is requested, collapsed ancestors are opened before scrolling so the element is in
    /// listVisibleElements. The row, if currently built, is found by its id name and marked
    /// selected.
    /// </summary>
    public void SelectHierarchyElement(HierarchyElement elementToSelect, bool scrollIntoView)
    {
        deselectElement(selectedHierarchyElement);
        selectedHierarchyElement = elementToSelect;
        if (elementToSelect == null)
        {
            AltTesterDesktopController.Instance.OnRefresh();
            return;
        }
        if (scrollIntoView)
        {
            if (isAncestorCollapsed(elementToSelect))
            {
                expandAncestors(elementToSelect.Id);
            }
            ScrollElementIntoView(elementToSelect.Id);
        }
        selectedHierarchyElement.Selected = true;
        GameObject gameObject = activeGameObjects.FirstOrDefault(element => element.name.Equals(selectedHierarchyElement.Id.ToString(CultureInfo.InvariantCulture)));
        if (gameObject != null)
        {
            ElementController controller = gameObject.GetComponent<ElementController>();
            controller.SetSelected(true);
        }
    }

    /// <summary>
    /// Ignores null and the already selected id, so repeated events don't register the same
    /// recorder step twice. While recording, each new selection is registered as a find command
    /// before the row is selected.
    /// </summary>
    public void SelectAltElement(AltObject selectedElement, bool scrollIntoView)
    {
        if (selectedElement == null || selectedHierarchyElement?.Id == selectedElement.id)
        {
            return;
        }
        HierarchyElement hierarchyElement = getHierarchyElement(selectedElement.id);
        if (hierarchyElement == null)
        {
            return;
        }
        if (RecorderController.Instance.IsRecording)
        {
            FindElement findElement = new FindElement(new FindElementCommandParams { ElementToFind = hierarchyElement});
            RecorderController.Instance.Register(findElement);
        }
        SelectHierarchyElement(hierarchyElement, scrollIntoView);
    }

    /// <summary>
    /// Scrolls only when the element's row is not already built. The scrollbar runs from 1 at the
    /// top to 0 at the bottom, so with 11 visible elements the one at index 5 gives 1 - 5/10 = 0.5.
    /// indexOfElement is a float, so the division is not integer division.
    /// </summary>
    public void ScrollElementIntoView(int elementId)
    {
        HierarchyElement hierarchyElement = getHierarchyElement(elementId);
        if (hierarchyElement != null && activeGameObjects.Count(o => o.name.Equals(elementId.ToString(CultureInfo.InvariantCulture))) == 0)
        {
            float indexOfElement = listVisibleElements.IndexOf(hierarchyElement);
            ScrollRect.verticalScrollbar.value = 1 - (indexOfElement / (listVisibleElements.Count - 1));
        }
    }

    /// <summary>
    /// Entering the panel makes the hierarchy the only focused area of the three.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        AltTesterDesktopController.Instance.IsScreenshotAreaFocused = false;
        AltTesterDesktopController.Instance.IsElementsDetailsAreaFocused = false;
        AltTesterDesktopController.Instance.IsHierarchyAreaFocused = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // On exit, focus follows the static isInArea flag instead of being cleared outright.
        AltTesterDesktopController.Instance.IsHierarchyAreaFocused = isInArea;
    }

    /// <summary>
    /// Returns every built row to its pool and hides it. Expandable rows get their dropdown image
    /// switched back on, because setElements hides it for scenes without children and a reused row
    /// must start with it visible.
    /// </summary>
    private void deleteAllHierarchyChildren()
    {
        foreach (GameObject element in activeGameObjects)
        {
            ElementController elementController = element.GetComponent<ElementController>();
            if (elementController.IsExpandable)
            {
                elementController.DropDownImage.gameObject.SetActive(true);
                poolParentElements.Enqueue(element);
            }
            else
            {
                poolChildElements.Enqueue(element);
            }
            element.SetActive(false);
        }
        activeGameObjects.Clear();
    }

    private void onCollapseAllChildrenInScene()
    {

        expandSceneChildren(false);
    }

    private void onExpandAllChildrenInScene()
    {
        expandSceneChildren(true);
    }

    /// <summary>
    /// Opens the context menu toward the cursor's quadrant and stores the scene id for the later
    /// expand or collapse command.
    /// </summary>
    private void onRightClickScene(int sceneId, string sceneName)
    {
        Direction menuDirection = calculateMenuDirection();
        UiEvents.Instance.OnShowHierarchyMenu(Input.mousePosition, sceneName, menuDirection);
        idOfSceneToExpandOrCollapseChildren = sceneId;
    }

    /// <summary>
    /// Compares the cursor with this panel's position: left of and below it gives BottomLeft. Equal
    /// coordinates count as right and top.
    /// </summary>
    private Direction calculateMenuDirection()
    {
        if (Input.mousePosition.x < transform.position.x)
        {
            if (Input.mousePosition.y < transform.position.y)
            {
                return Direction.BottomLeft;
            }
            return Direction.TopLeft;
        }
        if (Input.mousePosition.y < transform.position.y)
        {
            return Direction.BottomRight;
        }
        return Direction.TopRight;
    }

    /// <summary>
    /// Acts on the scene stored by onRightClickScene. Expanding opens the scene and every element
    /// up to the next scene. Collapsing closes those elements but leaves the scene's own flag as it
    /// was, so the scene's first level stays shown if the scene was open.
    /// </summary>
    private void expandSceneChildren(bool shouldExpand)
    {
        HierarchyElement sceneElement = getHierarchyElement(idOfSceneToExpandOrCollapseChildren);
        sceneElement.Expanded = shouldExpand || sceneElement.Expanded;
        int index = hierarchyElements.IndexOf(sceneElement) + 1;
        while (index < hierarchyElements.Count && !hierarchyElements[index].IsScene)
        {
            hierarchyElements[index++].Expanded = shouldExpand;
        }
        deleteAllHierarchyChildren();
        updateElementsVisibility();
    }

    private void onConnectionLost(ConnectionLostReason reason)
    {
        // A loss caused by the desktop app being destroyed leaves the hierarchy as it is; any
        // other reason clears it.
        if (reason != ConnectionLostReason.AltTesterDesktopDestroyed)
        {
            cleanUp();
        }
    }

    /// <summary>
    /// Emptying currentAltObjects makes the next non-empty list fail the sameness check on count,
    /// so the tree is always rebuilt.
    /// </summary>
    private void cleanUp()
    {
        deleteAllHierarchyChildren();
        listVisibleElements.Clear();
        currentAltObjects.Clear();
        selectedHierarchyElement = null;
    }

    private void setAllElementsUnmatched()
    {
        foreach (HierarchyElement element in hierarchyElements)
        {
            element.Matched = false;
        }
        NrOfAllMatches = 0;
    }

    /// <summary>
    /// Clears the match counter text and all Matched flags, then redraws. Only a non-empty search
    /// value is sent on; Matched flags are set again when MatchingElementsResponse fires.
    /// </summary>
    private void searchTextInHierarchy()
    {
        UiEvents.Instance.OnSetCurrentMatchOutOfAllMatches("");
        setAllElementsUnmatched();
        updateElementsVisibility();
        if (string.IsNullOrEmpty(this.SearchData.SearchValue))
        {
            return;
        }
        AltTesterDesktopController.Instance.OnSearchChanged(this.SearchData.Selector, this.SearchData.SearchValue);
    }

    /// <summary>
    /// Null does nothing. Otherwise the flag is cleared and the first built row whose name equals
    /// the id is unhighlighted.
    /// </summary>
    private void deselectElement(HierarchyElement hierarchyElement)
    {
        if (hierarchyElement == null)
        {
            return;
        }
        hierarchyElement.Selected = false;
        foreach (GameObject element in activeGameObjects)
        {
            if (element.name.Equals(hierarchyElement.Id.ToString(CultureInfo.InvariantCulture)))
            {
                element.GetComponent<ElementController>().SetSelected(false);
                break;
            }
        }
    }

    /// <summary>
    /// Rows are rebuilt after the end of the frame so the viewport's new size is laid out first;
    /// the width is read right away.
    /// </summary>
    private void screenSizeChanged()
    {
        StartCoroutine(showContentDelayed());
        HierarchyData.ScrollWidth = ScrollRect.viewport.rect.width;
    }

    private void scrollMoved(float scrollValue)
    {
        showContent(scrollValue);
    }

    /// <summary>
    /// Waiting for the end of the frame lets layout and the scrollbar settle after size changes
    /// before rows are rebuilt.
    /// </summary>
    private IEnumerator showContentDelayed()
    {
        yield return new WaitForEndOfFrame();
        showContent(ScrollRect.verticalScrollbar.value);
    }

    /// <summary>
    /// An element is visible when no ancestor is collapsed, and listVisibleElements keeps the
    /// depth-first order. Content height becomes 20 pixels per visible row (150 rows give 3000),
    /// and rows are rebuilt after the frame.
    /// </summary>
    private void updateElementsVisibility()
    {
        HashSet<int> expandedElementsIds = new HashSet<int>();
        foreach (HierarchyElement element in hierarchyElements)
        {
            if (!isAncestorCollapsed(element))
            {
                expandedElementsIds.Add(element.Id);
            }
        }
        listVisibleElements.Clear();
        for (int i = 0; i < hierarchyElements.Count; i++)
        {
            if (expandedElementsIds.Contains(hierarchyElements[i].Id))
            {
                listVisibleElements.Add(hierarchyElements[i]);
            }
        }
        Content.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(100, ELEMENT_HEIGHT * listVisibleElements.Count);
        StartCoroutine(showContentDelayed());
    }

    /// <summary>
    /// Rebuilds only the rows inside the viewport. With 100 visible rows (content 2000 high), a
    /// viewport 400 high and scroll value 0.75, the offset is Lerp(0, 1600, 0.25) = 400. That makes
    /// row 20 the first row, and ceil(400 / 20) = 20 rows are built, so rows 20 to 39 appear,
    /// capped by the visible count.
    /// </summary>
    private void showContent(float scrollValue)
    {
        RectTransform content = (RectTransform)Content.transform;
        RectTransform scrollRect = (RectTransform)ScrollRect.transform;
        int firstElementToShow = 0;
        // When all content fits inside the viewport, the first row is 0 whatever the scroll value.
        if (content.sizeDelta.y - scrollRect.rect.height > 0)
        {
            firstElementToShow = (int)(Mathf.Lerp(0, content.sizeDelta.y - scrollRect.rect.height, 1 - scrollValue) / ELEMENT_HEIGHT);
        }
        int numberOfElementsNeeded = Mathf.CeilToInt(scrollRect.rect.height / ELEMENT_HEIGHT);
        int lastElementToShow = Mathf.Min(firstElementToShow + numberOfElementsNeeded, listVisibleElements.Count);

        deleteAllHierarchyChildren();
        setElements(firstElementToShow, lastElementToShow);
        float maxWidth = 0;
        foreach (GameObject element in activeGameObjects)
        {
            float preferedWidth = element.GetComponent<LayoutElement>().preferredWidth;
            if (maxWidth < preferedWidth)
            {
                maxWidth = preferedWidth;
            }
        }

        // Width becomes 1.2 times the widest built row, so horizontal scrolling covers the longest
        // row currently on screen.
        content.sizeDelta = new Vector2(maxWidth * 1.2f, content.sizeDelta.y);
    }

    /// <summary>
    /// Builds rows from indStart up to but not including indEnd of listVisibleElements, taking each
    /// from a pool or instantiating under Content when the pool is empty. The prefab depends on the
    /// element's place in the full list: scenes and elements whose next entry is deeper get the
    /// parent prefab, all others the child prefab.
    /// </summary>
    private void setElements(int indStart, int indEnd)
    {
        Func<Queue<GameObject>, GameObject, Transform, GameObject> takePoolElements = (poolElements, prefab, transform) => poolElements.Count > 0 ? poolElements.Dequeue() : Instantiate(prefab, transform);
        for (int i = indStart; i < indEnd; i++)
        {
            GameObject currentElement;
            // The full-list index is needed because expandability depends on the next element
            // there, not on the next visible one.
            int indexHierarchyElement = hierarchyElements.FindIndex(element => element == listVisibleElements[i]);
            if (hierarchyElements[indexHierarchyElement].IsScene)
            {
                currentElement = takePoolElements(poolParentElements, ParentElementPrefab, Content.transform);
                // A scene followed by another scene, or at the end of the list, has no children,
                // so its dropdown is hidden.
                if (indexHierarchyElement == hierarchyElements.Count - 1 ||
                    hierarchyElements[indexHierarchyElement + 1].IsScene)
                {
                    currentElement.GetComponent<ElementController>().DropDownImage.gameObject.SetActive(false);
                }
            }
            else if (isExpandable(indexHierarchyElement))
            {
                currentElement = takePoolElements(poolParentElements, ParentElementPrefab, Content.transform);
            }
            else
            {
                currentElement = takePoolElements(poolChildElements, ChildElementPrefab, Content.transform);
            }
            currentElement.SetActive(true);
            currentElement.transform.SetAsLastSibling();
            // Rows sit 20 pixels apart by their index in listVisibleElements; index 25 is at y
            // -500.
            currentElement.transform.localPosition = new Vector3(0, -i * ELEMENT_HEIGHT);
            // The name is the key that selection, deselection and scrolling use to find this row.
            currentElement.name = listVisibleElements[i].Id.ToString(CultureInfo.InvariantCulture);
            ElementController elementController = currentElement.GetComponent<ElementController>();
            elementController.HierarchyElement = listVisibleElements[i];
            elementController.Setup();
            activeGameObjects.Add(currentElement);
        }
    }

    /// <summary>
    /// Replaces the list and marks every element inside a disabled subtree as disabled, then
    /// rebuilds both lookups. ToDictionary throws if two elements share an id or a transform id.
    /// </summary>
    private void setTree(List<HierarchyElement> hierarchyElements)
    {
        this.hierarchyElements.Clear();
        this.hierarchyElements = hierarchyElements;
        int generationDisabled = -1;
        for (int i = 0; i < hierarchyElements.Count; i++)
        {
            if (shouldBeDisplayedAsDisabled(i, ref generationDisabled))
            {
                hierarchyElements[i].Enabled = false;
            }
        }

        hierarchyByTransformId.Clear();
        hierarchyByTransformId = this.hierarchyElements.ToDictionary(e => e.TransformId, e => e);
        hierarchyById.Clear();
        hierarchyById = this.hierarchyElements.ToDictionary(e => e.Id, e => e);
    }

    /// <summary>
    /// Passes the transform id as both the element's own id and its parent id, so
    /// isAncestorCollapsed treats the result as a root. The last flag is true only for id -10.
    /// </summary>
    public static HierarchyElement TransformAltObjectToHierarchyElement(AltObject altObject)
    {
        return new HierarchyElement(altObject.id, altObject.name, "", altObject.transformId, altObject.transformId, 0, altObject.enabled, altObject.id == -10);
    }

    /// <summary>
    /// Turns the flat list into elements and changes the input objects in place. An entry whose id
    /// and transform id are both 0 starts a new scene; it gets fresh ids and keeps the expanded
    /// state of the previous scene with the same name, else the setting's default. Other entries
    /// take generation and path from a parent seen earlier in the list; a parent that appears later
    /// is not found.
    /// </summary>
    private List<HierarchyElement> createHierarchyElements(List<AltObjectLight> altObjects)
    {
        List<HierarchyElement> hierarchyElements = new List<HierarchyElement>();
        Dictionary<int, HierarchyElement> transformIdToHierarchyElement = new Dictionary<int, HierarchyElement>();
        HierarchyElement currentSceneObject = null;
        Dictionary<string, int> nameNode = new Dictionary<string, int>();
        bool shouldConnect = true;
        foreach (AltObjectLight altObject in altObjects)
        {
            bool isUiToolkit = altObject.type == "UIToolkit";
            string path = "";
            // Roots are generation 0 before any scene and 1 under a scene; a known parent replaces
            // this with its own generation plus one.
            int generation = currentSceneObject == null ? 0 : 1;
            if (altObject.id == 0 && altObject.transformId == 0)
            {
                altObject.id = getRandomId(altObjects);
                altObject.transformId = getRandomId(altObjects);
                // Passing the transform id twice makes the scene its own parent, which is where
                // parent walks stop.
                currentSceneObject = new HierarchyElement(altObject.id, altObject.name, "", altObject.transformId, altObject.transformId, 0, altObject.enabled, isUiToolkit);
                hierarchyElements.Add(currentSceneObject);

                HierarchyElement previousSceneElement = this.hierarchyElements.Find(element => element.Name.Equals(currentSceneObject.Name) && element.IsScene);
                currentSceneObject.Expanded = (previousSceneElement != null ? previousSceneElement.Expanded : !AltTesterDesktopController.Instance.SettingsData.CollapseHierarchyAtRefresh);
                continue;
            }

            if (transformIdToHierarchyElement.ContainsKey(altObject.transformParentId))
            {
                generation = transformIdToHierarchyElement[altObject.transformParentId].Generation + 1;
                path = transformIdToHierarchyElement[altObject.transformParentId].Path;
            }
            path = path + "/" + altObject.name;

            // Duplicate paths get an index suffix. Three siblings named Button under /Canvas
            // become /Canvas/Button, /Canvas/Button[1] and /Canvas/Button[2]: the counter under
            // the plain path goes 0, 1, 2, and each suffixed path is added with 0.
            if (nameNode.ContainsKey(path))
            {
                nameNode[path]++;
                path = path + "[" + nameNode[path] + "]";

            }
            nameNode.Add(path, 0);

            // In a run of consecutive UI Toolkit entries, only the first has its parent reset to
            // 0, which the next step ties to the current scene. Any non-UI Toolkit entry starts a
            // new run.
            if (isUiToolkit)
            {
                if (shouldConnect)
                {
                    shouldConnect = false;
                    altObject.transformParentId = 0;
                }
            }
            else
            {
                shouldConnect = true;
            }

            // Entries with no parent that come under a scene become that scene's children.
            if (currentSceneObject != null && altObject.transformParentId == 0)
            {
                altObject.transformParentId = currentSceneObject.TransformId;
            }

            HierarchyElement hierarchyElement = new HierarchyElement(altObject.id, altObject.name, path, altObject.transformId,
                altObject.transformParentId, generation, altObject.enabled, isUiToolkit);
            transformIdToHierarchyElement.Add(altObject.transformId, hierarchyElement);
            hierarchyElements.Add(hierarchyElement);
            // Expanded state carries over from the previous tree by id; new ids get the setting's
            // default.
            hierarchyElement.Expanded = ((this.hierarchyById.ContainsKey(hierarchyElement.Id)) ? this.hierarchyById[hierarchyElement.Id].Expanded : !AltTesterDesktopController.Instance.SettingsData.CollapseHierarchyAtRefresh);

        }
        transformIdToHierarchyElement.Clear();
        return hierarchyElements;
    }
    private void setAllElements(List<AltObjectLight> altObjects)
    {
        // Skips the rebuild when the incoming list matches the previous one.
        if (compareAltObjectsLightListIfTheyAreTheSame(altObjects))
        {
            return;
        }
        // Kept as the app sent them: building the tree gives the scenes ids of their own and their objects those parents.
        currentAltObjects = altObjects.Select(altObject => new AltObjectLight { name = altObject.name, id = altObject.id, enabled = altObject.enabled,
            type = altObject.type, transformId = altObject.transformId, transformParentId = altObject.transformParentId }).ToList();
        // createHierarchyElements reads the old tree for expanded states, so it must run before
        // setTree replaces it. The search then runs again so matches refer to the new elements.
        List<HierarchyElement> hierarchyElements = createHierarchyElements(altObjects);
        setTree(hierarchyElements);
        searchTextInHierarchy();
    }

    /// <summary>
    /// Compares in order and checks only count, id and parent id, so a change to name, enabled or
    /// type alone doesn't count as different.
    /// </summary>
    private bool compareAltObjectsLightListIfTheyAreTheSame(List<AltObjectLight> altobjects)
    {
        if (altobjects.Count != currentAltObjects.Count)
        {
            return false;
        }
        for (int i = 0; i < altobjects.Count; i++)
        {
            if (altobjects[i].id != currentAltObjects[i].id || altobjects[i].transformParentId != currentAltObjects[i].transformParentId)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Ids not in the current tree are skipped and not counted. After counting, the first match is
    /// selected and rows are redrawn to show the Matched flags.
    /// </summary>
    private void onMatchingElementsReceived(List<AltObject> matches)
    {
        NrOfAllMatches = 0;
        foreach (AltObject match in matches.Where(m => hierarchyById.ContainsKey(m.id)))
        {
            hierarchyById[match.id].Matched = true;
            NrOfAllMatches++;
        }
        handleFirstMatch();
        updateElementsVisibility();
    }

    private HierarchyElement getHierarchyElement(int elementId)
    {
        if (hierarchyById.ContainsKey(elementId))
        {
            return hierarchyById[elementId];
        }
        return null;
    }

    /// <summary>
    /// Walks the depth-first list, keeping in generationDisabled the shallowest generation of a
    /// disabled element that is still open. Generations A 1 (disabled), B 2, C 3, D 1 give: A sets
    /// the marker to 1 and is disabled; B and C are deeper, so they are disabled too; D is enabled
    /// at generation 1, so the marker resets to -1 and D stays enabled.
    /// </summary>
    private bool shouldBeDisplayedAsDisabled(int index, ref int generationDisabled)
    {
        if (!hierarchyElements[index].Enabled)
        {
            if (generationDisabled == -1 || generationDisabled > hierarchyElements[index].Generation)
            {
                generationDisabled = hierarchyElements[index].Generation;
            }
            return true;
        }
        else if (generationDisabled == -1)
        {
            return false;
        }
        else if (hierarchyElements[index].Generation <= generationDisabled)
        {
            generationDisabled = -1;
            return false;
        }
        return true;
    }

    /// <summary>
    /// An element is expandable when the next element in the full list is deeper; the last element
    /// never is.
    /// </summary>
    private bool isExpandable(int index)
    {
        return index != hierarchyElements.Count - 1 && hierarchyElements[index].Generation < hierarchyElements[index + 1].Generation;
    }

    /// <summary>
    /// Walks up parent links and returns true at the first collapsed ancestor. The walk stops at an
    /// element that is its own parent or at a parent id missing from the tree, so roots and scenes
    /// are never hidden.
    /// </summary>
    private bool isAncestorCollapsed(HierarchyElement element)
    {
        if (element.TransformId == element.TransformParentId)
        {
            return false;
        }
        int transformParentId = element.TransformParentId;
        while (hierarchyByTransformId.ContainsKey(transformParentId))
        {
            if (!getHierarchyElement(hierarchyByTransformId[transformParentId].Id).Expanded)
            {
                return true;
            }
            if (transformParentId == hierarchyByTransformId[transformParentId].TransformParentId)
            {
                return false;
            }
            transformParentId = hierarchyByTransformId[transformParentId].TransformParentId;
        }
        return false;
    }
    /// <summary>
    /// Falls back to a one-level path built from the object's name when its transform id is not in
    /// the tree.
    /// </summary>
    private string getPath(AltObject altObject)
    {
        if (hierarchyByTransformId.ContainsKey(altObject.transformId))
        {
            return hierarchyByTransformId[altObject.transformId].Path;
        }
        else
        {
            return "/" + altObject.name;
        }
    }

    /// <summary>
    /// A duration of -1 with an object stores that object. Any other duration with a null object
    /// reuses the stored one, or returns if none is stored. The object is then selected and
    /// scrolled into view, and its path is registered with the given duration.
    /// </summary>
    private void getPathCalledForRecording(AltObject altObject, float duration)
    {
        if (duration == -1f)
        {
            if (altObject == null)
            {
                return;
            }
            lastAltObjectRecorded = altObject;
        }
        else if (altObject == null)
        {
            if (lastAltObjectRecorded == null)
            {
                return;
            }
            altObject = lastAltObjectRecorded;
        }
        SelectAltElement(altObject, true);
        string path = getPath(altObject);
        RecorderController.Instance.RegisterInputActionsOnObjects(path, duration);
    }
    /// <summary>
    /// Publishes the path of the newly selected object.
    /// </summary>
    private void getPathCalledFromEvent(AltObject altObject, bool fromScreenshot)
    {
        if (altObject == null)
        {
            return;
        }
        string path = getPath(altObject);
        UiEvents.Instance.OnObjectPathChanged(path);
    }

    private void getAltId(AltObject altObject, bool fromScreenshot)
    {
        if (altObject == null)
        {
            return;
        }
        AltTesterDesktopController.Instance.OnGetAltID(altObject);
    }

    /// <summary>
    /// Stores the element as selected and marks every ancestor up to the root as expanded, using
    /// the same stop rules as isAncestorCollapsed. Visible rows are then recomputed.
    /// </summary>
    private void expandAncestors(int elementId)
    {
        selectedHierarchyElement = getHierarchyElement(elementId);
        int transformParentId = selectedHierarchyElement.TransformParentId;
        while (hierarchyByTransformId.ContainsKey(transformParentId))
        {
            getHierarchyElement(hierarchyByTransformId[transformParentId].Id).Expanded = true;
            if (transformParentId == hierarchyByTransformId[transformParentId].TransformParentId)
            {
                break;
            }
            transformParentId = hierarchyByTransformId[transformParentId].TransformParentId;
        }
        updateElementsVisibility();
    }

    /// <summary>
    /// Resets both counters so findNextMatch(1) lands on the first match; with no matches, only "0
    /// of 0" is shown.
    /// </summary>
    private void handleFirstMatch()
    {
        nrOfCurrentMatch = 0;
        indexOfNextMatch = 0;
        if (NrOfAllMatches == 0)
        {
            UiEvents.Instance.OnSetCurrentMatchOutOfAllMatches("0 of 0");
            return;
        }
        findNextMatch(1);
    }

    /// <summary>
    /// Moves number positions through the Matched elements in list order, wrapping at both ends.
    /// With 3 matches and nrOfCurrentMatch 0, number 1 gives (3 + 0 - 1 + 1) % 3 = 0, shown as 1 of
    /// 3. From 1, number -1 gives (3 + 1 - 1 - 1) % 3 = 2, the last match, because in C# -1 % 3
    /// keeps its sign.
    /// </summary>
    private void findNextMatch(int number)
    {
        List<HierarchyElement> matchingElements = hierarchyElements.Where(element => element.Matched).ToList();
        if (matchingElements.Count == 0)
        {
            return;
        }
        int currentMatch = (matchingElements.Count + nrOfCurrentMatch - 1 + (number % matchingElements.Count)) % matchingElements.Count;
        // When the Matched count equals NrOfAllMatches, currentMatch stays below it and the shown
        // number is just currentMatch + 1.
        nrOfCurrentMatch = currentMatch == NrOfAllMatches ? 1 : ((currentMatch + 1) % (NrOfAllMatches + 1));
        indexOfNextMatch = hierarchyElements.IndexOf(matchingElements[currentMatch]);
        setMatchTextAndSelectHierarchyElement(matchingElements[currentMatch]);
    }

    private void setMatchTextAndSelectHierarchyElement(HierarchyElement selectedElement)
    {
        UiEvents.Instance.OnSetCurrentMatchOutOfAllMatches(nrOfCurrentMatch.ToString(CultureInfo.InvariantCulture) + " of " + NrOfAllMatches.ToString(CultureInfo.InvariantCulture));
        SelectHierarchyElement(selectedElement, true);
        AltTesterDesktopController.Instance.OnSelectInHierarchy(hierarchyElements[indexOfNextMatch]);
    }

    /// <summary>
    /// Redraws the rows and asks for a new screenshot of the selected element; UI Toolkit elements
    /// are sent by transform id, all others by id.
    /// </summary>
    private void changeSelectedHierarchyElementsHighlightColor()
    {
        if (selectedHierarchyElement == null)
        {
            return;
        }
        updateElementsVisibility();
        int id = selectedHierarchyElement.IsUiToolkit ? selectedHierarchyElement.TransformId : selectedHierarchyElement.Id;
        AltTesterDesktopController.Instance.OnGetScreenshot(id);
    }

    /// <summary>
    /// Draws random ints until one matches no id or transform id in the list. The caller writes
    /// each new id into the list before the next draw, so a scene's id and transform id never clash
    /// with each other or with earlier scenes.
    /// </summary>
    private int getRandomId(List<AltObjectLight> altObjects)
    {
        int newId = 0;
        bool isIdTaken = true;
        while (isIdTaken)
        {
            isIdTaken = false;
            // Random.Range with ints excludes the upper bound, so int.MaxValue is never drawn.
            newId = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            foreach (AltObjectLight altObject in altObjects)
            {
                if (altObject.id == newId || altObject.transformId == newId)
                {
                    isIdTaken = true;
                    break;
                }
            }
        }
        return newId;
    }
    /// <summary>
    /// Object stored by getPathCalledForRecording for later calls that pass no object.
    /// </summary>
    private AltObject lastAltObjectRecorded;
}
