/*
 * One numbered line of the recorded test in the recorder's steps views (the LinePrefab rows that
 * RecorderPanelController pools and fills).
 */
using TMPro;
using UnityEngine;

public class LineController : MonoBehaviour
{
    public TMP_Text LineNumber;
    public TMP_Text Command;
}
