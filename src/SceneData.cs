/*
 * Shared asset holding a count of loaded scenes, zero by default.
 */
using UnityEngine;


[CreateAssetMenu(fileName = "SceneData.asset", menuName = "AltTester Desktop/CreateSceneData", order = 1)]
public class SceneData : ScriptableObject
{
    public int loadedScenesCount;
}
