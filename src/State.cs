/*
 * Declares four plain enums for theme, server verification, game engine and license tier, each
 * numbered from zero.
 */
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
    Failed
}

public enum GameEngine
{
    UNKNOWN,
    UNITY,
    UNREAL,
    ALL
}

public enum LicenseType
{
    NONE,
    FREEMIUM,
    PREMIUM,
    PROFESSIONAL,
    ENTERPRISE
}
