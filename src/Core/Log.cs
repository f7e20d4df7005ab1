using System;
using System.IO;
using System.Text;

namespace GardaVio.Core;

// Simple append-only diagnostics log under %LOCALAPPDATA%\alvovia\downloader.log.
// Rotates to downloader.log.1 past 2MB. Never throws into the app.
public static class Log
{
    /// <summary>
    /// When a write finds the file above 2MB it is rotated, so at most about 4MB is kept across the
    /// two files.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object _gate = new();
    private static readonly string _path = BuildPath();

    private static string BuildPath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "alvovia");
        // A failure to create the folder is ignored here; later writes then fail silently in
        // Write.
        try { Directory.CreateDirectory(dir); } catch { }
        return Path.Combine(dir, "downloader.log");
    }

    public static string FilePath => _path;

    public static void Info(string msg) => Write("INFO", msg);
    public static void Error(string msg, Exception ex = null) =>
        Write("ERR ", ex == null ? msg : msg + " :: " + Describe(ex));

    // Preserve inner-exception chains so the innermost cause and its stack
    // trace end up in the log.
    private static string Describe(Exception ex)
    {
        var sb = new StringBuilder();
        for (Exception e = ex; e != null; e = e.InnerException)
        {
            if (!ReferenceEquals(e, ex)) sb.Append("\n  --> caused by: ");
            sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            if (!string.IsNullOrEmpty(e.StackTrace))
                sb.Append("\n  ").Append(e.StackTrace.Trim());
        }
        return sb.ToString();
    }

    private static void Write(string level, string msg)
    {
        try
        {
            // The lock keeps rotation and append together so concurrent callers never append to a
            // file that is being moved.
            lock (_gate)
            {
                RotateIfNeeded();
                // Control characters other than newline and tab are escaped
                // as \xNN so they can't garble the log.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {Sanitize(msg)}{Environment.NewLine}";
                File.AppendAllText(_path, line, Encoding.UTF8);
            }
        }
        catch { /* logging must never break the app */ }
    }

    private static string Sanitize(string s)
    {
        // Null and empty messages are returned unchanged.
        if (string.IsNullOrEmpty(s)) return s;
        StringBuilder sb = null;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if ((c < 0x20 && c != '\n' && c != '\t') || c == 0x7f)
            {
                // The builder is created only at the first control character; clean strings are
                // returned without copying.
                sb ??= new StringBuilder(s.Length + 8).Append(s, 0, i);
                sb.Append("\\x").Append(((int)c).ToString("X2"));
            }
            else sb?.Append(c);
        }
        return sb?.ToString() ?? s;
    }

    private static void RotateIfNeeded()
    {
        try
        {
            var fi = new FileInfo(_path);
            if (fi.Exists && fi.Length > MaxBytes)
            {
                var backup = _path + ".1";
                // Only one old generation is kept; the previous .1 file is overwritten.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(_path, backup);
            }
        }
        catch { }
    }
}
