/*
 * Binds one scene name to a UI toggle: sets its label, changes its state silently, and forwards
 * user changes as a scene-toggle event.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SceneToggleController : MonoBehaviour
{
    public string SceneName;
    public TMP_Text ToggleText;
    public Toggle Toggle;

    public void Init(string sceneName)
    {
        SceneName = sceneName;
        ToggleText.text = sceneName;
    }

    public void SetToggleValue(bool value)
    {
        Toggle.SetIsOnWithoutNotify(value);
    }

    public void OnValueChanged(bool value)
    {
        UiEvents.Instance.OnSceneToggleChanged(SceneName, value);
    }
}
