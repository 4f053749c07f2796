/*
 * Builds and maintains the scene drop-down: one SceneToggleController per scene name, instantiated
 * from SceneTogglePrefab under SceneListContent and kept in ListOfSceneToggles. Server responses
 * fill the list and mark loaded scenes, user toggle changes become load or unload requests on
 * AltTesterDesktopController, and a lost connection empties the list. Single or additive loading
 * follows loadSingle, which is stored in PlayerPrefs and only selectable when the server version
 * is above 1.6.2. LockedPanel opens with the list only while the license type is FREEMIUM.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AltTester.AltTesterSDK.Driver;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SceneDropDownController : MonoBehaviour
{
    public Transform SceneListContent;
    public GameObject SceneTogglePrefab;
    public GameObject ScrollViewObject;
    public GameObject LockedPanel;
    private bool loadSingle;
    public RectTransform LoadSceneButtonTransform;
    public List<SceneToggleController> ListOfSceneToggles;
    public SceneData SceneData;
    public Toggle AdditiveToggle;
    public Toggle SingleToggle;
    public TMP_Text Label;
    private bool isSubscriptionActive = true;
    private Color disableColor = new Color(0.55f, 0.55f, 0.55f);

    // Start is called before the first frame update
    protected void Start()
    {
        UiEvents.Instance.AllScenesChanged += GetAllScenesResponseReceived;
        UiEvents.Instance.GetAllLoadedScene += getAllLoadedScenesResponseReceived;
        UiEvents.Instance.ConnectionLost += onConnectionLost;
        UiEvents.Instance.SceneToggleChanged += onSceneToggleChanged;
        UiEvents.Instance.ServerVersionReceived += CheckServerVersion;
        UiEvents.Instance.SubscriptionStatusChanged += onSubscriptionStatusChanged;
        LoadSceneButtonTransform.gameObject.GetComponent<Button>().onClick.AddListener(onClickLoadSceneButton);
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.AllScenesChanged -= GetAllScenesResponseReceived;
        UiEvents.Instance.GetAllLoadedScene -= getAllLoadedScenesResponseReceived;
        UiEvents.Instance.ConnectionLost -= onConnectionLost;
        UiEvents.Instance.SceneToggleChanged -= onSceneToggleChanged;
        UiEvents.Instance.ServerVersionReceived -= CheckServerVersion;
        UiEvents.Instance.SubscriptionStatusChanged -= onSubscriptionStatusChanged;
    }

    // Update is called once per frame
    public void Update()
    {
        // Clicks on the load scene button are excluded because that button toggles the list
        // itself; closing here as well would let its handler reopen the list on the same click.
        if (ScrollViewObject.activeSelf && isClickOutsideMenu() && !isClickOnLoadSceneButton()) 
        {
            ScrollViewObject.SetActive(false);
            if (LockedPanel.activeSelf)
            {
                LockedPanel.SetActive(false);
            }
        }
    }

    private bool isClickOutsideMenu()
    {
        return Input.GetMouseButtonDown(0) && !RectTransformUtility.RectangleContainsScreenPoint(ScrollViewObject.transform as RectTransform, Input.mousePosition);
    }

    private bool isClickOnLoadSceneButton()
    {
        return RectTransformUtility.RectangleContainsScreenPoint(LoadSceneButtonTransform, Input.mousePosition);
    }

    public void GetAllScenesResponseReceived(List<string> scenes)
    {
        // Appends one toggle per name without clearing ListOfSceneToggles first.
        foreach (var scene in scenes)
        {
            createSceneToggle(scene);
        }
    }

    public void SingleToggleChecked(bool loadSingle)
    {
        this.loadSingle = loadSingle;
        // bool.ToString gives "True" or "False", the exact text CheckServerVersion compares
        // against when restoring the mode.
        PlayerPrefs.SetString("loadSingle", loadSingle.ToString(CultureInfo.InvariantCulture));
    }

    private void createSceneToggle(string scene)
    {
        var sceneToggle = Instantiate(SceneTogglePrefab, SceneListContent);
        var sceneToggleController = sceneToggle.GetComponent<SceneToggleController>();
        sceneToggleController.Init(scene);
        ListOfSceneToggles.Add(sceneToggleController);
    }

    private void onSceneToggleChanged(string sceneName, bool value)
    {
        // In single mode any change, even unchecking, loads that scene alone, and the view is
        // redrawn so only its toggle is checked.
        if (loadSingle)
        {
            // change through API scene
            AltTesterDesktopController.Instance.OnLoadScene(sceneName, loadSingle);
            // update view
            foreach (var toggle in ListOfSceneToggles)
            {
                toggle.SetToggleValue(toggle.SceneName.Equals(sceneName));
            }

            return;
        }

        if (value)
        {
            AltTesterDesktopController.Instance.OnLoadScene(sceneName, loadSingle);
        }
        else
        {
            // The toggle that raised the event is already off, so a count of zero means it was the
            // last checked one; it is turned back on silently and nothing is unloaded. Example:
            // with two checked, unchecking one leaves 1, so that scene is unloaded; with one
            // checked, unchecking it leaves 0, so it is rechecked.
            if (countCurrentActiveToggle() == 0)
            {
                var sceneToggleController =
                    ListOfSceneToggles.Find((SceneToggleController scn) => scn.SceneName.Equals(sceneName));
                sceneToggleController.Toggle.SetIsOnWithoutNotify(true);
            }
            else
            {
                AltTesterDesktopController.Instance.OnUnloadScene(sceneName);
            }
        }
    }

    private int countCurrentActiveToggle()
    {
        int count = 0;
        foreach (var toggle in ListOfSceneToggles)
        {
            if (toggle.Toggle.isOn)
            {
                count++;
            }
        }
        return count;
    }

    private void onClickLoadSceneButton()
    {
        ScrollViewObject.SetActive(!ScrollViewObject.activeSelf);
        if (ScrollViewObject.activeSelf)
        {
            // Opening the list shows LockedPanel only while the license type was last reported as
            // FREEMIUM; closing always hides it.
            LockedPanel.SetActive(isSubscriptionActive);
        }
        else
        {
            LockedPanel.SetActive(false);
        }
    }

    private void deleteCurrentSceneList()
    {
        foreach (var toggle in ListOfSceneToggles)
        {
            Destroy(toggle.gameObject);
        }
        ListOfSceneToggles.Clear();
    }

    private void getAllLoadedScenesResponseReceived(List<string> allLoadedScenes)
    {
        // Every toggle is cleared first so scenes no longer loaded end up unchecked; names not yet
        // in the list get a new toggle, whose checked state is left as the prefab's.
        SceneData.loadedScenesCount = allLoadedScenes.Count;
        foreach (var toggle in ListOfSceneToggles)
        {
            toggle.SetToggleValue(false);
        }

        foreach (var scene in allLoadedScenes)
        {
            var sceneTogle = ListOfSceneToggles.Find((SceneToggleController scn) => scn.SceneName.Equals(scene));
            if (sceneTogle != null)
            {
                sceneTogle.SetToggleValue(true);
            }
            else
            {
                createSceneToggle(scene);
            }
        }
    }

    public void CheckServerVersion(string version)
    {
        // An empty version leaves the toggles as they are.
        if (version == "") 
            return;
        // Numbered versions compare by their numbers, so 1.10.0 is newer than 1.6.2.
        if (System.Version.TryParse(version, out System.Version number) ? number > new System.Version(1, 6, 2) : version.CompareTo("1.6.2") > 0)
        {
            AdditiveToggle.interactable = true;
            Label.color = new Color(AltTesterDesktopController.Instance.ThemeData.TextColor.r, AltTesterDesktopController.Instance.ThemeData.TextColor.g,
                AltTesterDesktopController.Instance.ThemeData.TextColor.b, 1f);
            // Any stored text other than "True", including a missing key, restores additive mode.
            loadSingle = PlayerPrefs.GetString("loadSingle", "False").Equals("True");
            SingleToggle.isOn = loadSingle;
            AdditiveToggle.isOn = !loadSingle;
        }
        else
        {
            AdditiveToggle.interactable = false;
            // Older servers are forced to single loading, with the additive toggle greyed out and
            // the label dimmed to 0.6 alpha.
            SingleToggle.isOn = true;
            var colors = AdditiveToggle.colors;
            colors.disabledColor = disableColor;
            AdditiveToggle.colors = colors;
            Label.color = new Color(AltTesterDesktopController.Instance.ThemeData.TextColor.r, AltTesterDesktopController.Instance.ThemeData.TextColor.g,
                AltTesterDesktopController.Instance.ThemeData.TextColor.b, 0.6f);
        }
    }

    private void onConnectionLost(ConnectionLostReason reason)
    {
        // With reason AltTesterDesktopDestroyed the list is left as it is; any other reason
        // destroys all toggles.
        if (reason != ConnectionLostReason.AltTesterDesktopDestroyed)
            deleteCurrentSceneList();
    }

    private void onSubscriptionStatusChanged(LicenseType licenseType)
    {
        // The flag is true only for FREEMIUM and is read when the list is next opened; if the list
        // is open now, LockedPanel is updated at once.
        isSubscriptionActive = licenseType == LicenseType.FREEMIUM;

        if (ScrollViewObject.activeSelf)
        {
            LockedPanel?.SetActive(licenseType == LicenseType.FREEMIUM);
        }
        else
        {
            LockedPanel?.SetActive(false);
        }
    }
}
