/*
 * Shows one component's name and assembly and passes both to the element info controller when the
 * component is selected. Focus on either field is reported to the tracker, labelled by which field
 * it was.
 */
using Assets.Scripts;
using TMPro;
using UnityEngine;

public class ComponentController : MonoBehaviour
{
	public TMP_InputField Name;
	public TMP_InputField AssemblyNameValue;
	
	private Tracker tracker;
	
	private void Start()
	{
		tracker = Tracker.Instance;
		Name.onSelect.AddListener(_ => OnSelect("Component"));
		AssemblyNameValue.onSelect.AddListener(_ => OnSelect("Assembly"));
	}

	public void SelectComponent()
	{
		ElementInfoController.Instance.OnSelectComponent(Name.text, AssemblyNameValue.text);
	}

	private void OnSelect(string selectedInputField)
	{
		tracker.AddTracker(TrackerCategory.INSPECTOR,
		                   new Details(new string[] { "action=input_field_selected",
			                   "details=" + selectedInputField }));
	}
}
