/*
 * Puts the product name and Application.version into the TMP input field on this GameObject at
 * Start, after Awake has cached the field.
 */
using TMPro;
using UnityEngine;

public class SetAltTesterDesktopVersion : MonoBehaviour
{
    private TMP_InputField versionInputFieldText;

    protected void Awake()
    {
        versionInputFieldText = GetComponent<TMP_InputField>();
    }

    protected void Start()
    {
        versionInputFieldText.text = "AltTester® Desktop v." + Application.version;
    }
}
