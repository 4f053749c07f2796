/*
 * Shared asset holding the AltComponent that is currently selected, for any script that references
 * it.
 */
using AltTester.AltTesterSDK.Driver;
using UnityEngine;

[CreateAssetMenu(fileName = "ElementInfoData.asset", menuName  = "AltTester Desktop/CreateElementInfoData", order = 1)]

public class ElementInfoData : ScriptableObject
{
    public AltComponent SelectedComponent;
}
