/*
 * Shared asset holding a screenshot size as an AltVector2 from the SDK.
 */
using AltTester.AltTesterSDK.Driver;
using UnityEngine;

[CreateAssetMenu(fileName = "ScreenshotData.asset", menuName= "AltTester Desktop/CreateScreenshotData", order = 1)]
public class ScreenshotData : ScriptableObject
{
    public AltVector2 Size;
}
