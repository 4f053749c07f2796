using UnityEngine;

public enum UITheme
{
    Dark,
    Light
}

public enum ServerVerificationStatus
{
    Unknown,
    Verified,
    Unverified
}
