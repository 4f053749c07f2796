using System;
using UnityEngine;

namespace AdvancedColorPicker
{
/// Enum containing all available color types except alpha
[Flags]
public enum ColorType
{
	RGB_R = 1 << 0x1,
	RGB_G = 1 << 0x2,
	RGB_B = 1 << 0x3,
	HSV_H = 1 << 0x4,
	HSV_S = 1 << 0x5,
	HSV_V = 1 << 0x6,
	HSL_H = 1 << 0x7,
	HSL_S = 1 << 0x8,
	HSL_L = 1 << 0x9
}

/// Enum containing all available color value types including alpha
[Flags]
public enum ColorValueType
{
	Alpha = 1 << 0x0,
	RGB_R = 1 << 0x1,
	RGB_G = 1 << 0x2,
	RGB_B = 1 << 0x3,
	HSV_H = 1 << 0x4,
	HSV_S = 1 << 0x5,
	HSV_V = 1 << 0x6,
	HSL_H = 1 << 0x7,
	HSL_S = 1 << 0x8,
	HSL_L = 1 << 0x9
}
}
