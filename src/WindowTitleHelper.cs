/*
 * Keeps the visible, titled top-level windows of one process prefixed with a label, polling four
 * times a second until that process exits. Main reads the process id and a Base64 label from its
 * arguments. A background thread replaces the label with each Base64 line from standard input, and
 * the two threads share it under LabelLock. Each window's unprefixed title is remembered so the
 * prefix never stacks on itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static class WindowTitleHelper
{
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int maximumLength);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern bool SetWindowText(IntPtr window, string text);

    /// <summary>
    /// Raw is the window's own title and Applied is the title last wanted, so any title differing
    /// from Applied was set by the window itself.
    /// </summary>
    private sealed class TitleState
    {
        public string Raw = string.Empty;
        public string Applied = string.Empty;
    }

    private static readonly object LabelLock = new object();
    private static string label = string.Empty;

    private static int Main(string[] args)
    {
        int browserPid;
        // Returns 2 when there are fewer than two arguments or the first is not an integer; extra
        // arguments are ignored.
        if (args.Length < 2 || !int.TryParse(args[0], out browserPid)) return 2;
        label = Decode(args[1]);
        Dictionary<IntPtr, TitleState> titles = new Dictionary<IntPtr, TitleState>();
        Thread reader = new Thread(ReadLabels);
        reader.IsBackground = true;
        reader.Start();
        while (IsRunning(browserPid))
        {
            string currentLabel;
            lock (LabelLock) { currentLabel = label; }
            HashSet<IntPtr> seen = new HashSet<IntPtr>();
            EnumWindows(delegate (IntPtr window, IntPtr ignored)
            {
                uint processId;
                GetWindowThreadProcessId(window, out processId);
                if ((int)processId != browserPid) return true;
                // Seen even while hidden or untitled, so a window shown again keeps its base title
                // instead of taking its prefixed title for a new one.
                seen.Add(window);
                if (!IsWindowVisible(window)) return true;
                StringBuilder current = new StringBuilder(2048);
                if (GetWindowText(window, current, current.Capacity) <= 0) return true;
                string actual = current.ToString();
                TitleState state;
                if (!titles.TryGetValue(window, out state))
                {
                    state = new TitleState();
                    titles[window] = state;
                }
                // With label "A", a window titled "Home" becomes "【A】 Home" and Raw stays "Home"
                // on later polls; if the page changes the title to "News", Raw becomes "News".
                if (!string.Equals(actual, state.Applied, StringComparison.Ordinal)) state.Raw = actual;
                // A blank label, including one that failed to decode, restores the raw title.
                string wanted = string.IsNullOrWhiteSpace(currentLabel) ? state.Raw : "【" + currentLabel.Trim() + "】 " + state.Raw;
                if (!string.Equals(actual, wanted, StringComparison.Ordinal)) SetWindowText(window, wanted);
                state.Applied = wanted;
                return true;
            }, IntPtr.Zero);
            List<IntPtr> gone = new List<IntPtr>();
            // Handles missing from this pass are dropped, so a reused handle starts with a fresh
            // state.
            foreach (IntPtr handle in titles.Keys) if (!seen.Contains(handle)) gone.Add(handle);
            foreach (IntPtr handle in gone) titles.Remove(handle);
            Thread.Sleep(250);
        }
        return 0;
    }

    private static void ReadLabels()
    {
        string encoded;
        // At end of input the last label stays in effect until the browser exits.
        while ((encoded = Console.ReadLine()) != null)
        {
            string decoded = Decode(encoded);
            lock (LabelLock) { label = decoded; }
        }
    }

    private static string Decode(string value)
    {
        // Invalid Base64 yields an empty label, which removes the prefix.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        catch { return string.Empty; }
    }

    private static bool IsRunning(int processId)
    {
        // Disposed at once, as this runs four times a second for as long as the browser does.
        try { using (Process process = Process.GetProcessById(processId)) return !process.HasExited; }
        catch { return false; }
    }
}
