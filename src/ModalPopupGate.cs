/*
 * Lets one center modal panel be shown at a time. Show displays a request at once when no live
 * panel is current, queues it behind a current panel of equal or higher priority, or hides and
 * requeues the current panel when the newcomer's priority is strictly higher. Release drops a
 * panel's pending requests and, if that panel was current, displays the next usable queued one.
 * The queue only advances there, or when Show finds the current panel destroyed or inactive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Central serialization point for center modals. The queue is global by design:
// it prevents overlapping popups.
public static class ModalPopupGate
{
    public const int DEFAULT_PRIORITY = 0;
    public const int BLOCKING_PRIORITY = 10;

    private sealed class Request
    {
        public CanvasPanelController Panel;
        public Action Show;
        public int Priority;
    }

    private static readonly List<Request> queue = new List<Request>();
    private static Request current;

    public static void Show(CanvasPanelController panel, Action show, int priority = DEFAULT_PRIORITY)
    {
        if (panel == null || show == null) return;

        var request = new Request { Panel = panel, Show = show, Priority = priority };
        // A panel that asks again while it is current is redisplayed rather than queued behind
        // itself.
        if (current == null || current.Panel == null || current.Panel == panel ||
            current.Panel.gameObject == null || !current.Panel.gameObject.activeInHierarchy)
        {
            // If the previous owner is gone, this stale panel must not block the
            // replacement popup.
            Display(request);
        }
        else if (priority <= current.Priority)
        {
            Enqueue(request);
        }
        else
        {
            var interrupted = current;
            interrupted.Panel.Hide();
            // The interrupted panel goes back in the queue at its own priority, so it returns once
            // the higher one is released.
            Enqueue(interrupted);
            Display(request);
        }
    }

    public static void Release(CanvasPanelController panel)
    {
        if (panel == null) return;

        queue.RemoveAll(request => request.Panel == panel);
        if (current == null || current.Panel != panel) return;

        current = null;
        while (queue.Count > 0)
        {
            var next = queue[0];
            queue.RemoveAt(0);
            if (next.Panel == null || next.Show == null) continue;
            Display(next);
            return;
        }
    }

    private static void Display(Request request)
    {
        current = request;
        request.Show();
    }

    private static void Enqueue(Request request)
    {
        // A panel holds at most one queued request, so asking again replaces the older request and
        // its place.
        queue.RemoveAll(queued => queued.Panel == request.Panel);

        // Higher priorities are serviced first. Ties retain registration order.
        var index = queue.FindIndex(queued => queued.Priority < request.Priority);
        // E.g. with queued priorities [10, 0, 0] and a new 0, no entry is lower, so FindIndex
        // gives -1 and the request goes last.
        if (index < 0) queue.Add(request);
        else queue.Insert(index, request);
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void resetOnLoad()
    {
        queue.Clear();
        current = null;
    }
}
