using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace IxnoFen {
// progress reported from worker threads
class SyncSnapshot {
    /// <summary>
    /// Copied as a whole with Clone so that the UI reads a consistent set of values while a worker
    /// keeps updating its own instance.
    /// </summary>
    public SyncPhase Phase;
    public double Overall = 0;            // 0..1 weighted estimate
    public double FileProgress = 0;       // 0..1 for the current file
    public double TotalProgress = 0;      // 0..1 by bytes
    public int FilesDone = 0, FilesTotal = 0;
    public long BytesDone = 0, BytesTotal = 0;
    public double Speed = 0;              // bytes/s
    public bool CanPlay = false;          // game exists and required files are present
    public bool NeedRetry = false;        // failed files remain
    public bool Running = false;
    public bool GameInstalled = false;    // the game client is present in the install folder
    public int Downloaded = 0, Hashed = 0, FailedCount = 0;
    public bool UsedPackage = false;      // package extracted this run
    public int Extracted = 0, LiteRemoved = 0; // package entries written / stale optional content removed after a light install
    /// <summary>
    /// A shallow copy is enough, since all fields are value types or immutable strings.
    /// </summary>
    public SyncSnapshot Clone() { return (SyncSnapshot)MemberwiseClone(); }

    /// <summary>
    /// A key is stored and not translated text, so that a language switch takes effect without the
    /// worker being involved.
    /// </summary>
    public string StatusKey = "st_idle";  // status = L.T(StatusKey) + " " + StatusArg, resolved on the UI thread
    public string StatusArg = "";
    public string CurrentFile = "";
    /// <summary>
    /// -1 means no estimate is available.
    /// </summary>
    public double Eta = -1;
    public string SelfUpdateResult = "";  // "", "cancelled", "failed", "applying"
    public string PackageResult = "";     // "", "resume", "failed", "cancelled", "rejected"
    public long PackageResumeOffset = -1; // >=0: .part left only by an update/package download -> resume at this offset
    public string PackageHttp = "";       // HTTP status of a failed package response (e.g. "404")
    public string ManifestVersion = "";   // version= of the manifest last fetched (failure report context)
}

/// <summary>
/// Shared HTTP settings; every request made with Create carries the same timeouts, user agent and
/// redirect limit.
/// </summary>
static class Net {
    public static string UserAgent { get { return "CallaTo/" + Config.LauncherVersion; } }

    public static HttpWebRequest Create(string url) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        // 30 s for the connect/response and also for each stream read, so a stalled download fails
        // and does not hang forever.
        r.Timeout = Config.TimeoutMs;
        r.ReadWriteTimeout = Config.TimeoutMs;
        r.UserAgent = UserAgent;
        r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        r.KeepAlive = true;
        r.AllowAutoRedirect = true;
        // At most 5 redirects; a longer chain throws.
        r.MaximumAutomaticRedirections = 5;
        return r;
    }

    public static string DownloadString(string url) {
        // A tick-based query parameter gives every fetch a unique URL, so proxies or CDNs cannot
        // serve a stale copy; & or ? is chosen by whether the URL already has a query.
        string u = url + (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        HttpWebRequest req = Create(u);
        req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (StreamReader sr = new StreamReader(s, Encoding.UTF8, true)) {
            return sr.ReadToEnd();
        }
    }
}
}
