/*
 * Each time this object is enabled, it shows the first child page whose name contains the guide's
 * SelectedPlatform, and it hides that page when disabled.
 */
using AltTester.AltTesterSDK.Driver;
using System.Collections.Generic;
using UnityEngine;

public class ChoosePlatformController : MonoBehaviour
{
    List<GameObject> platformSteps = new List<GameObject>();

    private GameObject step;

    GettingStartedController gettingStartedController;
    private void Awake()
    {
        // GameObject.Find only sees active objects, so PanelGettingStarted must be active when
        // Awake runs.
        gettingStartedController = GameObject.Find("PanelGettingStarted").GetComponent<GettingStartedController>();
        for (int i = 0; i < this.transform.childCount; i++)
        {
            platformSteps.Add(this.transform.GetChild(i).gameObject);
        }
    }

    private void OnEnable()
    {
        foreach (GameObject obj in platformSteps)
        {
            if (obj.name.Contains(gettingStartedController.SelectedPlatform))
            {
                this.step = obj;
                obj.SetActive(true);
                break;
            }
        }
    }

    private void OnDisable()
    {
        this.step.SetActive(false);
    }

}
