/*
 * Runs a paged setup guide in which Content's children are the pages. activateStep shows one page
 * at a time and keeps the buttons, the page counter and the banner title in step with it. The
 * child at STEP_WITH_PLATFORMS holds per-platform subpages. Awake wires the buttons and loads the
 * guide images. It shows the guide only until the guide has been closed once, which PlayerPrefs
 * remembers.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GettingStartedController : MonoBehaviour
{
    public GameObject Content;
    public TMP_Text Title;
    public TMP_Text PageNumber;
    public Button PreviousButton;
    public Button NextButton;
    public Button BackButton;
    public string SelectedPlatform = "Android";
    public CanvasPanelController CanvasPanelController;

    private int currentStep;
    private Button[] overviewButtons;
    /// <summary>
    /// Set to 1 when the guide is closed; Awake reads it to decide whether to show the guide at
    /// startup.
    /// </summary>
    private string playerPrefString = "GettingStartedWasDisplayed";
    /// <summary>
    /// Keys are GameObject names looked up with GameObject.Find, and values are Resources paths. A
    /// name that is not found leaves Find returning null, and GetComponent then throws.
    /// </summary>
    private Dictionary<string, string> spriteAndPath =
        new Dictionary<string, string>()
        {
                { "NornenorWebsite", "Sprite/downloadTester" },
                { "Import1", "Sprite/Import_AltTester_in_Unity1" },
                { "Import2", "Sprite/Import_AltTester_in_Unity2" },
                { "EditorWindow", "Sprite/Open_AltTester_Editor_window" },
                { "AndroidSettings", "Sprite/Android_settings" },
                { "iOSSettings", "Sprite/iOS_settings" },
                { "StandaloneSettings", "Sprite/StandaloneWindows_settings" },
                { "MacOSSettings", "Sprite/StandaloneOSX_settings" },
                { "LinuxSettings", "Sprite/Linux_settings" },
                { "WebGLSettings", "Sprite/WebGL_settings" },
        };
    /// <summary>
    /// Index of the Content child whose own children are the platform subpages, so Content needs at
    /// least six children.
    /// </summary>
    const int STEP_WITH_PLATFORMS = 5;
    private Color disabledColor = new Color(0.4078431f, 0.4078431f, 0.4078431f);

    /// <summary>
    /// The order matters. Images load while every page is active, then activateStep(0) shows page
    /// one, and only then does the saved flag decide visibility.
    /// </summary>
    void Awake()
    {
        Content = GameObject.Find("PanelGettingStarted/Content");
        Title = GameObject.Find("PanelBanner/Title").GetComponent<TMP_Text>();
        PageNumber = GameObject.Find("Navigation/PageNumber").GetComponent<TMP_Text>();
        PreviousButton = GameObject.Find("Navigation/PreviousButton").GetComponent<Button>();
        NextButton = GameObject.Find("Navigation/NextButton").GetComponent<Button>();
        BackButton = GameObject.Find("CanvasGettingStarted/Background/BackButton").GetComponent<Button>();

        this.CanvasPanelController = this.gameObject.transform.parent.GetComponent<CanvasPanelController>();

        PreviousButton.onClick.AddListener(PreviousButtonClicked);
        NextButton.onClick.AddListener(NextButtonClicked);
        BackButton.onClick.AddListener(BackButtonClicked);

        currentStep = 0;

        setImagesForSteps();
        activateStep(currentStep);
        if (PlayerPrefs.GetInt(playerPrefString, 0) == 1)
        {
            this.CanvasPanelController.Hide();
            UiEvents.Instance.OnConnectionPageDisplayed(false);
        }
        else
        {
            this.CanvasPanelController.Show();
            UiEvents.Instance.OnConnectionPageDisplayed(true);
        }
    }

    private void activateStep(int step)
    {
        bool isFirst = step == 0;
        // The buttons keep step in range: Previous is hidden at 0 and Next reads Close on the last
        // page, so step stays within 0 to childCount - 1.
        bool isLast = step == Content.transform.childCount - 1;

        PreviousButton.gameObject.SetActive(!isFirst);
        if (isLast)
        {
            NextButton.GetComponentInChildren<TMP_Text>(true).text = "Close";
        }
        else
        {
            NextButton.GetComponentInChildren<TMP_Text>(true).text = "Next";
        }
        // The old page is hidden before the new one is shown. When both indices match, as at
        // startup, the final SetActive(true) leaves the page visible.
        Content.transform.GetChild(currentStep).gameObject.SetActive(false);
        Content.transform.GetChild(step).gameObject.SetActive(true);
        currentStep = step;

        updatePageNumber();

        setTitle();
    }

    public void PreviousButtonClicked()
    {
        int step = currentStep - 1;
        activateStep(step);
    }
    public void NextButtonClicked()
    {
        // The button label doubles as state: on the last page it reads Close, and a click closes
        // the guide instead of advancing.
        if (NextButton.GetComponentInChildren<TMP_Text>().text == "Close")
        {
            this.BackButtonClicked();
            return;
        }
        int step = currentStep + 1;
        activateStep(step);

    }
    /// <summary>
    /// Returns to page one so the next opening starts there, and sets the flag so that later
    /// launches start with the guide hidden.
    /// </summary>
    public void BackButtonClicked()
    {
        this.CanvasPanelController.Hide();
        activateStep(0);
        PlayerPrefs.SetInt(playerPrefString, 1);
    }

    private void updatePageNumber()
    {
        // Example: at step 2 with six pages, this shows 3/6.
        PageNumber.text = string.Format("{0}/{1}", currentStep + 1, Content.transform.childCount);
    }

    private void setTitle()
    {
        // Steps beyond 5 match no case and keep the previous title.
        switch (currentStep)
        {
            case 0:
                Title.text = "Getting Started Guide (Unity) - Step 1: Select your platform";
                break;
            case 1:
            case 2:
            case 3:
                Title.text = "Getting Started Guide (Unity) - Step 2: Import AltTester® Unity SDK";
                break;
            case 4:
            case 5:
                Title.text = "Getting Started Guide (Unity) - Step 3: Instrument your app";
                break;
        }
    }

    private void setImagesForSteps()
    {
        var trs = this.Content.transform;
        setStepsActive(trs, true);
        foreach (KeyValuePair<string, string> pair in this.spriteAndPath)
        {
            // GameObject.Find only sees active objects, so setStepsActive turns every page and
            // platform subpage on before this loop and off after it.
            var image = GameObject.Find(pair.Key).GetComponent<Image>();
            image.sprite = Resources.Load<Sprite>(pair.Value);
            image.preserveAspect = true;
        }
        setStepsActive(trs, false);
    }

    private void setStepsActive(Transform trs, bool value)
    {
        for (int i = 0; i < trs.childCount; i++)
        {
            trs.GetChild(i).gameObject.SetActive(value);
        }

        Transform platformsParent = trs.GetChild(STEP_WITH_PLATFORMS).transform;
        for (int i = 0; i < platformsParent.childCount; i++)
        {
            platformsParent.GetChild(i).gameObject.SetActive(value);
        }
    }
}
