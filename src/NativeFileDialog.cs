/*
 * Shows a native single-file open dialog and returns the chosen path, or null on cancel, on
 * failure or on any other platform. On Windows it calls comdlg32's GetOpenFileName through
 * P/Invoke. On macOS it writes an AppleScript to a temporary file and runs it with osascript. The
 * filter extensions feed both routes: as a Win32 filter pair on Windows, and as an AppleScript
 * type list on macOS. Every string placed into the script goes through quoteForAppleScript.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Native file dialog implementation for Windows and macOS.
/// On other platforms, OpenFile returns null.
/// </summary>
public static class NativeFileDialog
{
    /// <summary>
    /// CharSet.Unicode binds the call to the wide-character GetOpenFileNameW. It returns false both
    /// on cancel and on error.
    /// </summary>
    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetOpenFileName([In, Out] OpenFileName ofn);

    /// <summary>
    /// This mirrors the Win32 OPENFILENAME struct in sequential layout. Being a class, it is passed
    /// by reference, and [In, Out] brings the filled fields back after the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class OpenFileName
    {
        /// <summary>
        /// The API checks this field against the marshaled size of the struct.
        /// </summary>
        public int lStructSize = Marshal.SizeOf(typeof(OpenFileName));
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string lpstrFilter;
        public string lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public string lpstrFile;
        /// <summary>
        /// nMaxFile gives the capacity of lpstrFile in characters and matches the MAX_PATH buffer
        /// built in openFileWindows. A longer chosen path makes the call fail, which is returned as
        /// null.
        /// </summary>
        public int nMaxFile = MAX_PATH;
        public string lpstrFileTitle;
        public int nMaxFileTitle = MAX_PATH;
        public string lpstrInitialDir;
        public string lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public string lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int flagsEx;
    }

    /// <summary>
    /// These are the OFN_* option flags and path length used by openFileWindows.
    /// </summary>
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_HIDEREADONLY = 0x00000004;
    private const int OFN_NOCHANGEDIR = 0x00000008;
    private const int MAX_PATH = 260;

    /// <summary>
    /// Determines whether the native file picker is available on the current
    /// platform. Windows uses comdlg32 and macOS uses osascript.
    /// </summary>
    public static bool IsSupported => isWindows() || isMacOS();

    /// <summary>
    /// Opens a native file dialog to select a file.
    /// </summary>
    /// <param name="title">Dialog title</param>
    /// <param name="filterName">Name of the file filter</param>
    /// <param name="filterExtensions">File extensions (e.g. "*.pfx" or "*.der;*.cer")</param>
    /// <param name="initialDirectory">Initial directory to show</param>
    /// <returns>Selected file path or null if canceled</returns>
    public static string OpenFile(string title, string filterName, string filterExtensions,
        string initialDirectory = null)
    {
        // Windows and macOS each have their own route; every other platform returns null.
        if (isWindows())
        {
            return openFileWindows(title, filterName, filterExtensions, initialDirectory);
        }
        else if (isMacOS())
        {
            return openFileMacOS(title, filterExtensions, initialDirectory);
        }

        // Linux fallback - we'll handle this in the calling code
        return null;
    }

    /// <summary>
    /// Both player and editor count, so the dialog also works when running inside the Unity editor.
    /// </summary>
    private static bool isWindows()
    {
        return Application.platform == RuntimePlatform.WindowsPlayer ||
               Application.platform == RuntimePlatform.WindowsEditor;
    }

    private static bool isMacOS()
    {
        return Application.platform == RuntimePlatform.OSXPlayer ||
               Application.platform == RuntimePlatform.OSXEditor;
    }

    private static string openFileWindows(string title, string filterName, string filterExtensions,
        string initialDirectory)
    {
        // Format: "Description\0*.ext;*.ext2\0Description2\0*.ext3;*.ext4\0\0"
        string filter = $"{filterName}\0{filterExtensions}\0All Files (*.*)\0*.*\0\0";

        // lpstrFile is a buffer of MAX_PATH NUL characters that the API overwrites with the chosen
        // path. The given filter shows first, with All Files second.
        OpenFileName ofn = new OpenFileName
        {
            lpstrFilter = filter,
            lpstrFile = new string(new char[MAX_PATH]),
            lpstrFileTitle = new string(new char[MAX_PATH]),
            lpstrTitle = title,
            lpstrInitialDir = initialDirectory,
            Flags =
                OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_HIDEREADONLY |
                OFN_NOCHANGEDIR // OFN_NOCHANGEDIR keeps the working directory unchanged
        };

        // Cancel and error both give false and are not told apart, so either one returns null.
        bool result = GetOpenFileName(ofn);
        if (!result)
        {
            // User canceled or error occurred
            return null;
        }

        // Find the null terminator
        return ofn.lpstrFile.TrimEnd('\0');
    }

    /// <summary>
    /// Opens the native macOS file picker. macOS does not have a comdlg32
    /// equivalent, so AppleScript is used to invoke Finder's file picker
    /// through the native macOS osascript executable.
    /// </summary>
    private static string openFileMacOS(string title, string filterExtensions, string initialDirectory)
    {
        // A GUID in N format (32 hex digits) gives each call its own script file.
        string scriptPath = Path.Combine(
            Path.GetTempPath(),
            $"alttester_open_{Guid.NewGuid():N}.scpt");

        try
        {
            // The finally block deletes the script whether the dialog succeeds, is cancelled or
            // throws, and it swallows any delete failure.
            File.WriteAllText(scriptPath, buildAppleScript(title, filterExtensions, initialDirectory));

            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/osascript",
                    Arguments = $"\"{scriptPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                process.Start();
                // osascript prints the script's return value, the POSIX path, followed by a
                // newline that Trim later removes.
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // A non-zero exit also covers Cancel, which AppleScript reports on stderr with
                // "User canceled". Only other errors are logged, and every non-zero exit returns
                // null.
                if (process.ExitCode != 0)
                {
                    // Closing the dialog with Cancel is not an error.
                    if (!error.Contains("User canceled"))
                    {
                        Debug.LogError($"Could not open the file dialog: {error.Trim()}");
                    }

                    return null;
                }

                output = output.Trim();
                // Empty output is treated the same as cancel.
                return string.IsNullOrEmpty(output) ? null : output;
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Could not open the file dialog: {e.Message}");
            return null;
        }
        finally
        {
            try
            {
                File.Delete(scriptPath);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Builds a script such as: tell application "System Events" / activate / set theFile to choose
    /// file with prompt "Pick" of type {"pfx"} default location POSIX file "/tmp" / end tell /
    /// return POSIX path of theFile.
    /// </summary>
    private static string buildAppleScript(string title, string filterExtensions, string initialDirectory)
    {
        StringBuilder chooseCommand = new StringBuilder("choose file with prompt ");
        chooseCommand.Append(quoteForAppleScript(title));

        string typeList = buildAppleScriptTypeList(filterExtensions);
        if (typeList != null)
        {
            chooseCommand.Append(" of type ").Append(typeList);
        }

        // A default location is added only for an existing directory; otherwise the picker opens
        // at its own default.
        if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
        {
            chooseCommand.Append(" default location POSIX file ").Append(quoteForAppleScript(initialDirectory));
        }

        return string.Join("\n",
            "tell application \"System Events\"",
            "\tactivate",
            $"\tset theFile to {chooseCommand}",
            "end tell",
            "return POSIX path of theFile");
    }

    private static string buildAppleScriptTypeList(string filterExtensions)
    {
        if (string.IsNullOrEmpty(filterExtensions))
        {
            return null;
        }

        // The list is split on ';' or ',' with the stars, dots and spaces stripped. "*.der;*.cer"
        // gives der and cer. "*.*" trims down to "*" and is dropped, so it adds no type filter.
        // Distinct compares case-sensitively.
        var extensions = filterExtensions
            .Split(new[] {';', ','}, StringSplitOptions.RemoveEmptyEntries)
            .Select(extension => extension.Trim().TrimStart('*').TrimStart('.'))
            .Where(extension => !string.IsNullOrEmpty(extension) && extension != "*")
            .Distinct()
            .ToList();

        if (extensions.Count == 0)
        {
            return null;
        }

        // Produces an AppleScript list such as {"der", "cer"}.
        return "{" + string.Join(", ", extensions.Select(quoteForAppleScript)) + "}";
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled
    /// again. Null becomes an empty quoted string.
    /// </summary>
    private static string quoteForAppleScript(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
