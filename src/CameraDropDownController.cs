/*
 * Keeps the camera drop-down in step with the cameras the connected app reports. Each
 * AllCamerasChanged event rebuilds the options and selects the first one, a user pick stores the
 * chosen name on the driver controller, and a lost connection empties the list.
 */
using Assets.Scripts;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CameraDropDownController : MonoBehaviour
{
	public TMP_Dropdown         CameraDropDown;
	public TextMeshProUGUI      DropDownLabel;
	public Image                ArrowDown;

	private TextThemeController        textThemeController;
	private ImageThemeColorController  imageThemeColorController;

	protected void Start()
	{
		// The label and arrow come from the first two children, replacing whatever was set on the
		// public fields.
		DropDownLabel = this.gameObject.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
		ArrowDown = this.gameObject.transform.GetChild(1).GetComponent<Image>();
		textThemeController = DropDownLabel.GetComponent<TextThemeController>();
		imageThemeColorController = ArrowDown.GetComponent<ImageThemeColorController>();
		UiEvents.Instance.AllCamerasChanged += setCameras;
		UiEvents.Instance.ConnectionLost += onConnectionLost;
	}

	protected void OnDestroy()
	{
		UiEvents.Instance.AllCamerasChanged -= setCameras;
        UiEvents.Instance.ConnectionLost -= onConnectionLost;
    }

	public void ChangeCamera(int value)
	{
		AltTesterDesktopController.Instance.AltDriverController.SelectedCamera = CameraDropDown.options[value].text;
		AltTesterDesktopController.Instance.OnCameraChanged();
    }

	private void setCameras(List<AltTester.AltTesterSDK.Driver.AltObject> cameras)
	{ 
		CameraDropDown.options.Clear();
		List<string> newCameras = new List<string>();
		foreach (AltTester.AltTesterSDK.Driver.AltObject camera in cameras)
        {
			newCameras.Add(camera.name);
        }
		// With no cameras a placeholder option is shown and the drop-down is greyed and disabled;
		// the placeholder text still becomes the selected camera name below.
		if (cameras.Count == 0 ) 
		{
			newCameras.Add("No Camera Available");
			DropDownLabel.color = Color.grey;
			ArrowDown.color = Color.grey;
			CameraDropDown.enabled = false;
		}
		else
		{
			// Re-applying the theme undoes the grey left by an earlier empty list.
			textThemeController.ThemeChanged();
			imageThemeColorController.ThemeChanged();
			CameraDropDown.enabled = true;
		}
        CameraDropDown.AddOptions(newCameras);
		CameraDropDown.value = 0;
		AltTesterDesktopController.Instance.AltDriverController.SelectedCamera = newCameras[0];
	}

	private void onConnectionLost(ConnectionLostReason reason)
	{
		// Nothing is cleared when the drop is caused by the desktop app itself being destroyed.
		if (reason != ConnectionLostReason.AltTesterDesktopDestroyed)
        {
			CameraDropDown.ClearOptions();
		}
	}
}
