/*
 * Debounces an action run as a coroutine on every keystroke: only the last call made within the
 * delay runs the action, once the delay has passed without a newer call.
 */
using System;
using System.Collections;
using UnityEngine;

public static class Debouncer
{
    private static int lastCall;

    public static IEnumerator Debounce(Action action, float delay = 0.3f)
    {
        int call = ++lastCall;
        yield return new WaitForSecondsRealtime(delay);
        if (call == lastCall)
        {
            action();
        }
    }
}
