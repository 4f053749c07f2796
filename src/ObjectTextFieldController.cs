/*
 * Records a text assertion when the user clicks the object's text field during recording. A click
 * does nothing unless recording is active, the inspected object has text, and the last game engine
 * received is not Unreal. For other engines it picks a known text component from the inspected
 * object's components and records a component property check on its "text"; if none matches, it
 * records a visual element text check instead. The engine comes from the GameEngineReceived event
 * and keeps the enum's default until that event fires.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class ObjectTextFieldController : MonoBehaviour, IPointerClickHandler
{
    public TMP_InputField TextInputField;
    GameEngine gameEngine;

    public void Awake()
    {
        UiEvents.Instance.GameEngineReceived += onGameEngineReceived;
    }

    public void OnDestroy()
    {
        UiEvents.Instance.GameEngineReceived -= onGameEngineReceived;
    }
    public void OnPointerClick(PointerEventData eventData)
    {
        if (!RecorderController.Instance.IsRecording)
        {
            return;
        }

        if (!ElementInfoController.Instance.HasText)
        {
            return;
        }
        if (gameEngine == GameEngine.UNREAL)
        {
            return;
        }
        else
        {
            registerAssertTextUnity();
            return;
        }
    }

    private void registerAssertTextUnreal()
    {
        // The asserted value is whatever the field currently shows, not a fresh read from the
        // object.
        var textToAssert = TextInputField.text;
        foreach (var altComponent in ElementInfoController.Instance.Components)
        {
            if (altComponent.componentName.Contains("TextBlock"))
            {
                var textBlockComp = altComponent;
                // Removes the " (Self)" suffix in place on the component taken from the shared
                // component list.
                textBlockComp.componentName = textBlockComp.componentName.Replace(" (Self)", "");
                RecorderController.Instance.Register(new GetComponentProperty(new GetPropertyInfoCommandParams { AltComponent = textBlockComp, PropertyPath = "Text", Value = textToAssert }));
                break;
            }
        }
    }

    private void registerAssertTextUnity()
    {
        // The expected value is the field's current content.
        var textToAssert = TextInputField.text;

        AltTester.AltTesterSDK.Driver.AltComponent textComp = null;
        bool isTextComponent = false;

        foreach (var altComponent in ElementInfoController.Instance.Components)
        {
            // Matching is by exact type name; the loop does not stop, so when several match, the
            // last one in the list is used. For example, with Text followed by TextMeshProUGUI,
            // TextMeshProUGUI is recorded.
            if (altComponent.componentName ==  "UnityEngine.UI.Text" ||
                altComponent.componentName == "UnityEngine.UI.InputField" ||
                altComponent.componentName == "TMPro.TMP_Text"  ||
                altComponent.componentName == "TMPro.TMP_InputField" ||
                altComponent.componentName == "TMPro.TextMeshProUGUI")
            {
                textComp = altComponent;
                isTextComponent = true;
            }
        }

        if (isTextComponent)
        {
            RecorderController.Instance.Register(new GetComponentProperty(new GetPropertyInfoCommandParams { AltComponent = textComp, PropertyPath = "text", Value = textToAssert }));
        }
        else
        {
            // Used when no listed text component matched, recording the text check on a visual
            // element instead.
            RecorderController.Instance.Register(new GetVisualElementProperty("text", textToAssert));
        }
    }

    private void onGameEngineReceived(GameEngine gameEngine)
    {
        this.gameEngine = gameEngine;
    }
}
