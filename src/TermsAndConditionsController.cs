/*
 * Downloads the terms page, keeps a formatted copy in a text file next to the user's tests, shows
 * it in a TextMeshPro text, and decides whether the stored acceptance still covers the current
 * version. Awake finds the panel and text, sets the file path from settings, subscribes to path
 * changes, schedules a daily recheck and then runs CheckTAC. CheckTAC calls UpdateTAC, which reads
 * the version marker from the page and writes the file when it is missing or the version is not
 * the accepted one. CheckTAC then compares the saved flag and version with the fetched version and
 * shows or hides the panel. formatTermsAndConditions turns the page's main element into
 * TextMeshPro rich-text tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class TermsAndConditionsController : MonoBehaviour
{
    /// <summary>
    /// Static so the static CheckTAC can reach them; they are assigned in Awake, and CheckTAC with
    /// handlePanel true needs the panel set first.
    /// </summary>
    public static CanvasPanelController TermsAndConditionsPanel;
    public static TMP_Text TermsAndConditionsText;
    public static readonly string LINK = AltTesterDesktop.Networking.NetworkController.ALTTESTERDOTCOM + "/terms-and-conditions/";
    private const string TERMS_AND_CONDITIONS_KEY = "TermsAndConditionsAccepted";
    private const string TERMS_AND_CONDITIONS_VERSION = "TermsAndConditionsAcceptedVersion";
    private const string PATH = "TermsAndConditions.txt";
    /// <summary>
    /// Match.Value keeps the whole marker, so the version stored and compared is text such as
    /// "Version:1.2.3", not just the digits.
    /// </summary>
    private const string VERSION_PATTERN = @"Version:([0-9]+).([0-9]+).([0-9]+)";
    private static string filePath;
    private static string currentVersion = "";
    public static bool TermsAndConditionsAccepted = false;
    private Tracker tracker;

    /// <summary>
    /// Defaults to a dot-folder in the user profile; Awake and path changes overwrite it with the
    /// tests folder from settings.
    /// </summary>
    public static string FilePath
    {
        get
        {
            if (filePath == null)
            {
                filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alttester",
                    PATH);
            }

            return filePath;
        }

        set => filePath = value;
    }

    protected async void Awake()
    {
        tracker = Tracker.Instance;
        TermsAndConditionsText = GameObject
            .Find("TermsAndConditionsPanel/Container/Panel/Scroll View/Viewport/Content/Text")
            .GetComponent<TMP_Text>();
        TermsAndConditionsPanel =
            GameObject.Find("TermsAndConditionsPanel").GetComponent<CanvasPanelController>();

        // Both delay and period are 86400 seconds, so the first recheck comes one day after start
        // and then daily; the method is found by name, so renaming it breaks the schedule.
        InvokeRepeating("CheckTACInvokeRepeating", 86400, 86400);

        UiEvents.Instance.AltTesterFilesPathChanged += onTermsAndConditionsPathChanged;

        //We need to put this line after we have put the other listeners for UiEvents because we need to wait the execution of this : Settings.GetPreviousFilesPath();
        FilePath = Path.Combine(AltTesterDesktopController.Instance.SettingsData.TestsPath, PATH);
        await CheckTAC();
    }

    /// <summary>
    /// The old path is captured before it is overwritten; an existing file is moved rather than
    /// downloaded again, and after a successful move no CheckTAC runs, while a failed move or no
    /// old file falls back to CheckTAC.
    /// </summary>
    private async void onTermsAndConditionsPathChanged()
    {
        string previousPath = FilePath;
        string newPath = Path.Combine(AltTesterDesktopController.Instance.SettingsData.TestsPath, PATH);
        FilePath = newPath;
        if (previousPath == newPath)
            return;

        if (File.Exists(previousPath) && !File.Exists(newPath))
        {
            try
            {
                File.Move(previousPath, newPath);
                return;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Could not move \"TermsAndConditions.txt\" to the new path: {e.Message}. It will be recreated instead.");
                await CheckTAC();
                return;
            }
        }

        await CheckTAC();
    }

    /// <summary>
    /// Download and file errors are logged, not rethrown, so acceptance is still evaluated with
    /// whatever version was last read (without the page, the kept copy's); e.g. flag 1 and saved "Version:1.2.3" equal to the fetched
    /// marker hides the panel, and a new marker "Version:1.3.0" shows it again.
    /// </summary>
    public static async Task CheckTAC(bool sendEvent = true, bool handlePanel = true)
    {
        try
        {
            await UpdateTAC();
        }
        catch (UnauthorizedAccessException)
        {
            Debug.LogError($"Access to the path \"{FilePath}\" is denied. Grant write permissions to the folder or change the path in Settings.");
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            // Without the page, the copy kept from an earlier check gives the text and its version.
            if (File.Exists(FilePath))
            {
                string keptTerms = File.ReadAllText(FilePath);
                currentVersion = Regex.Match(keptTerms, VERSION_PATTERN).Value;
                if (TermsAndConditionsText != null)
                    TermsAndConditionsText.text = keptTerms;
            }
        }

        TermsAndConditionsAccepted = ((PlayerPrefs.GetInt(TERMS_AND_CONDITIONS_KEY, 0) == 1) &&
                                      (PlayerPrefs.GetString(TERMS_AND_CONDITIONS_VERSION, "").Equals(currentVersion)));
        if (sendEvent)
        {
            UiEvents.Instance.OnTermsAndConditionsAccepted(TermsAndConditionsAccepted);
        }

        if (!handlePanel)
        {
            return;
        }

        if (TermsAndConditionsAccepted)
        {
            TermsAndConditionsPanel.Hide();
        }
        else
        {
            TermsAndConditionsPanel.Show();
        }
    }

    /// <summary>
    /// Adapter for InvokeRepeating, which can only call a parameterless method by name.
    /// </summary>
    public async void CheckTACInvokeRepeating() { await CheckTAC(); }

    /// <summary>
    /// Saving the flag together with the current version keeps later checks accepted until the
    /// page's version marker changes.
    /// </summary>
    public void AcceptButtonPressed()
    {
        tracker.AddTracker(TrackerCategory.T_AND_C, new Details(new[] { "details=accepted" }));
        tracker.SendTracker();
        TermsAndConditionsAccepted = true;
        UiEvents.Instance.OnTermsAndConditionsAccepted(true);
        SaveTACParamsToRegistry();
        TermsAndConditionsPanel.Hide();
    }

    /// <summary>
    /// The flag is cleared before quitting, so the next launch asks again.
    /// </summary>
    public void CancelButtonPressed()
    {
        tracker.AddTracker(TrackerCategory.T_AND_C, new Details(new[] { "details=declined" }));
        tracker.SendTracker();
        PlayerPrefs.SetInt(TERMS_AND_CONDITIONS_KEY, 0);
        Application.Quit();
    }

    public static void SaveTACParamsToRegistry()
    {
        PlayerPrefs.SetInt(TERMS_AND_CONDITIONS_KEY, 1);
        PlayerPrefs.SetString(TERMS_AND_CONDITIONS_VERSION, currentVersion);
    }

    /// <summary>
    /// Always returns an empty string; the result of the work is left in currentVersion, the file
    /// and the displayed text.
    /// </summary>
    public static async Task<string> UpdateTAC()
    {
        string content;
        using (var httpClientHandler = new HttpClientHandler())
        {
            using (var client = new HttpClient())
            {
                var result = await client.GetAsync(LINK);
                content = await result.Content.ReadAsStringAsync();
            }
        }

        Match matchVersion = Regex.Match(content, VERSION_PATTERN);
        currentVersion = matchVersion.Value;

        // A missing file is always written; an existing file is shown as it is and rewritten only
        // when a marker was found and differs from the accepted version, so until the user accepts
        // a new version every check rewrites it.
        if (!File.Exists(FilePath))
        {
            writeTACToFile(content, FilePath);
        }
        else
        {
            if (TermsAndConditionsText != null)
                TermsAndConditionsText.text = File.ReadAllText(FilePath);
            if (matchVersion.Success && !PlayerPrefs.GetString(TERMS_AND_CONDITIONS_VERSION, "").Equals(currentVersion))
            {
                writeTACToFile(content, FilePath);
            }
        }

        return "";
    }

    private static void writeTACToFile(string webPageTerms, string filePath)
    {
        string termsAndConditions = formatTermsAndConditions(webPageTerms);
        if (TermsAndConditionsText != null)
            TermsAndConditionsText.text = termsAndConditions;
        File.WriteAllText(filePath, termsAndConditions);
    }

    /// <summary>
    /// Keeps only the text from "&lt;main" through "&lt;/main&gt;" (the +7 is the length of
    /// "&lt;/main&gt;"), replaces four HTML entities, then walks tags and text in order, tracking
    /// list depth in indent.
    /// </summary>
    private static string formatTermsAndConditions(string responseString)
    {
        int start = responseString.IndexOf("<main");
        int end = responseString.IndexOf("</main>");
        var responseStringSubstring = responseString
            .Substring(start, end - start + 7)
            .Replace("&nbsp;", "")
            .Replace("&amp;", "&")
            .Replace("&#8211;", "-")
            .Replace("&#8217;", "'");
        var pageSections = separateHTMLToTagsAndText(responseStringSubstring);
        StringBuilder termsAndConditionsString = new StringBuilder();
        int indent = 0;
        // Text runs are copied with trailing whitespace trimmed; a closing tag not listed below
        // falls through to the opening-tag checks, matches none of them and is dropped.
        foreach (var section in pageSections)
        {
            if (!section.StartsWith("<")) // this is text
            {
                termsAndConditionsString.Append(section.TrimEnd());
                continue;
            }

            if (section.StartsWith("</"))
            {
                if (section.StartsWith("</li>"))
                {
                    termsAndConditionsString.Append("</indent>");
                    continue;
                }

                if (section == "</p>")
                {
                    termsAndConditionsString.AppendLine();
                    continue;
                }

                if (section == "</strong>")
                {
                    termsAndConditionsString.Append("</b>");
                    continue;
                }

                if (section == "</h1>")
                {
                    termsAndConditionsString.AppendLine("</b></size>");
                    continue;
                }

                if (section == "</h2>" || section == "</h3>")
                {
                    termsAndConditionsString.AppendLine("</size>");
                    continue;
                }

                if (section == "</div>")
                {
                    termsAndConditionsString.AppendLine();
                    continue;
                }

                if (section == "</em>")
                {
                    termsAndConditionsString.Append("</i>");
                    continue;
                }

                if (section == "</a>")
                {
                    termsAndConditionsString.Append("</link>");
                    continue;
                }

                if (section.StartsWith("</ul"))
                {
                    indent--;
                    continue;
                }
            }

            // Opening tags become TextMeshPro markup or line breaks; any tag not listed adds
            // nothing.
            if (section == "<p>")
            {
                termsAndConditionsString.AppendLine("");
                continue;
            }

            if (section == "<strong>")
            {
                termsAndConditionsString.Append("<b>");
                continue;
            }

            if (section.StartsWith("<h1"))
            {
                termsAndConditionsString.AppendLine();
                termsAndConditionsString.Append("<size=24><b>");
                continue;
            }

            if (section.StartsWith("<h2"))
            {
                termsAndConditionsString.AppendLine();
                termsAndConditionsString.Append("<size=16>");
                continue;
            }

            if (section.StartsWith("<h3"))
            {
                termsAndConditionsString.AppendLine();
                termsAndConditionsString.Append("<size=14>");
                continue;
            }

            if (section.StartsWith("<div"))
            {
                termsAndConditionsString.AppendLine("");
                continue;
            }

            if (section.StartsWith("<em>"))
            {
                termsAndConditionsString.Append("<i>");
                continue;
            }

            // Turns an anchor's href attribute into a TMP link tag, so <a href="x"> becomes
            // <link="x">, with a leading space to separate it from the previous text.
            if (section.StartsWith("<a href"))
            {
                termsAndConditionsString.Append(" " + section.Replace("<a href", "<link"));
                continue;
            }

            if (section.StartsWith("<li>"))
            {
                // Odd depths get a filled bullet and even depths a hollow one; the indent is the
                // depth in percent, e.g. depth 1 gives "<indent=1%>• " on a new line.
                string symbol = indent % 2 == 1 ? "•" : "◦";
                termsAndConditionsString.AppendLine();
                termsAndConditionsString.Append($"<indent={indent}%>{symbol} ");
                continue;
            }

            if (section.StartsWith("<ul"))
            {
                indent++;
                continue;
            }

            // Output stops at the first paragraph whose class starts with d-none; everything after
            // it is dropped.
            if (section.StartsWith("<p class=\"d-none"))
            {
                break;
            }
        }

        return termsAndConditionsString.ToString();
    }

    /// <summary>
    /// Group 1 matches a whole tag and group 2 a run of text, so "&lt;p&gt;Hi&lt;/p&gt;" becomes
    /// ["&lt;p&gt;", "Hi", "&lt;/p&gt;"] in document order.
    /// </summary>
    private static string[] separateHTMLToTagsAndText(string pageSections)
    {
        string pattern = @"(</?[^>]+>)|([^<]+)";
        MatchCollection matches = Regex.Matches(pageSections, pattern);
        List<string> separatedSections = new List<string>();
        foreach (Match match in matches)
        {
            if (!String.IsNullOrEmpty(match.Groups[1].Value))
            {
                separatedSections.Add(match.Groups[1].Value);
            }
            else if (!String.IsNullOrEmpty(match.Groups[2].Value))
            {
                separatedSections.Add(match.Groups[2].Value);
            }
        }

        return separatedSections.ToArray();
    }
}
