/*
 * Shared asset holding log text in a StringBuilder that starts empty.
 */
using System.Text;
using UnityEngine;


[CreateAssetMenu(fileName = "LogsData.asset", menuName = "AltTester Desktop/CreateLogsData", order = 1)]
public class LogsData : ScriptableObject
{
    public StringBuilder LogText = new StringBuilder();
}
