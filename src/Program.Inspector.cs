/*
 * The start, inspector: the header and the main panels (hierarchy, screenshot, element info).
 */
using UnityEngine;

public static partial class Program
{
    private static void buildMainPanels()
    {
        GameObject header = child(new GameObject("CanvasMainPanels"), "Header");
        header.AddComponent<MainHeaderController>();
        child(header, "Versions").AddComponent<VersionsController>();
    }
}
