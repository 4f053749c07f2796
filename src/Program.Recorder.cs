/*
 * The start, recorder: the recorder panel and its step list.
 */
using UnityEngine;

public static partial class Program
{
    private static void buildRecorder()
    {
    }
}
