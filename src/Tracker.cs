/*
 * Buffers usage records in memory and posts them as InfluxDB line protocol through
 * NetworkController.PostTracking. Sending depends on two switches set through
 * TrackingStatusChanged: a user status that starts unknown, and a license flag that blocks sending
 * when true. While the status is unknown, records are kept up to a cap and sends wait. Once the
 * status is known, SendTracker either posts the buffer or, when tracking is off, discards it.
 */
using AltTesterDesktop.Networking;
using System;
using System.Collections.Generic;
using System.Net.Http;
using UnityEngine;

public sealed class Tracker
{
    /// <summary>
    /// All state is static, so every access through Instance shares one buffer.
    /// </summary>
    private static Tracker instance = null;
    private static List<TrackerBody> trackers = new List<TrackerBody>();
    private static bool? trackingSendingStatus = null;
    private static bool trackingSendingStatusFromLicenseCapabilities = false;
    private static string instanceId;
    private static string lastSendFailure;
    // Caps the local buffer while the tracking status is still unknown.
    private const int MAX_PENDING_TRACKERS = 500;
    /// <summary>
    /// The first access subscribes to TrackingStatusChanged; status changes before that aren't
    /// received.
    /// </summary>
    public static Tracker Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new Tracker();
                UiEvents.Instance.TrackingStatusChanged += setTrackingSendingStatus;
            }
            return instance;
        }
    }

    /// <summary>
    /// An unknown status counts as disabled.
    /// </summary>
    public bool TrackingEnabled => trackingSendingStatus == true && !trackingSendingStatusFromLicenseCapabilities;

    public void Config(string instanceID)
    {
        Tracker.instanceId = instanceID;
    }

    /// <summary>
    /// A switch moving toward blocking clears the buffer: user status false or license flag true
    /// empties it, while enabling keeps what is buffered.
    /// </summary>
    private static void setTrackingSendingStatus(bool value, bool isFromLicenseCapabilities = false)
    {
        bool clearTrackers = isFromLicenseCapabilities ? value : !value;

        if (isFromLicenseCapabilities)
        {
            trackingSendingStatusFromLicenseCapabilities = value;
        }
        else
        {
            trackingSendingStatus = value;
        }

        if (clearTrackers)
        {
            trackers.Clear();
        }
    }

    /// <summary>
    /// Once the status is known there is no cap, and records added while tracking is off are
    /// dropped at the next send.
    /// </summary>
    public void AddTracker(TrackerCategory category, Details details)
    {
        // While the tracking status is still unknown, buffer only a bounded
        // number of records.
        if (!trackingSendingStatus.HasValue && trackers.Count >= MAX_PENDING_TRACKERS)
        {
            return;
        }

        // Milliseconds since the Unix epoch; serialization later forces these to be strictly
        // increasing.
        long timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        trackers.Add(new TrackerBody(category, Tracker.instanceId, timestamp, details));
    }

    /// <summary>
    /// Makes timestamps strictly increasing in list order, then writes one line per record, e.g.
    /// 1000, 1000, 999 becomes 1000, 1001, 1002. It changes the passed records in place, so a retry
    /// reuses the shifted times.
    /// </summary>
    public string GetTrackersAsInfluxString(List<TrackerBody> trackers)
    {
        string influxString = "";
        for (int i = 1; i < trackers.Count; i++)
        {
            if (trackers[i - 1].Timestamp >= trackers[i].Timestamp)
            {
                trackers[i].Timestamp = trackers[i - 1].Timestamp + 1;
            }
        }

        foreach (TrackerBody tracker in trackers)
        {
            influxString += tracker.ToString() + "\n";
        }

        return influxString;
    }

    /// <summary>
    /// async void, so callers can't await it; a failed post is caught below and leaves the buffer
    /// for the next call.
    /// </summary>
    public async void SendTracker()
    {
        if (trackers.Count > 0)
        {
            // Tracking status has not been received yet (null) — keep the buffered records for the next attempt.
            if (!trackingSendingStatus.HasValue)
            {
                return;
            }

            if (trackingSendingStatus.HasValue && trackingSendingStatus.Value && !trackingSendingStatusFromLicenseCapabilities)
            {
                // Only the records sent go: those added while the request runs wait for the next one.
                int sentCount = trackers.Count;
                using (var httpContent = new StringContent(GetTrackersAsInfluxString(trackers)))
                {
                    try
                    {
                        using (var response = await NetworkController.PostTracking(httpContent))
                        {
                            // Removing only the first sentCount keeps records appended during the
                            // await, and Math.Min covers the buffer being cleared by a status
                            // change in the meantime.
                            trackers.RemoveRange(0, Math.Min(sentCount, trackers.Count));
                            lastSendFailure = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Tracking must never take the application down; the records stay
                        // buffered for the next attempt. Report each distinct failure once.
                        string failure = AltTesterDesktop.Server.AltServerInstaller.IsNoConnection(exception)
                            ? "Couldn't send anonymous usage data - the tracking server is unreachable. Nothing else is affected and it will be retried."
                            : "Couldn't send anonymous usage data. Nothing else is affected and it will be retried.";
                        // A failure reason is logged once, until a send succeeds or the reason
                        // changes.
                        if (failure != lastSendFailure)
                        {
                            lastSendFailure = failure;
                            Debug.LogWarning(failure);
                        }
                    }
                }
            }
            else
            {
                Debug.LogWarning("Tracking is disabled. Clearing trackers to avoid sending old data when tracking is enabled again.");
                trackers.Clear();
            }
        }
    }
}

/// <summary>
/// One line of line protocol: the measurement name and category tag, then instance_id and the
/// details as fields, then the timestamp.
/// </summary>
public class TrackerBody
{
    private string instance_id;
    public long Timestamp;
    private string category;
    private Details details;

    public static readonly string TRACKING_MEASUREMENT_NAME = "AltTesterDesktop2.1.3";

    public TrackerBody(TrackerCategory category, string instanceID, long timestamp, Details details)
    {
        this.category = category.ToString();
        this.details = details;
        this.instance_id = instanceID;
        this.Timestamp = timestamp;
    }

    /**
     * "line_protocol
     * FORMAT <measurement>[,<tag_key>=<tag_value>[,<tag_key>=<tag_value>]] [<field_key>=<field_value>[,<field_key>=<field_value>]] [<timestamp>]"
     */
    public override string ToString()
    {
        // E.g. category X, instance id i, details a=1 and b=x, and timestamp 1000 give
        // <name>,category=X instance_id="i",a=1,b="x" 1000.
        return string.Format("{0},category={1} instance_id=\"{2}\",{3} {4}", TRACKING_MEASUREMENT_NAME, category, instance_id, details.DetailsToString(), Timestamp);
    }
}
