/*
 * Shows the game's screenshot inside a masked area, turns mouse and keyboard input over it into
 * actions in the game's coordinates, and runs the live-update frame flow. Frames from the
 * live-update driver arrive in onLiveUpdateFrame, which queues a setScreenshot call on
 * screenshotQueue; Update runs that queue once per frame through handleLiveUpdate and, with
 * auto-adjust on, raises or lowers the frame rate to match the queue length and measured FPS.
 * handleInputActions then acts on screenAction, which UiEvents sets, to zoom, pan and select, to
 * forward keys and mouse moves, or to send touch swipes. coordinatesInApplication maps a screen
 * point through the image's world corners and originalSize, so it depends on the latest
 * setScreenshot.
 */
using AltTester.AltTesterSDK.Driver;
using AltTester.AltTesterSDK.Driver.Communication;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ScreenshotViewController : MonoBehaviour
{
    /// <summary>
    /// Texture height divided by width from the last screenshot; calculateMaskSize and zoomInOrOut
    /// use it to keep the aspect ratio.
    /// </summary>
    private float heightRatio;
    private Texture2D currentTexture;
    private float timeActionStarted;
    private float zoomSpeed = 2000;
    private float dragSpeed = 50;
    /// <summary>
    /// Pixels taken off the screenshot area both when sizing the mask and when reporting
    /// ScreenshotData.Size.
    /// </summary>
    private float maskPadding = 10;
    private AltVector2 coordinateActionStarted;
    private AltVector2 coordinateActionEnded;
    private Vector2 resolution;
    /// <summary>
    /// Set by onScreenSizeChanged so the next setScreenshot refits the image to the mask instead of
    /// keeping the current zoom.
    /// </summary>
    private bool resolutionChanged;
    /// <summary>
    /// Last pointer position during a right-button drag; (-1,-1,-1) means no drag is in progress.
    /// </summary>
    private Vector3 mousePosition;
    private bool zoomedOut;
    /// <summary>
    /// Frames to wait between the periodic mouse or touch moves sent by checkIfMouseNeedsToBeMoved.
    /// </summary>
    private int frameMoveMouseCounterLimit = 15;
    private int frameMoveMouseCounter;
    /// <summary>
    /// Starts at (-1,-1) before any move; the send methods skip a send only when the new point
    /// equals the stored one.
    /// </summary>
    private AltVector2 prevMousePosition = new AltVector2(-1, -1);
    /// <summary>
    /// Set from the texture's scaleDifference; coordinatesInApplication scales image-relative
    /// positions by it.
    /// </summary>
    private AltVector2 originalSize;
    private ScreenAction screenAction;
    /// <summary>
    /// Width and height of the last received texture; both are zero until the first setScreenshot,
    /// and the live-frame handler drops frames while x is zero.
    /// </summary>
    private int x;
    private int y;
    private AltVector2 scaleDifference;
    /// <summary>
    /// Holds setScreenshot calls from the live-update driver until handleLiveUpdate calls Cycle
    /// from Update; its length is the backlog signal used to tune the frame rate.
    /// </summary>
    private AltResponseQueue screenshotQueue = new AltResponseQueue();
    private EventHandler<byte[]> onLiveUpdateFrame;
    public ScreenshotData ScreenshotData;
    public RawImage Screenshot;
    public RectTransform Mask;
    public RectTransform ScreenshotArea;
    public bool MouseOnScreenshot;
    public SettingsData SettingsData;
    public RawImage ImageScreenshot;

    private Dictionary<KeyCode, float> keyPressed = new Dictionary<KeyCode, float>();
    /// <summary>
    /// Keys pressed over the screenshot in Press mode and not yet released; leaving the screenshot
    /// sends a key up for each, so they are released in the game too.
    /// </summary>
    private Dictionary<KeyCode, bool> keysDown = new Dictionary<KeyCode, bool>();

    private GameObject warningMessage;
    private Texture2D texture;

    // current framerate controller variables
    private DateTime previousTime = DateTime.UtcNow;
    /// <summary>
    /// Measured frames per second of the live stream, seeded from the configured rate and
    /// recomputed every fifth frame.
    /// </summary>
    private int averageFPS;
    private int frameCounter = 0;

    private Tracker tracker;

    protected void Awake()
    {
        warningMessage = GameObject.Find("WarningMessageScreenshot");
        hideWarning();
    }

    protected void Start()
    {
        tracker = Tracker.Instance;
        UiEvents.Instance.ScreenshotChanged += setScreenshot;
        UiEvents.Instance.ConnectionLost += onConnectionLost;
        UiEvents.Instance.ScreenActionChanged += setAction;
        UiEvents.Instance.ScreenSizeChanged += onScreenSizeChanged;
        resolution = new Vector2(Screen.width, Screen.height);
        // Size of the area minus padding; zoomInOrOut compares the image against it to decide when
        // the image is fully zoomed out.
        ScreenshotData.Size = new AltVector2((int)ScreenshotArea.rect.width - (int)maskPadding, (int)ScreenshotArea.rect.height - (int)maskPadding);
        averageFPS = SettingsData.LiveUpdateFrameRate;
        onLiveUpdateFrame = (sender, data) =>
        {
            if (SettingsData.LiveUpdateFrameRateAutoAdjust)
            {
                frameCounter++;
                if (frameCounter >= 5)
                {
                    // Getting average FPS, counting seconds since previous set
                    DateTime _currentTime = DateTime.UtcNow;
                    // Five frames over the elapsed time: if five frames took 250 ms, each took
                    // 250/5 = 50 ms, so averageFPS = 1000/50 = 20.
                    averageFPS = (int)(1000d / ((_currentTime - previousTime).TotalMilliseconds /
                                 5d));

                    frameCounter = 0;
                    previousTime = _currentTime;
                }
            }
            // Frames that arrive before any screenshot has set the texture size are dropped,
            // because x is still 0.
            if (x != 0)
            {
                // The frame is queued rather than applied here; handleLiveUpdate applies queued
                // frames when it cycles the queue.
                screenshotQueue.ScheduleResponse(new SendResponse(() => {
                    setScreenshot(new AltTextureInformation(data, scaleDifference, new AltVector3(x, y, 0)));
                }));
            }
        };
        AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.OnMessage += onLiveUpdateFrame;
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.ScreenshotChanged -= setScreenshot;
        UiEvents.Instance.ConnectionLost -= onConnectionLost;
        UiEvents.Instance.ScreenActionChanged -= setAction;
        UiEvents.Instance.ScreenSizeChanged -= onScreenSizeChanged;
        AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.OnMessage -= onLiveUpdateFrame;
    }

    protected void Update()
    {
        // Live frames are handled first, so input handled in the same frame maps against the
        // texture just shown.
        handleLiveUpdate();
        handleInputActions();
    }

    /// <summary>
    /// Over the screenshot, it acts on the current action and returns. Away from it, an unfinished
    /// swipe is ended with a last touch move and an end touch, every held key gets a key up at the
    /// current mapped point, and the drag anchor is reset.
    /// </summary>
    private void handleInputActions()
    {
        if (MouseOnScreenshot)
        {
            switch (screenAction)
            {
                case ScreenAction.Selecting:
                    handleZoomAndDrag();
                    handleSelectObject();
                    break;
                case ScreenAction.Press:
                    handlePress();
                    break;
                case ScreenAction.Swipe:
                case ScreenAction.Swiping:
                    handleSwipe();
                    break;
            }
            return;
        }
        else
        {
            if (screenAction == ScreenAction.Swiping)
            {
                sendTouchMove();
                AltTesterDesktopController.Instance.OnEndTouch();
                screenAction = ScreenAction.Swipe;
            }
        }
        if(keysDown.Keys.Count!=0)
        {
            AltVector2 coordinates = coordinatesInApplication(Input.mousePosition);
            // Keys are copied with ToArray because the loop removes them from the dictionary.
            foreach(KeyCode key in keysDown.Keys.ToArray())
            {
                AltTesterDesktopController.Instance.OnKeyUp(key, coordinates);
                keysDown.Remove(key);
            }
        }
        mousePosition = Vector3.one * -1;
    }

    /// <summary>
    /// A left click in selecting mode logs a tracker event and asks the controller to select
    /// whatever is at the mapped point.
    /// </summary>
    private void handleSelectObject()
    {
        if (Input.GetMouseButtonDown(0))
        {
            tracker.AddTracker(TrackerCategory.INSPECTOR, new Details(new string[] { "action=object_selected_from_screenshot" }));
            coordinateActionStarted = coordinatesInApplication(Input.mousePosition);
            AltTesterDesktopController.Instance.OnSelectInScreenshot(coordinateActionStarted);
        }
    }

    /// <summary>
    /// Zoom runs whenever it is allowed; panning and the edge clamp run only while the image is not
    /// at its zoomed-out fit.
    /// </summary>
    private void handleZoomAndDrag()
    {
        if (!isScreenshotZoomableAndPanable())
            return;
        zoomInOrOut();
        if (!zoomedOut)
        {
            dragPanel();
            repositionPicture();
        }
    }

    /// <summary>
    /// With auto-adjust on, the rate moves one step per check: down when more than two frames wait,
    /// up when none wait, and down again when it exceeds the measured FPS by more than 5; it is
    /// then clamped. Example: rate 30, queue 3, averageFPS 20 gives 30 → 29 → 28.
    /// </summary>
    private void handleLiveUpdate()
    {
        // clear queue when live update is off
        if (!AltTesterDesktopController.Instance.LiveScreenShooting)
        {
            screenshotQueue.Clear();
        }
        else
        {
            if (SettingsData.LiveUpdateFrameRateAutoAdjust)
            {
                hideWarning();
                int currentFrameRate = SettingsData.LiveUpdateFrameRate;

                // if queue gets full, decrease framerate
                if (screenshotQueue.GetCount() > 2)
                {
                    SettingsData.LiveUpdateFrameRate--;
                }
                // if queue is empty, increase framerate
                if (screenshotQueue.GetCount() == 0)
                {
                    SettingsData.LiveUpdateFrameRate++;
                }
                // if current frame rate is bigger than actual average frame rate, decrease current frame rate
                if (SettingsData.LiveUpdateFrameRate > averageFPS + 5)
                {
                    SettingsData.LiveUpdateFrameRate--;
                }

                // A targetFrameRate of -1 is Unity's default, so then MAXLIVEUPDATEFRAMERATE alone
                // sets the upper bound.
                int targetFrameRate = Application.targetFrameRate == -1 ? SettingsData.MAXLIVEUPDATEFRAMERATE : Mathf.Min(Application.targetFrameRate, SettingsData.MAXLIVEUPDATEFRAMERATE);
                SettingsData.LiveUpdateFrameRate = Mathf.Clamp(SettingsData.LiveUpdateFrameRate, SettingsData.MINLIVEUPDATEFRAMERATE, targetFrameRate);
                // only call renderfeature update frame rate if frame rate changes
                if (currentFrameRate != SettingsData.LiveUpdateFrameRate)
                {
                    UiEvents.Instance.OnLiveUpdateFrameRateChanged();
                    AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.UpdateFrameRate(SettingsData.LiveUpdateFrameRate);
                }
            }
            else
            {
                // Without auto-adjust, an active subscription shows a backlog warning when more
                // than three frames wait and hides it at one or fewer; between those counts the
                // warning keeps its last state.
                if (AltTesterDesktopController.Instance.IsSubscriptionActive)
                {
                    if (screenshotQueue.GetCount() > 3)
                    {
                        showWarning();
                    }
                    if (screenshotQueue.GetCount() <= 1) // with 1 message on the queue the next message may arrive before we manage to process this
                    {
                        hideWarning();
                    }
                }
            }
            // Cycle runs the queued responses after the counts above were read.
            screenshotQueue.Cycle();
        }                
    }

    private void hideWarning()
    {
        warningMessage.SetActive(false);
    }

    private void showWarning()
    {
        warningMessage.SetActive(true);
    }

    /// <summary>
    /// Zoom and pan are allowed when live update is off, or when it is on and ZoomInWhenLiveUpdate
    /// is set.
    /// </summary>
    private bool isScreenshotZoomableAndPanable()
    {
        return !AltTesterDesktopController.Instance.LiveScreenShooting ||
            (
                AltTesterDesktopController.Instance.LiveScreenShooting &&
                AltTesterDesktopController.Instance.SettingsData.ZoomInWhenLiveUpdate
            );
    }
    /// <summary>
    /// A left press in Swipe begins a touch and switches to Swiping; a release while Swiping sends
    /// a last move and ends the touch. Between the two, checkIfMouseNeedsToBeMoved sends periodic
    /// touch moves.
    /// </summary>
    private void handleSwipe()
    {
        checkIfMouseNeedsToBeMoved();

        if (screenAction == ScreenAction.Swipe && Input.GetMouseButtonDown(0))
        {
            AltVector2 coordinates = coordinatesInApplication(Input.mousePosition);
            AltTesterDesktopController.Instance.OnBeginTouch(coordinates);
            screenAction = ScreenAction.Swiping;
            prevMousePosition = coordinates;
        }

        if (screenAction == ScreenAction.Swiping && Input.GetMouseButtonUp(0))
        {
            sendTouchMove();
            AltTesterDesktopController.Instance.OnEndTouch();
            screenAction = ScreenAction.Swipe;
        }
    }

    /// <summary>
    /// Scans every KeyCode only on frames where some key went down; mouse buttons are KeyCode
    /// values too, so clicks are forwarded as keys here. Each press and release sends a mouse move
    /// first, so the game has the pointer position before the key event.
    /// </summary>
    private void handlePress()
    {
        if (Input.anyKeyDown)
        {
            foreach (KeyCode keyCode in Enum.GetValues(typeof(KeyCode)))
            {
                if (Input.GetKeyDown(keyCode))
                {
                    sendMouseMove();
                    keysDown[keyCode] = true;
                    AltTesterDesktopController.Instance.OnKeyDown(keyCode);
                }
            }
        }

        foreach (KeyCode key in keysDown.Keys.ToArray())
        {
            if (Input.GetKeyUp(key))
            {
                sendMouseMove();
                AltVector2 coordinates = coordinatesInApplication(Input.mousePosition);
                AltTesterDesktopController.Instance.OnKeyUp(key, coordinates);
                keysDown.Remove(key);
            }
        }
        checkIfMouseNeedsToBeMoved();
    }

    /// <summary>
    /// While over the screenshot, it sends a move once the counter reaches 15 frames; while
    /// recording, it does so only when the move setting is POINTERMOVEALL. The counter grows on
    /// each skipped frame and is reset by the send methods, so any real send restarts the wait.
    /// </summary>
    private void checkIfMouseNeedsToBeMoved()
    {
        if (RecorderController.Instance.IsRecording && RecorderController.Instance.MoveMouseSetting != MoveMouseSetting.POINTERMOVEALL)
        {
            return;
        }

        if (frameMoveMouseCounter < frameMoveMouseCounterLimit || !MouseOnScreenshot)
        {
            frameMoveMouseCounter++;
            return;
        }

        if (screenAction == ScreenAction.Swiping)
        {
            sendTouchMove();
            return;
        }

        if (screenAction == ScreenAction.Press)
        {
            sendMouseMove();
        }
    }

    /// <summary>
    /// Replaces the shown texture and refits the mask. It keeps the old on-screen size only when
    /// the texel size is unchanged, a previous size existed, the resolution has not changed and
    /// zoom is allowed; otherwise it fits the image to the mask and recenters it. Errors are
    /// logged, not thrown.
    /// </summary>
    private void setScreenshot(AltTextureInformation textureInformation)
    {
        if (!AltTesterDesktopController.IsConnected)
        {
            return;
        }
        try
        {
            Vector2 size = Vector2.zero;
            Vector2 sizeDelta = Vector2.zero;
            Texture texture = Screenshot.texture;
            if (texture != null)
            {
                size = texture.texelSize;
                sizeDelta = Screenshot.rectTransform.sizeDelta;
            }
            Screenshot.color = Color.white;
            // The old texture is destroyed before a new one is made, so textures do not pile up
            // with each frame.
            DestroyImmediate(Screenshot.texture);
            scaleDifference = textureInformation.scaleDifference;
            x = (int)textureInformation.textureSize.x;
            y = (int)textureInformation.textureSize.y;
            this.texture = new Texture2D(
                (int)textureInformation.textureSize.x,
                (int)textureInformation.textureSize.y
                );
            // LoadImage decodes PNG or JPG data and resizes the texture to the image, so the
            // constructor size is only a starting size.
            ImageConversion.LoadImage(this.texture, textureInformation.imageData);
            originalSize = textureInformation.scaleDifference;
            Screenshot.texture = this.texture;
            // For example, a 1920×1080 image gives 1080/1920 = 0.5625.
            heightRatio = (float)Screenshot.texture.height / Screenshot.texture.width;
            calculateMaskSize();
            if (size == Screenshot.texture.texelSize && sizeDelta != Vector2.zero && !resolutionChanged && isScreenshotZoomableAndPanable())
            {
                Screenshot.rectTransform.sizeDelta = sizeDelta;
            }
            else
            {
                Screenshot.rectTransform.sizeDelta = Mask.sizeDelta;
                Screenshot.rectTransform.position = Mask.position;
                resolutionChanged = false;
            }
            ScreenshotData.Size = new AltVector2((int)ScreenshotArea.rect.width - (int)maskPadding, (int)ScreenshotArea.rect.height - (int)maskPadding);
        }
        catch (Exception exception)
        {
            Debug.Log(exception.Message);
        }
    }

    private void clearScreenshot()
    {
        DestroyImmediate(ImageScreenshot.texture);
        ImageScreenshot.color = Color.clear;
    }

    private void setAction(ScreenAction action)
    {
        screenAction = action;
    }

    /// <summary>
    /// Sends the mapped pointer with a 0.01 duration only when it differs from the last sent point,
    /// and restarts the periodic-move counter either way.
    /// </summary>
    private void sendMouseMove()
    {
        AltVector2 mousePosition = coordinatesInApplication(Input.mousePosition);
        if (!prevMousePosition.Equals(mousePosition))
        {
            AltTesterDesktopController.Instance.OnMoveMouse(mousePosition, 0.01f);
        }
        prevMousePosition = mousePosition;
        frameMoveMouseCounter = 0;
    }

    private void sendTouchMove()
    {
        AltVector2 mousePosition = coordinatesInApplication(Input.mousePosition);
        if (!prevMousePosition.Equals(mousePosition))
        {
            AltTesterDesktopController.Instance.OnMoveTouch(mousePosition);
        }
        prevMousePosition = mousePosition;
        frameMoveMouseCounter = 0;
    }

    /// <summary>
    /// Fits the largest rectangle with the image's aspect into the area, then removes the padding.
    /// Example: area 1000×500 and ratio 0.5625: 500/1000 = 0.5 &lt; 0.5625, so width = 500/0.5625 ≈
    /// 889 and the mask is about 879×490.
    /// </summary>
    private void calculateMaskSize()
    {
        float x = ScreenshotArea.rect.width;
        float y = ScreenshotArea.rect.height;

        if (y / x < heightRatio)
        {
            x = y / heightRatio;
        }
        else
        {
            y = x * heightRatio;
        }
        Mask.sizeDelta = new Vector2(x - maskPadding , y - maskPadding);
    }

    /// <summary>
    /// While the right button is held, moves the image by the pointer's change since the last
    /// frame, scaled by dragSpeed and deltaTime; the first held frame only records the anchor.
    /// </summary>
    private void dragPanel()
    {
        if (Input.GetMouseButton(1))
        {
            if(mousePosition != Vector3.one * -1)
            {
                Vector3 difference = mousePosition - Input.mousePosition;
                Screenshot.rectTransform.position -= difference * dragSpeed * Time.deltaTime;
            }
            mousePosition = Input.mousePosition;
        }
        if (Input.GetMouseButtonUp(1))
        {
            mousePosition = Vector3.one * -1;
        }
    }

    /// <summary>
    /// Grows or shrinks the image by scroll × deltaTime × zoomSpeed, with the height change scaled
    /// by heightRatio to keep the aspect. Once both sides fall below ScreenshotData.Size, it snaps
    /// back to the mask's size and position and sets zoomedOut; only a positive scroll clears that
    /// flag.
    /// </summary>
    private void zoomInOrOut()
    {
        float zoomAmount = Input.mouseScrollDelta.y;
        if(zoomAmount > 0)
        {
            zoomedOut = false;
        }

        float height = Screenshot.rectTransform.rect.height + zoomAmount * Time.deltaTime * zoomSpeed * heightRatio;
        float width = Screenshot.rectTransform.rect.width + zoomAmount * Time.deltaTime * zoomSpeed;

        Screenshot.rectTransform.sizeDelta = new Vector2(width, height);

        if (Screenshot.rectTransform.sizeDelta.x < ScreenshotData.Size.x && Screenshot.rectTransform.sizeDelta.y < ScreenshotData.Size.y)
        {
            Screenshot.rectTransform.sizeDelta = Mask.sizeDelta;
            Screenshot.rectTransform.position = Mask.position;
            zoomedOut = true;
        }
    }

    private void repositionPicture()
    {
        // Repositioning the game screenshot when the corners of the rectangle or out of bounds of the mask

        // First retrieving the corners of the mask and the picture rectangles
        Vector3[] pictureCorners = new Vector3[4];
        // In GetWorldCorners, index 0 is bottom-left and index 2 is top-right.
        Screenshot.rectTransform.GetWorldCorners(pictureCorners);
        Vector3[] maskCorners = new Vector3[4];
        Mask.GetWorldCorners(maskCorners);

        //If the left edge of the picture is inside the mask then move the picture left
        if (pictureCorners[0].x > maskCorners[0].x)
        {
            Screenshot.transform.position += Vector3.left * Math.Abs(pictureCorners[0].x - maskCorners[0].x);
        }

        //If the right edge of the picture is inside the mask then move the picture right
        if (pictureCorners[2].x < maskCorners[2].x)
        {
            Screenshot.transform.position += Vector3.right * Math.Abs(pictureCorners[2].x - maskCorners[2].x);
        }

        //If the bottom edge of the picture is inside the mask then move the picture down
        if (pictureCorners[0].y > maskCorners[0].y)
        {
            Screenshot.transform.position += Vector3.down * Math.Abs(pictureCorners[0].y - maskCorners[0].y);
        }

        //If the top edge of the picture is inside the mask then move the picture up
        if (pictureCorners[2].y < maskCorners[2].y)
        {
            Screenshot.transform.position += Vector3.up * Math.Abs(pictureCorners[2].y - maskCorners[2].y);
        }
    }

    /// <summary>
    /// Returns the image's world corners, bottom-left first and then clockwise.
    /// </summary>
    public Vector3[] GetWorldCorners()
    {
        Vector3[] fourCornersArray = new Vector3[4];
        Screenshot.rectTransform.GetWorldCorners(fourCornersArray);
        return fourCornersArray;
    }

    /// <summary>
    /// Maps a screen point to game coordinates: its offset from the image's bottom-left corner,
    /// divided by the image's on-screen size and multiplied by originalSize. Example: image spans x
    /// 100 to 600, originalSize.x is 1920 and the pointer is at 350, giving (250/500) × 1920 = 960.
    /// For Unreal, y is mirrored against scaleDifference.y.
    /// </summary>
    private AltVector2 coordinatesInApplication(Vector2 coordinates)
    {
        Vector3[] imageCorners = new Vector3[4];
        Screenshot.rectTransform.GetWorldCorners(imageCorners);
        AltVector2 coordinatesResult = new AltVector2(coordinates.x - imageCorners[0].x, coordinates.y - imageCorners[0].y);

        if (isScreenshotZoomableAndPanable())
        {
            float width = imageCorners[2].x + imageCorners[0].x * -1;
            float height = imageCorners[2].y + imageCorners[0].y * -1;
            float localX = coordinates.x + imageCorners[0].x * -1;
            float localY = coordinates.y + imageCorners[0].y * -1;

            // Only this branch checks for a missing texture, and it throws rather than returning a
            // point.
            if (Screenshot.texture == null)
            {
                throw new Exception("Screenshot texture is not available. This might be because of a connection problem and might result in incorrect input actions. Refreshing or reconnecting to the game might solve the problem");
            }
            coordinatesResult.x = (localX / width) * originalSize.x;
            coordinatesResult.y = (localY / height) * originalSize.y;
        }
        else
        {
            coordinatesResult.x = coordinatesResult.x * originalSize.x / (imageCorners[2].x - imageCorners[0].x);
            coordinatesResult.y = coordinatesResult.y * originalSize.y / (imageCorners[2].y - imageCorners[0].y);
        }
        if (AppHolderController.Instance.GameEngine == GameEngine.UNREAL)
        {
            coordinatesResult.y = scaleDifference.y - coordinatesResult.y;
        }
        return coordinatesResult;
    }

    /// <summary>
    /// Drops pending frames on any lost connection, but keeps the last image when the reason is
    /// that AltTester Desktop itself is being destroyed.
    /// </summary>
    private void onConnectionLost(ConnectionLostReason reason)
    {
        screenshotQueue.Clear();
        if (reason != ConnectionLostReason.AltTesterDesktopDestroyed)
        {
            clearScreenshot();
        }
    }

    /// <summary>
    /// Marks the resolution change so the next screenshot refits to the mask, and requests a new
    /// screenshot while connected.
    /// </summary>
    private void onScreenSizeChanged()
    {
        resolutionChanged = true;
        resolution.x = Screen.width;
        resolution.y = Screen.height;
        if (AltTesterDesktopController.IsConnected)
        {
            AltTesterDesktopController.Instance.OnGetScreenshot();
        }
    }
}
