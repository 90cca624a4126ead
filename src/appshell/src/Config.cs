using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// App settings: the app title, the start page, the profile folder, embedded
/// resources, and the Pelsaren server URL stamped onto the EXE.
/// </summary>
internal static class Config
{
    public const string AppName = "CyviRo";
    public const string Page = "/studio-home.html";
    public const string Profile = "Shared";
    public const string DefaultUrl = "http://localhost:5173";

    /// <summary>The Pelsaren server URL appended to this EXE, or the local default if none.</summary>
    public static string ReadStampedUrl()
    {
        try
        {
            using (var fs = new FileStream(Application.ExecutablePath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // At most the last 1024 bytes are read; a shorter file is read whole.
                int tail = (int)Math.Min(1024L, fs.Length);
                fs.Seek(-tail, SeekOrigin.End);
                var buf = new byte[tail];
                int got = 0;
                // Read may return fewer bytes than asked, so loop until full or the stream ends.
                while (got < tail)
                {
                    int n = fs.Read(buf, got, tail - got);
                    if (n <= 0) break;
                    got += n;
                }
                string s = Encoding.ASCII.GetString(buf, 0, got);
                // LastIndexOf makes the latest stamp win if several were appended.
                int i = s.LastIndexOf("BFURL:", StringComparison.Ordinal);
                if (i >= 0)
                {
                    string u = s.Substring(i + 6).Split('\n', '\r', '\0')[0].Trim();
                    if (u.StartsWith("http://") || u.StartsWith("https://"))
                        return u.TrimEnd('/');
                }
            }
        }
        catch { }
        // Reached when no marker, a non-http value or any I/O error.
        return DefaultUrl;
    }

    /// <summary>Bytes of an embedded resource, or null if it isn't there.</summary>
    public static byte[] Resource(string name)
    {
        // The name must match the manifest resource name exactly, including ".dll".
        using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (st == null) return null;
            using (var ms = new MemoryStream())
            {
                st.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
