/*
 * The news banner above the panels, held by ConnectionController. It polls the vendor's news for
 * the stored product id, shows the message in the banner or hides it, and tells the layout through
 * AltTesterDesktopController.NewsLoaded and UiEvents.NewsStatusUpdated. Work that may be asked for
 * from another thread (RefreshNews) is posted to the main thread that ran Init.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AltTesterDesktop.Networking;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

[Serializable]
public class NewsBannerController
{
    private const int POLL_INTERVAL_MS = 15 * 60 * 1000;

    public static NewsBannerController Instance;

    public GameObject BannerNews;
    public TMP_Text BannerNewsText;

    private SynchronizationContext mainThread;

    public void Init()
    {
        Instance = this;
        mainThread = SynchronizationContext.Current;
        if (BannerNews == null)
        {
            BannerNews = GameObject.Find("NewsBanner");
        }
        if (BannerNewsText == null)
        {
            BannerNewsText = BannerNews.GetComponentInChildren<TMP_Text>();
        }
        BannerNews.SetActive(false);
    }

    public async void StartPolling()
    {
        while (true)
        {
            GetLatestNews();
            await Task.Delay(POLL_INTERVAL_MS);
        }
    }

    /// <summary>The product id changed: fetch its news now.</summary>
    public void RefreshNews()
    {
        if (mainThread == null || SynchronizationContext.Current == mainThread)
        {
            GetLatestNews();
        }
        else
        {
            mainThread.Post(_ => GetLatestNews(), null);
        }
    }

    public async void GetLatestNews()
    {
        string productId = new SubscriptionController().GetProductId();
        string message = "";
        try
        {
            string url = NetworkController.ALTTESTERDOTCOM + "/news?productId=" + Uri.EscapeDataString(productId);
            using (HttpResponseMessage response = await NetworkController.Get(url))
            {
                if (response.IsSuccessStatusCode)
                {
                    message = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["message"] ?? "";
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Couldn't get the latest news: {e.Message}");
        }

        bool loaded = message.Trim().Length > 0;
        BannerNewsText.text = message;
        BannerNews.SetActive(loaded);
        AltTesterDesktopController.Instance.NewsLoaded = loaded;
        UiEvents.Instance.OnNewsStatusUpdated();
    }
}
