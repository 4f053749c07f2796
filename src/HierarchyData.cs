/*
 * Shared asset storing a scroll width as a plain float behind a pass-through property.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "HierarchyData.asset", menuName  = "AltTester Desktop/CreateHierarchyData", order = 1)]
public class HierarchyData : ScriptableObject
{
    float scrollWidth;

    public float ScrollWidth 
    { 
        get => scrollWidth;
        set => scrollWidth = value; 
    }

}
