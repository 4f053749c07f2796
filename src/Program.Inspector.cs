/*
 * The start, inspector: the header and the main panels side by side (screenshot, hierarchy, element info),
 * with their row prefabs, dropdown options, the geometry the hit tests and coordinate maps need, and the
 * listeners the scene holds for the handlers no code wires.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class Program
{
    /// <summary>
    /// Each of the three main panels gets this size, and the screenshot toolbar is PANEL_WIDTH -
    /// 10, so 620 wide.
    /// </summary>
    private const float PANEL_WIDTH = 630, PANEL_HEIGHT = 1070;

    /// <summary>
    /// The header and the panel holder sit under one canvas, and the three panels are placed only
    /// by anchors and size, with no layout group added here.
    /// </summary>
    private static void buildMainPanels()
    {
        GameObject canvas = new GameObject("CanvasMainPanels");
        buildHeader(child(canvas, "Header"));
        GameObject panels = child(canvas, "AltTesterDesktopPanels");
        panels.AddComponent<AltTesterDesktopPanelsController>();
        // Anchor x values of 1/6, 1/2 and 5/6 are the centres of three equal columns: with a
        // centred pivot on a 1890-wide parent, each 630-wide panel fills its third exactly, and on
        // a narrower parent the panels overlap.
        buildScreenshotArea(place(child(panels, "ScreenshotArea"), 1 / 6f, 0.5f, PANEL_WIDTH, PANEL_HEIGHT));
        buildElementsList(place(child(panels, "ElementsList"), 0.5f, 0.5f, PANEL_WIDTH, PANEL_HEIGHT));
        buildElementInfo(place(child(panels, "ElementInfo"), 5 / 6f, 0.5f, PANEL_WIDTH, PANEL_HEIGHT));
    }

    private static void buildHeader(GameObject header)
    {
        MainHeaderController controller = header.AddComponent<MainHeaderController>();
        // Both mode buttons recolour with the theme; their ImageColorOption is left at accented,
        // the enum's first member, so they show AccentedColor.
        child(header, "InspectButton").AddComponent<ImageThemeColorController>();
        child(header, "RecordButton").AddComponent<ImageThemeColorController>();
        // Settings and Help are only stored as Buttons, while Profile and Disconnect get their
        // handlers through button.
        controller.SettingsButton = child(header, "RightButtons/SettingsButton").AddComponent<Button>();
        controller.HelpButton = child(header, "RightButtons/ShowHelpPanelButton").AddComponent<Button>();
        button(header, "RightButtons/ProfileButton", controller.OnProfileButtonPressed);
        button(header, "ConnectionStatusButton/DisconnectButton", controller.OnDisconnectButtonPressed);
        child(header, "Versions").AddComponent<VersionsController>();
    }

    // The screenshot (Mask/Screenshot, fitted into the area) under a toolbar strip along the area's top edge.
    private static void buildScreenshotArea(GameObject area)
    {
        ScreenshotViewController view = area.AddComponent<ScreenshotViewController>();
        // ScreenshotArea, Mask and the screenshot image are separate rects: the image sits inside
        // the mask, which sits inside the area.
        view.ScreenshotArea = (RectTransform)area.transform;
        view.Mask = (RectTransform)child(area, "Mask").transform;
        view.Mask.gameObject.AddComponent<MouseOverThisObject>();
        // Screenshot and ImageScreenshot are the same RawImage.
        view.Screenshot = view.ImageScreenshot = child(area, "Mask/Screenshot").AddComponent<RawImage>();
        child(area, "WarningMessageScreenshot");

        // The toolbar is anchored to the top centre of the area and is 40 high; the next line
        // shifts it 25 down from that edge.
        GameObject bar = place(child(area, "Toolbar"), 0.5f, 1, PANEL_WIDTH - 10, 40);
        ((RectTransform)bar.transform).anchoredPosition = new Vector2(0, -25);
        LiveUpdateSliderScript live = child(bar, "LiveUpdate").AddComponent<LiveUpdateSliderScript>();
        child(bar, "LiveUpdate/ImageOn");
        child(bar, "LiveUpdate/ImageOff");
        child(bar, "LiveUpdate/Slider Label").AddComponent<Button>();
        live.RefreshButton = child(bar, "Refresh").AddComponent<Button>();
        // The dropdown is read back with GetComponent right after options fills it; index 0 is
        // 100% and index 3 is 25%.
        options(bar, "ImageQualityHolder/Dropdown", "100%", "75%", "50%", "25%");
        live.imageQualityDropDown = child(bar, "ImageQualityHolder/Dropdown").GetComponent<TMP_Dropdown>();

        ActionsController actions = area.AddComponent<ActionsController>();
        child(bar, "SelectObject/Button").AddComponent<Button>();
        // Index 0 is Press and index 1 is Swipe.
        options(bar, "ActionTypeHolder/Dropdown", "Press", "Swipe");
        actions.actionTypeDropdown = child(bar, "ActionTypeHolder/Dropdown").GetComponent<TMP_Dropdown>();
        // One locked panel sits inside the action-type dropdown's template viewport, and the other
        // sits on the time-scale control.
        actions.LockedPanelActionType = child(bar, "ActionTypeHolder/Dropdown/Template/Viewport/LockedGameObject");
        actions.LockedPanelTimeSlider = child(bar, "TimeScale/LockedGameObject");

        TimeScaleSliderController timeScale = child(bar, "TimeScale").AddComponent<TimeScaleSliderController>();
        timeScale.Slider = child(bar, "TimeScale/Slider").AddComponent<Slider>();
        // The slider moves in whole steps from 0 to 20, with the slider's default minimum of 0,
        // and TimeScaleChanged receives each new value.
        timeScale.Slider.maxValue = 20;
        timeScale.Slider.wholeNumbers = true;
        timeScale.Slider.onValueChanged.AddPersistentListener(timeScale.TimeScaleChanged);
        timeScale.Text = child(bar, "TimeScale/TextMeshPro Text").AddComponent<TextMeshProUGUI>();

        // Both overlays are children of the toolbar but are held by the area's
        // ScreenshotAreaController.
        ScreenshotAreaController overlays = area.AddComponent<ScreenshotAreaController>();
        overlays.LiveUpdateOverlay = overlay(child(bar, "LiveUpdateOverlay"));
        overlays.TimeScaleOverlay = overlay(child(bar, "TimeScaleOverlay"));
    }

    // The hierarchy: scene and camera dropdowns, the search bar with its selector menu, the virtualised
    // rows and the scene context menu.
    private static void buildElementsList(GameObject list)
    {
        HierarchyController hierarchy = list.AddComponent<HierarchyController>();
        // The two row prefabs differ only in expandable: parent rows show the fold arrow and child
        // rows hide it.
        hierarchy.ParentElementPrefab = hierarchyRow("ParentElement", true);
        hierarchy.ChildElementPrefab = hierarchyRow("ChildElement", false);
        hierarchy.ScrollRect = child(list, "Scroll View").AddComponent<ScrollRect>();
        // Content is whatever the new ScrollRect's content points at, so the two refer to one
        // object.
        hierarchy.Content = hierarchy.ScrollRect.content.gameObject;

        GameObject bar = child(list, "Toolbar");
        SceneDropDownController scenes = child(bar, "SceneDropDown").AddComponent<SceneDropDownController>();
        // The load button, the list, its content and both mode toggles all live under the scene
        // dropdown.
        scenes.LoadSceneButtonTransform = (RectTransform)child(scenes.gameObject, "LoadSceneButton").transform;
        scenes.ScrollViewObject = child(scenes.gameObject, "ScrollView");
        scenes.SceneListContent = child(scenes.ScrollViewObject, "Viewport/Content").transform;
        scenes.SingleToggle = child(scenes.ScrollViewObject, "SingleToggle").AddComponent<Toggle>();
        scenes.AdditiveToggle = child(scenes.ScrollViewObject, "AdditiveToggle").AddComponent<Toggle>();
        scenes.SingleToggle.onValueChanged.AddPersistentListener(scenes.SingleToggleChecked);
        // A toggle group: one of Single and Additive is on.
        scenes.SingleToggle.onValueChanged.AddPersistentListener(on => scenes.AdditiveToggle.isOn = !on);
        // Trace: turning Single on sets Additive off, and Additive's listener then sets Single on
        // again; Single already holds true, and a Toggle set to its current value raises no event,
        // so the pair stops there.
        scenes.AdditiveToggle.onValueChanged.AddPersistentListener(on => scenes.SingleToggle.isOn = !on);
        scenes.LockedPanel = child(scenes.ScrollViewObject, "LockedPanel");
        // The scene list starts closed.
        scenes.ScrollViewObject.SetActive(false);
        scenes.SceneTogglePrefab = GameObject.CreatePrefab("SceneToggle");
        // The scene toggle's Toggle is read right after AddComponent, so SceneToggleController
        // must already provide it at that point.
        SceneToggleController sceneToggle = scenes.SceneTogglePrefab.AddComponent<SceneToggleController>();
        sceneToggle.Toggle.onValueChanged.AddPersistentListener(sceneToggle.OnValueChanged);

        CameraDropDownController camera = child(bar, "CameraDropDown").AddComponent<CameraDropDownController>();
        // The TMP_Dropdown sits on the controller's own object and shows the chosen camera in the
        // Label text, which is set as its caption.
        camera.CameraDropDown = camera.gameObject.AddComponent<TMP_Dropdown>();
        camera.DropDownLabel = child(camera.gameObject, "Label").AddComponent<TextMeshProUGUI>();
        camera.ArrowDown = child(camera.gameObject, "Arrow").AddComponent<Image>();
        camera.CameraDropDown.captionText = camera.DropDownLabel;
        // ChangeCamera runs when the selected index changes.
        camera.CameraDropDown.onValueChanged.AddPersistentListener(camera.ChangeCamera);

        buildHierarchySearch(child(list, "Panel"));

        MenuController menu = list.AddComponent<MenuController>();
        // The scene context menu is a 200 x 120 box at the centre of the list and starts hidden.
        menu.Menu = place(child(list, "SceneMenu"), 0.5f, 0.5f, 200, 120);
        button(menu.Menu, "ExpandAllButton", menu.OnExpandAllChildrenInScene);
        button(menu.Menu, "CollapseAllButton", menu.OnCollapseAllChildrenInScene);
        menu.UnloadSceneButton = button(menu.Menu, "UnloadSceneButton", menu.UnloadScene);
        menu.UnloadOtherSceneButton = button(menu.Menu, "UnloadOtherSceneButton", menu.UnloadOtherScenes);
        menu.Menu.SetActive(false);
    }

    // The search field (a click on it while empty opens the selector menu, one option a By) and "i of n".
    private static void buildHierarchySearch(GameObject panel)
    {
        SearchHierarchyController search = panel.AddComponent<SearchHierarchyController>();
        search.SearchInputField = child(panel, "SearchInputField").AddComponent<TMP_InputField>();
        // Typing calls OnSearchTextChange, ending the edit calls DiscardEnter, and leaving the
        // field calls OnDeselectInputField.
        search.SearchInputField.onValueChanged.AddPersistentListener(search.OnSearchTextChange);
        search.SearchInputField.onEndEdit.AddPersistentListener(search.DiscardEnter);
        search.SearchInputField.onDeselect.AddPersistentListener(search.OnDeselectInputField);
        // The cast throws unless the field's placeholder is a TMP_Text.
        search.placeholder = (TMP_Text)search.SearchInputField.placeholder;
        search.Overlay = child(panel, "Overlay");
        search.InputSelector = child(panel, "InputSelector").AddComponent<TextMeshProUGUI>();
        // The selector label, the reset button and the selector lock all start hidden, and so does
        // the selector menu at the end.
        search.InputSelector.gameObject.SetActive(false);
        search.ResetSearchButton = button(panel, "ResetSearchButton", search.OnResetSearch);
        search.ResetSearchButton.gameObject.SetActive(false);
        search.Selector = button(panel, "Selector", search.OnSelectorChosenChanged);
        search.SelectorsImg = child(panel, "Selectors");
        search.LockedPanel = child(search.SelectorsImg, "LockedPanel");
        search.LockedPanel.SetActive(false);
        MenuNavigationController selectors = search.SelectorsImg.AddComponent<MenuNavigationController>();
        // Each name gives its button's object under Selectors in upper case (Component becomes
        // COMPONENT) and its label as written; Options is filled by index, so it must already hold
        // seven slots.
        string[] names = { "Name", "Path", "Id", "Tag", "Layer", "Component", "Text" };
        for (int i = 0; i < names.Length; i++)
        {
            selectors.Options[i] = child(search.SelectorsImg, names[i].ToUpperInvariant()).AddComponent<Button>();
            child(selectors.Options[i].gameObject, "Text").AddComponent<TextMeshProUGUI>().text = names[i];
        }
        // The navigation controller gets the search field, the selector label and the lock object
        // as plain GameObjects.
        selectors.SearchInputField = search.SearchInputField.gameObject;
        selectors.InputSelector = search.InputSelector.gameObject;
        selectors.LockedObject = search.LockedPanel;
        search.SelectorsImg.SetActive(false);
    }

    // A hierarchy row: the arrow folds it, the row button selects its object (disabled on scene rows).
    private static GameObject hierarchyRow(string name, bool expandable)
    {
        GameObject row = GameObject.CreatePrefab(name);
        ((RectTransform)row.transform).sizeDelta = new Vector2(300, 20);
        ElementController element = row.AddComponent<ElementController>();
        // Scene rows and object rows share one layout; expandable is stored on the controller and
        // also decides whether the arrow shows.
        element.IsExpandable = expandable;
        element.LayoutElement = row.AddComponent<LayoutElement>();
        // Removes the child object named LayoutElement, while the row keeps the LayoutElement
        // component added just above.
        Object.DestroyImmediate(row.transform.Find("LayoutElement").gameObject);
        // The arrow's object must already carry a Button, because clickable looks one up rather
        // than adding it.
        clickable(element.DropDownImage.gameObject, element.OnDropDownButtonClick);
        element.DropDownImage.gameObject.SetActive(expandable);
        element.ObjectSelectionButton.onClick.AddPersistentListener(element.OnElementClicked);
        return row;
    }

    // Object information, the foldable component list and the member tabs, or a UI Toolkit element's properties.
    private static void buildElementInfo(GameObject info)
    {
        ElementInfoController controller = info.AddComponent<ElementInfoController>();
        // The header's Settings and Disconnect buttons call handlers on ElementInfoHeaderView, not
        // on ElementInfoController.
        ElementInfoHeaderView header = child(info, "Header").AddComponent<ElementInfoHeaderView>();
        button(header.gameObject, "Settings", header.OnSettingsButtonPressed);
        button(header.gameObject, "Disconnect", header.OnDisconnectButtonPressed);
        GameObject content = child(info, "Scroll View/Viewport/Content");
        // This sits on the scroll content, the common parent of the object information, the
        // components and the member tabs.
        content.AddComponent<LayoutController>();

        controller.ObjectInformationView = child(content, "ObjectInformation").AddComponent<ObjectInformationView>();
        GameObject text = child(controller.ObjectInformationView.gameObject, "Text");
        // The text field controller and its TMP_InputField share one object.
        text.AddComponent<ObjectTextFieldController>().TextInputField = text.AddComponent<TMP_InputField>();

        controller.ComponentArea = child(content, "Components");
        controller.ComponentContent = child(controller.ComponentArea, "Content");
        child(controller.ComponentContent, "Labels");
        DropDownButtonController fold = child(controller.ComponentArea, "Header").AddComponent<DropDownButtonController>();
        fold.ObjectToReveal = controller.ComponentContent;
        // IsShowing starts true, matching ComponentContent, which is not hidden here.
        fold.IsShowing = true;
        clickable(fold.gameObject, fold.DropDownPressed);
        controller.ComponentPrefab = GameObject.CreatePrefab("Component");
        ComponentController component = controller.ComponentPrefab.AddComponent<ComponentController>();
        // A click on a component row, through the Button that clickable expects on the prefab
        // root, selects that component.
        clickable(controller.ComponentPrefab, component.SelectComponent);

        GameObject members = child(content, "MethodsFieldsProperties");
        MethodsFieldsPropertiesController tabs = members.AddComponent<MethodsFieldsPropertiesController>();
        controller.MethodsFieldsPropertiesController = tabs;
        tabs.MethodsButton = button(members, "MethodsButton", tabs.MethodsButtonPressed).gameObject;
        tabs.FieldsButton = button(members, "FieldsButton", tabs.FieldsButtonsPressed).gameObject;
        tabs.PropertiesButton = button(members, "PropertiesButton", tabs.PropertiesButtonPressed).gameObject;
        // Methods is both the methods panel and the last open panel at start.
        tabs.MethodsPanel = tabs.LastPanelOpen = memberList<MethodsViewController>(members, "Methods", methodRow()).gameObject;
        FieldsViewController fields = memberList<FieldsViewController>(members, "Fields", fieldRow());
        // Fields and Properties use the same view type; only DisplayFields, set for Fields and
        // left false for Properties, tells them apart.
        fields.DisplayFields = true;
        tabs.FieldsPanel = fields.gameObject;
        tabs.PropertiesPanel = memberList<FieldsViewController>(members, "Properties", fieldRow()).gameObject;

        // The panel kept is the list's parent, the UIToolkitProperties view that holds both the
        // list and its search field, so hiding it hides the search as well.
        controller.UIToolkitPropertiesPanel = memberList<UIToolkitPropertiesController>(content, "UIToolkitProperties", visualElementRow()).transform.parent.gameObject;
    }

    // A member list in its view: the search field above, the rows laid out on its scroll view's content.
    private static T memberList<T>(GameObject parent, string name, GameObject rowPrefab) where T : BaseTreeViewController
    {
        GameObject view = child(parent, name);
        // The list sits on a child named after the view plus Panel (for example MethodsPanel under
        // Methods) and is given the row prefab.
        T list = child(view, name + "Panel").AddComponent<T>();
        list.Prefab = rowPrefab;
        ScrollRect scroll = child(list.gameObject, "Scroll View").AddComponent<ScrollRect>();
        // Rows are laid out by the ScrollableElementsView on the scroll content.
        scroll.content.gameObject.AddComponent<ScrollableElementsView>();
        SearchFields search = child(view, "SearchInputField").AddComponent<SearchFields>();
        // The search field knows both the list it filters and the scroll rect, and its reset
        // button calls ClearSolution.
        search.BaseTreeViewController = list;
        search.ScrollRect = scroll;
        search.SearchInputField = search.gameObject.AddComponent<TMP_InputField>();
        search.SearchInputField.onValueChanged.AddPersistentListener(search.OnValueChanged);
        search.ResetSearchButton = button(search.gameObject, "ResetSearchButton", search.ClearSolution);
        return list;
    }

    private static GameObject methodRow()
    {
        MethodController row = memberRow<MethodController>("MethodRow");
        // The arrow's colour controller is looked up on the arrow image itself, not the one
        // memberRow puts on the row root.
        row.DropDownImageController = row.DropDownImage.GetComponent<ImageThemeColorController>();
        row.TextElements.Add(row.NameInputField.textComponent);
        // A method row reacts to clicks on its name field, while field, property and UI Toolkit
        // rows react to clicks on their value.
        clickable(row.NameInputField.gameObject, row.PrimitivePressed);
        return row.gameObject;
    }

    // A field or property row: a primitive's name and value, or a nested value's name with its arrow.
    private static GameObject fieldRow()
    {
        FieldController row = memberRow<FieldController>("FieldRow");
        row.PrimitivePrefab = child(row.gameObject, "Primitive");
        row.NonPrimitivePrefab = child(row.gameObject, "NonPrimitive");
        // The primitive name and value go under Primitive, and the nested name, text and arrow go
        // under NonPrimitive, so each layout is one object to show or hide.
        row.PrimitiveName.transform.SetParent(row.PrimitivePrefab.transform);
        row.PrimitiveValue.transform.SetParent(row.PrimitivePrefab.transform);
        row.NonPrimitiveName.transform.SetParent(row.NonPrimitivePrefab.transform);
        row.NonPrimitiveText.transform.SetParent(row.NonPrimitivePrefab.transform);
        row.DropDownImage.transform.SetParent(row.NonPrimitivePrefab.transform);
        row.DropDownImageController = row.DropDownImage.GetComponent<ImageThemeColorController>();
        // Only the three name and value texts are listed; NonPrimitiveText is moved but not
        // listed.
        row.TextElements.AddRange(new[] { row.PrimitiveName.textComponent, row.PrimitiveValue.textComponent, row.NonPrimitiveName.textComponent });
        clickable(row.PrimitiveValue.gameObject, row.PrimitivePressed);
        return row.gameObject;
    }

    private static GameObject visualElementRow()
    {
        VisualElementController row = memberRow<VisualElementController>("VisualElementRow");
        // UI Toolkit property rows hide their arrow, although memberRow still wires its click.
        row.DropDownImage.gameObject.SetActive(false);
        row.DropDownImageController = row.DropDownImage.GetComponent<ImageThemeColorController>();
        row.TextElements.AddRange(new[] { row.Name.textComponent, row.Value.textComponent });
        clickable(row.Value.gameObject, row.PrimitivePressed);
        return row.gameObject;
    }

    // A member row 20 high, coloured by its own panel colour, folded by its arrow.
    private static T memberRow<T>(string name) where T : BaseTreeElementController
    {
        GameObject row = GameObject.CreatePrefab(name);
        ((RectTransform)row.transform).sizeDelta = new Vector2(300, 20);
        // This is the row root's colour controller, separate from the arrow's.
        row.AddComponent<ImageThemeColorController>();
        T controller = row.AddComponent<T>();
        clickable(controller.DropDownImage.gameObject, controller.DropDownPressed);
        return controller;
    }

    /// <summary>
    /// Setting anchorMin and anchorMax to one point makes sizeDelta the actual size: a width of 630
    /// and a height of 1070 give a 630 x 1070 rect regardless of the parent's size.
    /// </summary>
    private static GameObject place(GameObject gameObject, float anchorX, float anchorY, float width, float height)
    {
        RectTransform rect = (RectTransform)gameObject.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(anchorX, anchorY);
        rect.sizeDelta = new Vector2(width, height);
        return gameObject;
    }

    /// <summary>
    /// Looks up an existing Button and adds the listener; on an object without a Button, button is
    /// null and the call throws.
    /// </summary>
    private static Button clickable(GameObject gameObject, UnityAction onClick)
    {
        Button button = gameObject.GetComponent<Button>();
        button.onClick.AddPersistentListener(onClick);
        return button;
    }

    // A help overlay whose panel starts hidden.
    private static OverlayHelpController overlay(GameObject gameObject)
    {
        OverlayHelpController overlay = gameObject.AddComponent<OverlayHelpController>();
        overlay.OverlayPanel = child(gameObject, "Panel");
        // Only the Panel child is hidden, and the overlay object itself is left as it is.
        overlay.OverlayPanel.SetActive(false);
        return overlay;
    }
}
