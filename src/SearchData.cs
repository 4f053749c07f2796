/*
 * Shared asset pairing a search selector, By.NAME unless changed, with a search value string.
 */
using AltTester.AltTesterSDK.Driver;
using UnityEngine;

[CreateAssetMenu(fileName = "SearchData.asset", menuName = "AltTester Desktop/CreateSearchData", order = 1)]
public class SearchData : ScriptableObject
{
    public By Selector = By.NAME;
    public string SearchValue = "";
}
