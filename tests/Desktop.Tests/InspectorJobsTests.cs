/*
 * Jobs 17-38 through the start: the program inspects the app stand-in (its scene.json: MainMenu with Canvas,
 * StartButton 1004 and its Text 1005, EventSystem 1012, the UI Toolkit HealthLabel 2002; Level1 with Player 1102)
 * through a server stand-in started by hand, driven through the console as a user does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AltTester.AltTesterSDK.Driver;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class InspectorJobsTests
{
    /// <summary>
    /// Set by inspect() to the port of the server it starts, and read by driver() so that the extra
    /// AltDriver joins the same server; xUnit builds a new class instance for each test, so no
    /// value carries over from one test to the next.
    /// </summary>
    private int port;

    /// <summary>
    /// These three are expression-bodied properties, so each read runs Desktop.Find again rather
    /// than holding a component found earlier in the test.
    /// </summary>
    private static HierarchyController hierarchy => Desktop.Find<HierarchyController>("ElementsList");
    private static ObjectInformationView info => Desktop.Find<ObjectInformationView>("ObjectInformation");
    private static RawImage screenshot => Desktop.Find<ScreenshotViewController>("ScreenshotArea").Screenshot;

    /// <summary>
    /// The recorder width is 1920 * 2 / 3f - 15. The integer product 3840 divided by the float 3
    /// gives 1280, and 1280 less 15 gives 1265. The hierarchy list loses 52 of its height in both
    /// modes: 478 of 530 with the recorder open, and 1018 of 1070 once Inspect takes the space
    /// back.
    /// </summary>
    [Fact]
    public void RecordGivesTheRecorderTwoThirdsUnderTheNewsAndInspectTakesItBack()
    {
        using Desktop desktop = inspect();
        RectTransform list = Desktop.Find<RectTransform>("ElementsList");
        // The expected sizes hold only with the news in place, so the record click waits until
        // NewsLoaded is set.
        Assert.True(desktop.WaitFor(() => AltTesterDesktopController.Instance.NewsLoaded));
        desktop.Run("click Header/RecordButton");
        Assert.Equal(1920 * 2 / 3f - 15, Desktop.Find<RectTransform>("Recorder").sizeDelta.x);
        Assert.Equal(530 - 52, list.sizeDelta.y);
        // With a server that is not Lite there is no locked recorder overlay; the Lite test at the
        // end expects the opposite.
        Assert.Null(GameObject.Find("LockedGameObjectRecorder"));

        desktop.Run("click Header/InspectButton");
        Assert.Null(GameObject.Find("Recorder"));
        Assert.Equal(1070 - 52, list.sizeDelta.y);
    }

    /// <summary>
    /// A second driver changes the app while the inspector watches it, and the change shows up only
    /// after Refresh is pressed.
    /// </summary>
    [Fact]
    public void RefreshShowsWhatTheAppChangedMeanwhile()
    {
        using Desktop desktop = inspect();
        AltDriver other = driver();
        // A swipe that starts and ends at 960,530 acts as a tap there. The zoom test below shows
        // that this point lands on SettingsButton, which opens the settings panel.
        other.Swipe(new AltVector2(960, 530), new AltVector2(960, 530));
        // Stopping the extra driver leaves the inspector's connection as the only one before the
        // checks run.
        other.Stop();
        desktop.Run("wait 0.5");
        // Row 1010 is still missing after half a second, which shows the hierarchy did not update
        // by itself.
        Assert.Null(row(1010));

        desktop.Run("click Toolbar/Refresh");
        Assert.True(desktop.WaitFor(() => row(1011) != null), "the opened settings panel did not appear");
        Assert.Equal("/Canvas/SettingsPanel/Volume", row(1011).HierarchyElement.Path);
    }

    /// <summary>
    /// Folding row 1002 hides its descendants, such as the StartButton text 1005, while EventSystem
    /// 1012, which is outside that subtree, stays listed. The short waits give the layout a moment
    /// before rows() reads which rows are active.
    /// </summary>
    [Fact]
    public void TheRowArrowHidesAndShowsTheSubtree()
    {
        using Desktop desktop = inspect();
        desktop.Run("click Content/1002/DropDownImage", "wait 0.1");
        Assert.Null(row(1005));
        Assert.NotNull(row(1012));
        desktop.Run("click Content/1002/DropDownImage", "wait 0.1");
        Assert.NotNull(row(1005));
    }

    /// <summary>
    /// The extra driver loads Level1 additively (the second argument is false), so both scenes are
    /// listed before the scene menu is used.
    /// </summary>
    [Fact]
    public void TheSceneMenuCollapsesAllAndUnloadsTheOtherScenes()
    {
        using Desktop desktop = inspect();
        AltDriver other = driver();
        other.LoadScene("Level1", false);
        other.Stop();
        Assert.True(desktop.WaitFor(() => row(1107) != null), "the app's scene load did not refresh the hierarchy");
        // The scene row has no fixed id in the data, so it is found by name among the scene rows;
        // Single throws if Level1 is listed zero times or more than once.
        int level1 = rows().Single(r => r.HierarchyElement.IsScene && r.HierarchyElement.Name == "Level1").ElementId;

        // A right click on the scene row opens its menu. After Collapse All only 1107 disappears,
        // while 1106 and MainMenu's 1005 stay listed.
        desktop.Run($"click Content/{level1} right", "click SceneMenu/CollapseAllButton", "wait 0.1");
        Assert.Null(row(1107));
        Assert.NotNull(row(1106));
        Assert.NotNull(row(1005));

        desktop.Run($"click Content/{level1} right", "click SceneMenu/UnloadOtherSceneButton");
        // Unloading the other scenes removes MainMenu's rows, so StartButton 1004 goes away and
        // Level1's Player 1102 stays.
        Assert.True(desktop.WaitFor(() => row(1004) == null), "MainMenu stayed loaded");
        Assert.NotNull(row(1102));
    }

    /// <summary>
    /// The test waits for the AltId first; once it shows, the name and path are read without
    /// waiting again.
    /// </summary>
    [Fact]
    public void ARowClickShowsTheObjectsNameIdPathAndAltId()
    {
        using Desktop desktop = inspect();
        desktop.Select(1004);
        Assert.True(desktop.WaitFor(() => info.AltId.text == "start-button"));
        Assert.Equal("StartButton", info.ObjectName.text);
        Assert.Equal("/Canvas/StartButton", info.Path.text);
        Assert.True(row(1004).IsSelected);
    }

    /// <summary>
    /// Two selector kinds are tried on the same field. PATH finds exactly one object and selects
    /// it. LAYER with UI finds eight objects, and the arrow key steps to the second of them.
    /// </summary>
    [Fact]
    public void SearchingByAnySelectorCountsTheMatchesAndTheArrowsStepThroughThem()
    {
        using Desktop desktop = inspect();
        desktop.Run("click ElementsList/Panel/SearchInputField", "wait 0.1", "click Selectors/PATH", "type ElementsList/Panel/SearchInputField //StartButton/Text");
        TMPro.TMP_Text counter = Desktop.Find<SearchHierarchyController>("ElementsList/Panel").CurrentMatchOutOfAllMatches;
        Assert.True(desktop.WaitFor(() => counter.text == "1 of 1"));
        // The first match is selected without any row click, so the information panel shows 1005.
        Assert.True(desktop.WaitFor(() => info.ObjectId.text == "1005"));

        // Reset clears the earlier PATH search before the LAYER selector and its value are set.
        desktop.Run("click ElementsList/Panel/ResetSearchButton", "wait 0.1", "click Selectors/LAYER", "type ElementsList/Panel/SearchInputField UI");
        Assert.True(desktop.WaitFor(() => counter.text == "1 of 8"));
        Assert.True(row(1003).HierarchyElement.Matched);
        Assert.False(row(1012).HierarchyElement.Matched);
        // The mouse is moved over the window's middle before DownArrow. The step goes from 1 of 8
        // to 2 of 8 and selects 1003.
        desktop.Run("mouse 960 540", "key DownArrow");
        Assert.True(desktop.WaitFor(() => counter.text == "2 of 8"));
        Assert.True(desktop.WaitFor(() => info.ObjectId.text == "1003"));
    }

    /// <summary>
    /// The scene list starts with two toggles and the additive option on, so picking the second
    /// toggle adds Level1 while MainMenu stays loaded.
    /// </summary>
    [Fact]
    public void SceneTogglesLoadAdditivelyAndUnload()
    {
        using Desktop desktop = inspect();
        SceneDropDownController scenes = Desktop.Find<SceneDropDownController>("SceneDropDown");
        Assert.True(desktop.WaitFor(() => scenes.ListOfSceneToggles.Count == 2 && scenes.AdditiveToggle.isOn));
        desktop.Run("click SceneDropDown/LoadSceneButton", "click \"SceneToggle(Clone)#2/Toggle\"");
        Assert.True(desktop.WaitFor(() => row(1102) != null), "Level1 was not loaded");
        Assert.NotNull(row(1004));

        // Clicking the first toggle, which is MainMenu's, unloads that scene, and SceneData then
        // counts one loaded scene.
        desktop.Run("click SceneToggle(Clone)/Toggle");
        Assert.True(desktop.WaitFor(() => row(1004) == null), "MainMenu was not unloaded");
        Assert.True(desktop.WaitFor(() => ScriptableObject.Asset<SceneData>().loadedScenesCount == 1));
    }

    /// <summary>
    /// The same object gives different screen coordinates through camera 1 of the dropdown than
    /// through its initial camera: Y goes from 432.0 to 324.0, and X becomes 528.0.
    /// </summary>
    [Fact]
    public void AnotherCameraGivesOtherScreenCoordinates()
    {
        using Desktop desktop = inspect();
        desktop.Select(1012);
        Assert.Equal("432.0", info.ObjectScreenY.text);
        desktop.Run("choose ElementsList/Toolbar/CameraDropDown 1");
        Assert.True(desktop.WaitFor(() => info.ObjectScreenX.text == "528.0"));
        Assert.Equal("324.0", info.ObjectScreenY.text);
    }

    // A scene loaded single brings its own cameras: the list follows, and selecting goes through one of them.
    [Fact]
    public void LoadingASceneSingleListsItsCameras()
    {
        using Desktop desktop = inspect();
        // Camera 1 is chosen before the single load. Once Level1 replaces MainMenu, the dropdown
        // holds one option, and Player 1102 still gets coordinates through the remaining camera.
        TMPro.TMP_Dropdown cameras = Desktop.Find<TMPro.TMP_Dropdown>("ElementsList/Toolbar/CameraDropDown");
        Assert.True(desktop.WaitFor(() => cameras.options.Count == 2));
        desktop.Run("choose ElementsList/Toolbar/CameraDropDown 1", "click SceneDropDown/LoadSceneButton", "click ScrollView/SingleToggle",
            "click \"SceneToggle(Clone)#2/Toggle\"");
        Assert.True(desktop.WaitFor(() => row(1102) != null && row(1004) == null), "Level1 was not loaded single");
        Assert.True(desktop.WaitFor(() => cameras.options.Count == 1));
        desktop.Select(1102);
        Assert.True(desktop.WaitFor(() => info.ObjectScreenY.text == "378.0"), "no coordinates through the scene's camera");
    }

    /// <summary>
    /// Each step changes what the panel shows, so a stale view of the previous object fails the
    /// wait. The order is: cleared, StartButton, the UI Toolkit HealthLabel, then StartButton
    /// again.
    /// </summary>
    [Fact]
    public void TheSameObjectSelectedAgainAfterAClearedSelectionOrAUIToolkitElementShowsItsInformation()
    {
        using Desktop desktop = inspect();
        desktop.Select(1004);
        // A press and release at app point 20,20 on the screenshot clears the selection, which the
        // empty name confirms.
        desktop.Run($"mouse {Desktop.Over(20, 20)} down", $"mouse {Desktop.Over(20, 20)} up");
        Assert.True(desktop.WaitFor(() => info.ObjectName.text == ""));
        desktop.Select(1004);
        Assert.True(desktop.WaitFor(() => info.ObjectName.text == "StartButton"));
        desktop.Select(2002);
        Assert.True(desktop.WaitFor(() => info.ObjectName.text == "HealthLabel"));
        desktop.Select(1004);
        Assert.True(desktop.WaitFor(() => info.ObjectName.text == "StartButton"), "the UI Toolkit element's information stayed");
    }

    /// <summary>
    /// Slider value 5 reads as 0.5x, a tenth of the value; the Lite test expects value 10 for 1x.
    /// The console line shows that the command reached the app.
    /// </summary>
    [Fact]
    public void TheTimeScaleSliderSetsTheAppsTimeScale()
    {
        using Desktop desktop = inspect();
        desktop.Run("slide TimeScale/Slider 5");
        Assert.Equal("Time scale: 0.5x", Desktop.Find<TimeScaleSliderController>("TimeScale").Text.text);
        Assert.True(desktop.WaitFor(() => desktop.Printed.Contains("SetTimeScale sent.")));
    }

    /// <summary>
    /// The screenshot taken before any selection is the baseline, and highlight() returns the box
    /// of pixels that differ from it, in app coordinates. StartButton's box runs from 810 to 1110
    /// across and from 620 to 720 up.
    /// </summary>
    [Fact]
    public void TheScreenshotHighlightsTheSelectedObject()
    {
        using Desktop desktop = inspect();
        int[] plain = shot(desktop);
        desktop.Select(1004);
        Assert.True(desktop.WaitFor(() => highlight(plain, desktop) != RectangleF.Empty));
        assertNear(new RectangleF(810, 620, 300, 100), highlight(plain, desktop));

        desktop.Select(1003);
        // Waiting for a non-empty difference would pass at once here, because the StartButton
        // highlight already differs from the baseline. The wait is therefore on the box's Y edge
        // reaching 860, within the same 8-unit tolerance.
        Assert.True(desktop.WaitFor(() => Math.Abs(highlight(plain, desktop).Y - 860) < 8));
        assertNear(new RectangleF(610, 860, 700, 120), highlight(plain, desktop));
    }

    /// <summary>
    /// Live frames are 480 wide, a quarter of 1920, and Refresh is disabled while they stream.
    /// Stopping brings back 620-wide screenshots, an enabled Refresh, and quality dropdown value 0.
    /// </summary>
    [Fact]
    public void LiveUpdateStreamsFramesAndLocksRefreshAndQualityUntilStopped()
    {
        using Desktop desktop = inspect();
        desktop.Run("click Toolbar/LiveUpdate");
        Assert.True(desktop.WaitFor(() => screenshot.texture.width == 480), "no quarter-quality frames arrived");
        Assert.False(Desktop.Find<Button>("Toolbar/Refresh").interactable);

        desktop.Run("click Toolbar/LiveUpdate");
        Assert.True(desktop.WaitFor(() => screenshot.texture.width == 620));
        Assert.True(Desktop.Find<Button>("Toolbar/Refresh").interactable);
        Assert.Equal(0, Desktop.Find<TMPro.TMP_Dropdown>("ImageQualityHolder/Dropdown").value);
    }

    /// <summary>
    /// The point 960,670 lies inside StartButton's box (810 to 1110 across, 620 to 720 up) from the
    /// highlight test, so the click selects it in both the information panel and the hierarchy.
    /// </summary>
    [Fact]
    public void AClickOnTheScreenshotSelectsTheObjectUnderIt()
    {
        using Desktop desktop = inspect();
        desktop.Run($"mouse {Desktop.Over(960, 670)} down", $"mouse {Desktop.Over(960, 670)} up");
        Assert.True(desktop.WaitFor(() => info.ObjectName.text == "StartButton"));
        Assert.True(desktop.WaitFor(() => row(1004).IsSelected));
    }

    /// <summary>
    /// The wheel zooms the image to more than 1.2 times its width, and a right-button drag 60 units
    /// to the left moves it left. The click on app point 960,530 must still land on SettingsButton,
    /// so the mapping from screen to app takes both into account.
    /// </summary>
    [Fact]
    public void ZoomedAndPannedTheScreenshotStillMapsClicksOntoTheApp()
    {
        using Desktop desktop = inspect();
        float width = screenshot.rectTransform.rect.width;
        desktop.Run($"mouse {Desktop.Over(960, 540)} wheel 10", "wait 0.1");
        Assert.True(screenshot.rectTransform.rect.width > width * 1.2f);
        Vector3 before = screenshot.rectTransform.position;
        // Mouse1 is held while the pointer moves, with short waits between the steps.
        desktop.Run("key Mouse1 down", "wait 0.1", $"mouse {Desktop.Over(900, 540)}", "wait 0.1", "key Mouse1 up", "wait 0.1");
        Assert.True(screenshot.rectTransform.position.x < before.x);

        desktop.Run($"mouse {Desktop.Over(960, 530)} down", $"mouse {Desktop.Over(960, 530)} up");
        Assert.True(desktop.WaitFor(() => info.ObjectName.text == "SettingsButton"));
    }

    /// <summary>
    /// Dropdown option 3 saves 25 as the quality, and the next screenshot is 155 wide, which is 25
    /// percent of 620.
    /// </summary>
    [Fact]
    public void ImageQualityIsSavedAndTheNextScreenshotHasThatResolution()
    {
        using Desktop desktop = inspect();
        desktop.Run("choose ImageQualityHolder/Dropdown 3");
        Assert.True(desktop.WaitFor(() => screenshot.texture.width == 155));
        Assert.Equal(25, PlayerPrefs.GetInt("ImageQuality"));
    }

    /// <summary>
    /// Both modes act on StartButton, whose Text 1005 counts clicks: the press mode makes it Start
    /// (1) and the swipe mode makes it Start (2).
    /// </summary>
    [Fact]
    public void PressAndSwipeModesClickTheAppsButton()
    {
        using Desktop desktop = inspect();
        // SelectObject's button switches to the press mode, and Mouse0 over app point 960,670,
        // which is inside the button, presses it in the app.
        desktop.Run("click SelectObject/Button", "wait 0.1", $"mouse {Desktop.Over(960, 670)}", "wait 0.1", "key Mouse0", "wait 0.5");
        desktop.Select(1005);
        Assert.True(desktop.WaitFor(() => info.Text.text == "Start (1)"), "the press did not click the button");

        // Dropdown option 1 is the swipe mode. The drag from 950,660 to 970,680 stays inside the
        // button's box, and it counts as a tap.
        desktop.Run("choose ActionTypeHolder/Dropdown 1", $"mouse {Desktop.Over(950, 660)} down", "wait 0.3", $"mouse {Desktop.Over(970, 680)}", "wait 0.3",
            $"mouse {Desktop.Over(970, 680)} up", "wait 0.5");
        desktop.Select(1005);
        Assert.True(desktop.WaitFor(() => info.Text.text == "Start (2)"), "the swipe did not tap the button");
    }

    /// <summary>
    /// Object 1001 sits at world 0, 1, -10 and at screen 960, 540, 0, and every value shows one
    /// decimal. Its path field is editable here, whereas the Lite test expects it locked.
    /// </summary>
    [Fact]
    public void ObjectInformationShowsCoordinatesWithOneDecimal()
    {
        using Desktop desktop = inspect();
        desktop.Select(1001);
        Assert.Equal(new[] { "0.0", "1.0", "-10.0", "960.0", "540.0", "0.0" },
            new[] { info.ObjectWorldX, info.ObjectWorldY, info.ObjectWorldZ, info.ObjectScreenX, info.ObjectScreenY, info.ObjectScreenZ }.Select(f => f.text));
        Assert.True(info.Path.interactable);
    }

    /// <summary>
    /// Typing into the Text field sets the app's text. Leaving for 1003 and coming back reads 1005
    /// from the app again, so seeing Go! shows that the app kept the new value.
    /// </summary>
    [Fact]
    public void TheTextFieldShowsAndSetsTheAppsText()
    {
        using Desktop desktop = inspect();
        desktop.Select(1005);
        Assert.True(desktop.WaitFor(() => info.Text.text == "Start (0)"));
        desktop.Run("type ObjectInformation/Text Go!");
        desktop.Select(1003);
        Assert.True(desktop.WaitFor(() => info.Text.text == "Main Menu"));
        desktop.Select(1005);
        Assert.True(desktop.WaitFor(() => info.Text.text == "Go!"));
    }

    /// <summary>
    /// Component rows are numbered from 1 in their names, so Component(Clone)#3 is Components[2],
    /// the Button.
    /// </summary>
    [Fact]
    public void ComponentRowsListTheComponentsAndOpenTheMemberTabs()
    {
        using Desktop desktop = inspect();
        desktop.Select(1004);
        ElementInfoController element = Desktop.Find<ElementInfoController>("ElementInfo");
        Assert.True(desktop.WaitFor(() => element.Components.Count == 4));
        Assert.Equal("UnityEngine.UI.Button", element.Components[2].componentName);

        desktop.Run("click Components/Content/Component(Clone)#3");
        Assert.True(element.MethodsFieldsPropertiesController.gameObject.activeSelf);
        Assert.Equal("UnityEngine.UI.Button", element.MethodsFieldsPropertiesController.ComponentName.text);
        Assert.True(desktop.WaitFor(() => names("MethodsPanel").Contains("OnPointerClick(PointerEventData) Void")));
    }

    /// <summary>
    /// Each list starts with a class header and has an inherited header after the class members.
    /// The methods list is read without waiting because openButtonComponent already waited for the
    /// lists.
    /// </summary>
    [Fact]
    public void TheTabsListClassAndInheritedMethodsFieldsAndProperties()
    {
        using Desktop desktop = inspect();
        openButtonComponent(desktop);
        desktop.Run("click MethodsFieldsProperties/PropertiesButton");
        Assert.True(desktop.WaitFor(() => names("PropertiesPanel").Count == 6));
        Assert.Equal(new[] { "ClassProperties", "interactable", "transition", "colors", "InheritedProperties", "enabled" }, names("PropertiesPanel"));
        desktop.Run("click MethodsFieldsProperties/FieldsButton");
        Assert.True(desktop.WaitFor(() => names("FieldsPanel").SequenceEqual(new[] { "ClassFields", "m_OnClick" })));
        desktop.Run("click MethodsFieldsProperties/MethodsButton");
        Assert.Equal(new[] { "ClassMethod", "OnPointerClick(PointerEventData) Void", "Select() Void", "InheritedMethods", "GetInstanceID() Int32", "ToString() String" },
            names("MethodsPanel"));
    }

    /// <summary>
    /// Each pass clicks the arrow on the last row, whose number equals the row count when rows are
    /// numbered from 1. Each expansion adds one child at the end, so the next pass opens that
    /// child, and so on down to m_MethodName.
    /// </summary>
    [Fact]
    public void ArrowsExpandNestedFieldsByTheirPathInTheApp()
    {
        using Desktop desktop = inspect();
        openButtonComponent(desktop);
        desktop.Run("click MethodsFieldsProperties/FieldsButton", "wait 0.1");
        Assert.True(desktop.WaitFor(() => names("FieldsPanel").Count == 2));
        foreach (string expected in new[] { "m_PersistentCalls", "m_Calls", "0", "m_MethodName" })
        {
            desktop.Run($"click \"FieldRow(Clone)#{names("FieldsPanel").Count}/NonPrimitive/DropDownImage\"");
            Assert.True(desktop.WaitFor(() => names("FieldsPanel").Contains(expected)), "no " + expected);
        }
        FieldElement method = (FieldElement)tree("FieldsPanel").Single(e => e.Name == "m_MethodName");
        // The numeric name 0 becomes an index in the path, so the chain reads m_Calls[0] rather
        // than m_Calls.0.
        Assert.Equal("m_OnClick.m_PersistentCalls.m_Calls[0].m_MethodName", method.GetPath());
        Assert.Equal("OnClick", method.Value);
    }

    /// <summary>
    /// IN matches interactable and InheritedProperties whatever their case. The second DownArrow,
    /// pressed at 2 of 2, wraps back to 1 of 2.
    /// </summary>
    [Fact]
    public void SearchingAListCountsMatchesAndTheArrowsWrapAround()
    {
        using Desktop desktop = inspect();
        openButtonComponent(desktop);
        desktop.Run("click MethodsFieldsProperties/PropertiesButton");
        Assert.True(desktop.WaitFor(() => names("PropertiesPanel").Count == 6));
        desktop.Run("type Properties/SearchInputField IN");
        TMPro.TMP_Text counter = Desktop.Find<SearchFields>("Properties/SearchInputField").CurrentMatchOutOfAllMatches;
        Assert.Equal("1 of 2", counter.text);
        desktop.Run("key DownArrow", "wait 0.1");
        Assert.Equal("2 of 2", counter.text);
        Assert.True(tree("PropertiesPanel").Single(e => e.Name == "InheritedProperties").isSelected);
        desktop.Run("key DownArrow", "wait 0.1");
        Assert.Equal("1 of 2", counter.text);
    }

    /// <summary>
    /// Clicking the selection button of UI Toolkit element 2002 fills the UI Toolkit properties
    /// list, where text holds HP 100, and hides the component area.
    /// </summary>
    [Fact]
    public void AUIToolkitElementShowsItsVisualElementProperties()
    {
        using Desktop desktop = inspect();
        desktop.Run("click Content/2002/ObjectSelectionButton");
        Assert.True(desktop.WaitFor(() => names("UIToolkitPropertiesPanel").Contains("text")), "no UI Toolkit properties");
        Assert.Equal("HP 100", ((VisualElement)tree("UIToolkitPropertiesPanel").Single(e => e.Name == "text")).Value);
        Assert.False(Desktop.Find<ElementInfoController>("ElementInfo").ComponentArea.activeSelf);
    }

    // ---- The rules the paths rest on, through the start's panels with no app ----

    [Fact]
    public void TheHierarchyNumbersSameNamedSiblingsInPathsAndShowsChildrenOfDisabledObjectsDisabled()
    {
        using Desktop desktop = new Desktop().Start();
        // Scene 0 is its own parent, and the top-level objects name it as theirs. Canvas's two
        // Text children share a name, so the second one gets [1]. Label sits under the disabled
        // Text and shows as disabled even though it is enabled itself.
        UiEvents.Instance.OnAllElementsChanged(new List<AltObjectLight>
        {
            light("Scene", 0, 0), light("Canvas", 1, 0), light("Text", 2, 1), light("Text", 3, 1, false), light("Label", 4, 3), light("Other", 5, 0)
        });
        desktop.Run("wait 0.1");
        Assert.Equal(new[] { "", "/Canvas", "/Canvas/Text", "/Canvas/Text[1]", "/Canvas/Text[1]/Label", "/Other" }, rows().Select(r => r.HierarchyElement.Path));
        Assert.Equal(new[] { true, true, true, false, false, true }, rows().Select(r => r.HierarchyElement.Enabled));

        // A refresh keeps what was folded and shows what is new.
        desktop.Run("click Content/1/DropDownImage");
        UiEvents.Instance.OnAllElementsChanged(new List<AltObjectLight> { light("Scene", 0, 0), light("Canvas", 1, 0), light("Text", 2, 1), light("New", 6, 0) });
        desktop.Run("wait 0.1");
        Assert.Equal(new[] { "Scene", "Canvas", "New" }, rows().Select(r => r.HierarchyElement.Name));
        // As long as before, with another object in the same place.
        UiEvents.Instance.OnAllElementsChanged(new List<AltObjectLight> { light("Scene", 0, 0), light("Canvas", 1, 0), light("Label", 8, 1), light("New", 6, 0) });
        // Unfolding Canvas now shows Label 8, the object that took Text's place.
        desktop.Run("wait 0.1", "click Content/1/DropDownImage", "wait 0.1");
        Assert.Equal(new[] { "Scene", "Canvas", "Label", "New" }, rows().Select(r => r.HierarchyElement.Name));
    }

    [Fact]
    public void HierarchyMatchesCountOnlyKnownObjectsAndStepBothWaysAround()
    {
        using Desktop desktop = new Desktop().Start();
        // No app answers the search, so the matching response is raised by hand after typing. Id
        // 99 has no row, which leaves 2 counted matches.
        UiEvents.Instance.OnAllElementsChanged(new List<AltObjectLight> { light("Scene", 0, 0), light("A", 1, 0), light("B", 2, 0), light("C", 3, 0) });
        desktop.Run("type ElementsList/Panel/SearchInputField x", "wait 0.4");
        UiEvents.Instance.OnMatchingElementsResponse(new[] { 1, 3, 99 }.Select(id => new AltObject { id = id, name = "x" }).ToList());
        TMPro.TMP_Text counter = Desktop.Find<SearchHierarchyController>("ElementsList/Panel").CurrentMatchOutOfAllMatches;
        Assert.Equal("1 of 2", counter.text);
        // The counters fit a wrap over the two matches. From the first, a step of -1 goes to the
        // second (row 3); from there, a step of 3 lands back on the first (row 1).
        UiEvents.Instance.OnFindNextMatch(-1);
        Assert.Equal("2 of 2", counter.text);
        Assert.True(row(3).IsSelected);
        UiEvents.Instance.OnFindNextMatch(3);
        Assert.Equal("1 of 2", counter.text);
        Assert.True(row(1).IsSelected);
    }

    [Fact]
    public void ListSearchIgnoresCaseAndFoldedRows()
    {
        using Desktop desktop = new Desktop().Start();
        // The class properties are position and Position2, and the inherited one is localPosition;
        // POS matches all three whatever their case.
        UiEvents.Instance.OnComponentPropertiesChanged(properties("position", "Position2"), properties("localPosition"), new AltComponent());
        SearchFields search = memberTabs().Find("Properties/SearchInputField").GetComponent<SearchFields>();
        search.OnValueChanged("POS");
        Assert.Equal("1 of 3", search.CurrentMatchOutOfAllMatches.text);
        // TreeElements[0] is the class header. Folding it hides position and Position2, so the
        // next search finds only localPosition and selects it.
        search.BaseTreeViewController.TreeElements[0].IsExpanded = false;
        search.OnValueChanged("pos");
        Assert.Equal("1 of 1", search.CurrentMatchOutOfAllMatches.text);
        Assert.True(search.BaseTreeViewController.TreeElements.Single(e => e.Name == "localPosition").isSelected);
    }

    [Fact]
    public void ExpandedValuesBecomeKeysIndicesOrAPrimitive()
    {
        using Desktop desktop = new Desktop().Start();
        // field() reads TreeElements on each call, so it sees rows added by earlier expansions;
        // Last takes the latest row with that name.
        FieldsViewController fields = memberTabs().Find("Fields/FieldsPanel").GetComponent<FieldsViewController>();
        UiEvents.Instance.OnComponentFieldsChanged(properties("stats", "items", "target", "empty"), new List<AltProperty>(), new AltComponent());
        FieldElement field(string name) => fields.TreeElements.Cast<FieldElement>().Last(e => e.Name == name);

        // An object adds one row per key and an array one row per index, while a nested object or
        // array stays a single OBJECT row. Null and an empty object add no rows and become the
        // value text.
        UiEvents.Instance.OnComponentPropertyAdded(JToken("{\"hp\":5,\"mana\":{\"max\":9}}"), field("stats"));
        UiEvents.Instance.OnComponentPropertyAdded(JToken("[\"a\",{\"n\":1}]"), field("items"));
        UiEvents.Instance.OnComponentPropertyAdded(null, field("target"));
        UiEvents.Instance.OnComponentPropertyAdded(JToken("{}"), field("empty"));
        Assert.Equal(new[] { "ClassFields", "stats", "hp", "mana", "items", "0", "1", "target", "empty" }, fields.TreeElements.Select(e => e.Name));
        // hp and the string "a" at index 0 are PRIMITIVE, while mana and the object at index 1 are
        // OBJECT.
        Assert.Equal("PRIMITIVE OBJECT PRIMITIVE OBJECT", string.Join(" ", new[] { "hp", "mana", "0", "1" }.Select(n => field(n).Type)));
        Assert.Equal(new[] { "stats.mana", "items[0]", "items[1]", "null", "{}" },
            new[] { field("mana").GetPath(), field("0").GetPath(), field("1").GetPath(), field("target").Value, field("empty").Value });
    }

    // The licence comes with the server's handshake: a Lite server (FREEMIUM) locks the inspector's paid parts.
    [Fact]
    public void ALiteServerLocksTheInspectorsPaidParts()
    {
        using Desktop desktop = inspect("--lite");
        // These clicks open the search field and the scene list, where the locked panels are
        // expected to appear.
        desktop.Run("click ElementsList/Panel/SearchInputField", "click SceneDropDown/LoadSceneButton");
        // 10 is the slider value shown as 1x, since 5 gave 0.5x.
        Assert.Equal(10, Desktop.Find<Slider>("TimeScale/Slider").value);
        Assert.False(Desktop.Find<Button>("SelectObject/Button").interactable);
        Assert.All(new[] { Desktop.Find<SearchHierarchyController>("ElementsList/Panel").LockedPanel,
            Desktop.Find<SceneDropDownController>("SceneDropDown").LockedPanel, Desktop.Find<ActionsController>("ScreenshotArea").LockedPanelTimeSlider,
            memberTabs().GetComponent<MethodsFieldsPropertiesController>().LockedPanel }, locked => Assert.True(locked.activeSelf));
        // Selecting an object shows its path field locked and the information panel's lock
        // overlay.
        desktop.Select(1001);
        Assert.False(info.Path.interactable);
        Assert.True(info.LockedPanel.activeSelf);
        desktop.Run("click Header/RecordButton");
        Assert.NotNull(GameObject.Find("LockedGameObjectRecorder"));
    }

    // ---- Helpers ----

    // Inspects the app stand-in through a hand-started server, as a user does from the start.
    private Desktop inspect(string serverOptions = "")
    {
        // inspect creates the Desktop outside the test's using, so a failing step disposes it here
        // before the exception is rethrown. Once the Desktop is returned, the caller's using owns
        // it.
        Desktop desktop = new Desktop();
        try
        {
            port = desktop.StartServer(serverOptions);
            // The app id "one" given here is the same one that driver() passes.
            desktop.StartApp(port, "GameOne", "--app-id one");
            desktop.Start();
            desktop.ConnectTo(port, 1);
            // The connection is made through the console after the start: the app item is expanded
            // and its connect button clicked.
            desktop.Run("click AppItemPrefab(Clone)/ExpandButton", "click AppItemPrefab(Clone)/ButtonsHolder/ConnectButton");
            // A test begins only after StartButton's row and a first screenshot are both present.
            Assert.True(desktop.WaitFor(() => row(1004) != null && screenshot.texture != null), "the hierarchy and screenshot did not load");
            return desktop;
        }
        catch
        {
            desktop.Dispose();
            throw;
        }
    }

    // One more driver on the app, standing for a test that runs meanwhile.
    private AltDriver driver() => new AltDriver("127.0.0.1", port, "GameOne", false, 10, "Linux", "test", "test", "one", "Python", false);

    /// <summary>
    /// Selects StartButton and opens its third component, the Button, so that the member tabs have
    /// content.
    /// </summary>
    private static void openButtonComponent(Desktop desktop)
    {
        desktop.Select(1004);
        Assert.True(desktop.WaitFor(() => Desktop.Find<ElementInfoController>("ElementInfo").Components.Count == 4));
        desktop.Run("click Components/Content/Component(Clone)#3");
        // The lists arrive before their tabs open, so no tab asks for its list again.
        Assert.True(desktop.WaitFor(() => new[] { "Fields/FieldsPanel", "Properties/PropertiesPanel" }
            .All(list => memberTabs().Find(list).GetComponent<BaseTreeViewController>().TreeElements.Count > 0)));
    }

    /// <summary>
    /// The tab panels sit under the element information's MethodsFieldsPropertiesController, and
    /// the tests find their lists from here.
    /// </summary>
    private static Transform memberTabs() => Desktop.Find<ElementInfoController>("ElementInfo").MethodsFieldsPropertiesController.transform;

    /// <summary>
    /// Only active rows count, in sibling order under Content, so the rows of a folded subtree drop
    /// out.
    /// </summary>
    private static List<ElementController> rows()
    {
        Transform content = hierarchy.Content.transform;
        return Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).gameObject).Where(g => g.activeSelf)
            .Select(g => g.GetComponent<ElementController>()).ToList();
    }

    /// <summary>
    /// Returns null when no active row has that id, which the WaitFor checks rely on.
    /// </summary>
    private static ElementController row(int id) => rows().FirstOrDefault(r => r.ElementId == id);

    /// <summary>
    /// GameObject.Find returns only active objects, so tree() throws on a hidden panel. names()
    /// checks first and returns an empty list, which lets WaitFor poll before the tab opens.
    /// </summary>
    private static List<BaseTreeElement> tree(string panel) => GameObject.Find(panel).GetComponent<BaseTreeViewController>().TreeElements;

    private static List<string> names(string panel) => GameObject.Find(panel) == null ? new List<string>() : tree(panel).Select(e => e.Name).ToList();

    // The pixels (ARGB, top row first) of the shown screenshot, 620 wide.
    private static int[] shot(Desktop desktop)
    {
        // A new file name on each call keeps successive shots apart.
        string file = Path.Combine(Desktop.Home, Guid.NewGuid() + ".png");
        desktop.Run("shot Mask/Screenshot " + file);
        using Bitmap image = new Bitmap(file);
        // Rows in Format32bppArgb have no padding, so copying Width * Height ints straight from
        // Scan0 gets every pixel.
        BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        int[] pixels = new int[image.Width * image.Height];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        image.UnlockBits(data);
        return pixels;
    }

    // Where the shown screenshot differs from one without highlight, in app coordinates.
    private static RectangleF highlight(int[] plain, Desktop desktop)
    {
        int[] now = shot(desktop);
        // These are the indices where the current shot differs from the baseline; index i is
        // column i % 620 and row i / 620.
        List<int> changed = Enumerable.Range(0, now.Length).Where(i => now[i] != plain[i]).ToList();
        if (changed.Count == 0)
        {
            return RectangleF.Empty;
        }
        // scale maps 620 screenshot columns onto 1920 app units, about 3.1 per pixel. height is
        // the row count, which is exact because the length is a multiple of 620.
        float scale = 1920f / 620, height = now.Length / 620;
        // Rows count down from the top while app Y counts up, so rows are flipped. For example, a
        // single changed pixel in column 0 of the bottom row gives left 0, right 3.1, Y 0 and
        // bottom 3.1.
        return RectangleF.FromLTRB(changed.Min(i => i % 620) * scale, (height - 1 - changed.Max(i => i / 620)) * scale,
            (changed.Max(i => i % 620) + 1) * scale, (height - changed.Min(i => i / 620)) * scale);
    }

    private static void assertNear(RectangleF expected, RectangleF actual)
    {
        // 8 app units are about 2.6 screenshot pixels at a scale of 1920/620.
        Assert.True(Math.Abs(expected.Left - actual.Left) < 8 && Math.Abs(expected.Right - actual.Right) < 8 &&
            Math.Abs(expected.Top - actual.Top) < 8 && Math.Abs(expected.Bottom - actual.Bottom) < 8, $"highlight at {actual}, object at {expected}");
    }

    private static AltObjectLight light(string name, int id, int parent, bool enabled = true)
    {
        // transformId mirrors id, so a child names its parent by that parent's own id.
        return new AltObjectLight { name = name, id = id, transformId = id, transformParentId = parent, enabled = enabled };
    }

    private static List<AltProperty> properties(params string[] names)
    {
        // Every member is an OBJECT with an empty value. The list tests use only the names, and
        // the expansion test supplies values by hand.
        return names.Select(n => new AltProperty { name = n, value = "", type = AltType.OBJECT }).ToList();
    }

    private static Newtonsoft.Json.Linq.JToken JToken(string json) => Newtonsoft.Json.Linq.JToken.Parse(json);
}
