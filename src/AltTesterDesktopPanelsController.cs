/*
 * Lays out the window's panels in one of two modes, the recorder view or the inspector view, by
 * setting each panel's sizeDelta from this object's rect. Awake records that rect and Start looks
 * the panels up by name, then applies the inspector layout. Update re-applies whichever mode
 * recorderChosen names when the rect changes size, and UpdateWindow does the same when the news
 * status changes. The locked overlay follows the license type only while the recorder view is
 * shown.
 */
using Assets.Scripts;
using PimDeWitte.UnityMainThreadDispatcher;
using AltTester.AltTesterSDK.Driver;
using UnityEngine;

public class AltTesterDesktopPanelsController : MonoBehaviour
{
    private RectTransform screenshotArea;
	private RectTransform elementListArea;
	private RectTransform elementInfoArea;
	private RectTransform recorderArea;
    private RectTransform elementInfoContent;
    private RectTransform recordedStepsArea;
    private GameObject  lockedPanel;
    private bool recorderChosen;
    /// <summary>
    /// Last known rect size; Update compares against it to detect a resize, and both layouts size
    /// every panel from it.
    /// </summary>
    private Rect panelSize;
    private GameObject recorderInstructions;
    private RectTransform rectTransformWindow;

    protected void Awake()
    {
        panelSize = gameObject.GetComponent<RectTransform>().rect;
        rectTransformWindow = GetComponent<RectTransform>();
    }

    protected void Start()
    {
		screenshotArea = GameObject.Find("ScreenshotArea").GetComponent<RectTransform>();
		elementListArea = GameObject.Find("ElementsList").GetComponent<RectTransform>();
		elementInfoArea = GameObject.Find("ElementInfo").GetComponent<RectTransform>();
		recorderArea = GameObject.Find("Recorder").GetComponent<RectTransform>();
		elementInfoContent = GameObject.Find("ElementInfo/Scroll View/Viewport/Content").GetComponent<RectTransform>();
        recorderInstructions = GameObject.Find("RecorderInstructionsInInspector");
        // The recorder instructions and recorded steps start hidden; AltTesterDesktopChosen at the
        // end of Start shows them again only while recording.
        recorderInstructions.SetActive(false);
        recordedStepsArea = GameObject.Find("StepsInspect").GetComponent<RectTransform>();
        recordedStepsArea.gameObject.SetActive(false);
        lockedPanel = GameObject.Find("LockedGameObjectRecorder");

        UiEvents.Instance.SubscriptionStatusChanged += onSubscriptionStatusChanged;
        UiEvents.Instance.NewsStatusUpdated += UpdateWindow;
        LicenseType licenseType = SubscriptionController.GetCapabilities().LicenseType;
        // recorderChosen is still false here, so this call leaves the locked panel alone; it only
        // takes effect in the recorder view.
        onSubscriptionStatusChanged(licenseType);
        AltTesterDesktopChosen();
	}


    protected void OnDestroy()
    {
        UiEvents.Instance.SubscriptionStatusChanged -= onSubscriptionStatusChanged;
        UiEvents.Instance.NewsStatusUpdated -= UpdateWindow;
    }

    public void RecorderChosen()
    {
        // 52 pixels are held back for the news strip when news is loaded, and that amount is taken
        // off each panel height below.
        float newsHeight = AltTesterDesktopController.Instance.NewsLoaded ? 52f : 0f;
        recorderChosen = true;
        float width = panelSize.width;
        float height = panelSize.height;
        recorderArea.gameObject.SetActive(true);
        lockedPanel.SetActive(!AltTesterDesktopController.Instance.IsSubscriptionActive);

        // Screenshot, element list and element info share the left third and the recorder takes
        // the rest. With a 1200x800 rect and no news, the screenshot is 390x790, list and info are
        // 390x390 each, and the recorder is 785x790.
        screenshotArea.sizeDelta = new Vector2((width / 3) - 10f, height - 10f - newsHeight);
        elementListArea.sizeDelta = new Vector2((width / 3) - 10f, height / 2 - 10f - newsHeight);
        UiEvents.Instance.OnElementListAreaSizeChanged();
        elementInfoArea.sizeDelta = new Vector2((width / 3) - 10f, height / 2 - 10f - newsHeight);
        elementInfoContent.sizeDelta = new Vector2((width / 3) - 20f, height - 30f  - newsHeight );
        recorderArea.sizeDelta = new Vector2(width * 2 / 3 - 15f, height - 10f - newsHeight);
        recordedStepsArea.gameObject.SetActive(false);
        // Overrides the subscription-based lock state set above, so the lock shows only for a
        // FREEMIUM license.
        LicenseType licenseType = SubscriptionController.GetCapabilities().LicenseType;
        onSubscriptionStatusChanged(licenseType);

        if (RecorderController.Instance.IsRecording)
        {
            RecorderPanelController.ScrollDown();
        }
    }

    public void AltTesterDesktopChosen()
    {
        float newsHeight = AltTesterDesktopController.Instance.NewsLoaded ? 52f : 0f;
        recorderChosen = false;
        float width = panelSize.width;
        float height = panelSize.height;

        screenshotArea.sizeDelta = new Vector2((width / 3) - 10f, height - 10f - newsHeight);
        UiEvents.Instance.OnElementListAreaSizeChanged();
        elementInfoArea.sizeDelta = new Vector2((width / 3) - 10f, height - 10f - newsHeight );
        elementInfoContent.sizeDelta = new Vector2((width / 3) - 10f, height - 10f - newsHeight);

        recorderArea.gameObject.SetActive(false);
        recordedStepsArea.gameObject.SetActive(RecorderController.Instance.IsRecording);
        recorderInstructions.SetActive(RecorderController.Instance.IsRecording);
        // While recording, the bottom of the left column goes to the recorder controls (210 px)
        // and the steps list (200 px), and the element list shrinks to fit; otherwise both
        // collapse to zero size.
        if (RecorderController.Instance.IsRecording)
        {
            elementListArea.sizeDelta = new Vector2((width / 3) - 10f, height - 210 );
            recorderArea.sizeDelta = new Vector2((width / 3) - 10f, 210 - newsHeight);
            recordedStepsArea.sizeDelta = new Vector2((width / 3) - 10f, 200 - newsHeight);
            RecorderPanelController.ScrollDown();
        }
        else
        {
            elementListArea.sizeDelta = new Vector2((width / 3) - 10f, height - 10f - newsHeight);
            recorderArea.sizeDelta = new Vector2(0, 0);
            recordedStepsArea.sizeDelta = new Vector2(0, 0);
        }

        lockedPanel.SetActive(false);
	}

    protected void Update()
    {
        Rect current = rectTransformWindow.rect;
        // Only a real size change triggers a relayout, so the panels aren't resized every frame.
        if (panelSize.width != current.width || panelSize.height != current.height)
        {
            panelSize = current;
            UpdateWindow();
        }
    }

    public void UpdateWindow()
    {
        if (recorderChosen)
        {
            RecorderChosen();
        }
        else
        {
            AltTesterDesktopChosen();
        }
    }

    /// <summary>
    /// Has no effect in the inspector view, where AltTesterDesktopChosen hides the lock panel
    /// itself.
    /// </summary>
    private void onSubscriptionStatusChanged(LicenseType licenseType) {
        if (recorderChosen)
        {
            lockedPanel.SetActive(licenseType == LicenseType.FREEMIUM);
        }
    }
}
