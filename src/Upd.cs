/*
 * Stages a newer build in the background and swaps it in when the program restarts. CheckOnce
 * reads the latest version and its SHA-256 from the license server, downloads to a temp file,
 * verifies the hash, renames the file to the staged executable and then writes a pending marker
 * with version and hash. HasPending requires both files. ApplyPending writes and starts a batch
 * script that waits for this process to exit, copies the staged file over the running executable,
 * then deletes the staged file, the marker and itself. The static Downloading flag makes a check
 * return early while another is downloading.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

// ---------------- 自动更新 ----------------
public class Upd {
    /// <summary>
    /// All staging files live under this folder, and the batch script runs there.
    /// </summary>
    public static string BaseDir = Path.Combine(Application.StartupPath, "_upd");
    public static string NewExe = Path.Combine(BaseDir, "盘眼_new.exe");
    /// <summary>
    /// Renamed to NewExe only after its hash matches, so NewExe never holds a partial download.
    /// </summary>
    public static string TmpExe = Path.Combine(BaseDir, "盘眼_new.tmp");
    /// <summary>
    /// Holds two lines, the version and then the hash.
    /// </summary>
    public static string PendingFile = Path.Combine(BaseDir, "pending.txt");
    public static bool Downloading = false;
    /// <summary>
    /// Set on every successful version read, even when the version is not newer.
    /// </summary>
    public static string RemoteVer = "";
    public static string LastMsg = "";

    static void EnsureDir() { try { Directory.CreateDirectory(BaseDir); } catch {} }

    public static bool HasPending() {
        try { return File.Exists(PendingFile) && File.Exists(NewExe); } catch { return false; }
    }
    /// <summary>
    /// Returns the trimmed first line, e.g. "1.0.5\nABCD\n" gives 1.0.5; trimming also drops a \r
    /// before the newline.
    /// </summary>
    public static string PendingVer() {
        try {
            if (!File.Exists(PendingFile)) return "";
            string t = File.ReadAllText(PendingFile);
            int nl = t.IndexOf('\n');
            return nl > 0 ? t.Substring(0, nl).Trim() : t.Trim();
        } catch { return ""; }
    }

    /// <summary>
    /// Compares dot-separated parts numerically, treating missing or unparsable parts as 0:
    /// "1.0.10" vs "1.0.4" is newer because 10 &gt; 4, while "1.1" vs "1.1.0" is equal and returns
    /// false.
    /// </summary>
    public static bool IsNewer(string remote, string local) {
        try {
            string[] a = (remote == null ? new string[0] : remote.Split('.'));
            string[] b = (local == null ? new string[0] : local.Split('.'));
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++) {
                int x = 0, y = 0;
                if (i < a.Length) Int32.TryParse(a[i].Trim(), out x);
                if (i < b.Length) Int32.TryParse(b[i].Trim(), out y);
                if (x != y) return x > y;
            }
            return false;
        } catch { return false; }
    }

    /// <summary>
    /// Plain GET; any failure throws, and CheckOnce catches it.
    /// </summary>
    public static string HttpText(string url, int timeoutMs) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "PanYan/" + Lic.Ver;
        using (HttpWebResponse w = (HttpWebResponse)req.GetResponse())
        using (StreamReader r = new StreamReader(w.GetResponseStream(), Encoding.UTF8)) {
            return r.ReadToEnd();
        }
    }
    /// <summary>
    /// Finds a value by text search instead of JSON parsing: it takes the first occurrence of the
    /// quoted key, skips spaces and tabs after the colon, then returns a quoted string up to the
    /// next double quote or a run of digits, dots and minus signs. E.g. {"ver": "1.0.5"} gives
    /// 1.0.5 and {"size":1024} gives 1024; true or null give empty.
    /// </summary>
    public static string Pull(string json, string key) {
        try {
            string head = "\"" + key + "\"";
            int k = json.IndexOf(head);
            if (k < 0) return "";
            int colon = json.IndexOf(':', k + head.Length);
            if (colon < 0) return "";
            int e = colon + 1;
            while (e < json.Length && (json[e] == ' ' || json[e] == '\t')) e++;
            if (e < json.Length && json[e] == '"') {
                int e2 = json.IndexOf('"', e + 1);
                // An unterminated string yields empty.
                return e2 > e ? json.Substring(e + 1, e2 - e - 1) : "";
            }
            int start = e;
            while (e < json.Length && (char.IsDigit(json[e]) || json[e] == '.' || json[e] == '-')) e++;
            return json.Substring(start, e - start);
        } catch { return ""; }
    }

    /// <summary>
    /// Streams in 8 KB chunks into a truncated file; errors propagate to CheckOnce. An empty body
    /// still returns true, and the hash check then rejects it.
    /// </summary>
    public static bool Download(string url, string destPath) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 30000;
        req.ReadWriteTimeout = 30000;
        using (HttpWebResponse w = (HttpWebResponse)req.GetResponse())
        using (Stream s = w.GetResponseStream())
        using (FileStream fs = new FileStream(destPath, FileMode.Create, FileAccess.Write)) {
            byte[] buf = new byte[8192];
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
        }
        return File.Exists(destPath);
    }
    /// <summary>
    /// Same uppercase hex form as Lic.Sha256 but over the file's bytes; it returns empty on
    /// failure, which CheckOnce treats as a mismatch.
    /// </summary>
    public static string FileSha256(string path) {
        try {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                    byte[] h = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("X2"));
                    return sb.ToString();
                }
            }
        } catch { return ""; }
    }

    public static void CheckOnce() {
        if (Downloading) return;
        try {
            // Once an update is staged, no further check runs until it is applied.
            if (HasPending()) return;
            string v = HttpText(Lic.ServerUrl + "/api/version", 8000);
            string remote = Pull(v, "ver");
            string sha = Pull(v, "sha256");
            RemoteVer = remote;
            if (remote.Length == 0 || sha.Length == 0) return;
            if (!IsNewer(remote, Lic.Ver)) return;
            Downloading = true;
            EnsureDir();
            try { if (File.Exists(TmpExe)) File.Delete(TmpExe); } catch {}
            if (!Download(Lic.ServerUrl + "/api/download", TmpExe)) return;
            string actual = FileSha256(TmpExe);
            // Compared case-insensitively so a lowercase hash from the server still matches.
            if (actual.Length == 0 || actual.ToUpper() != sha.ToUpper()) {
                try { File.Delete(TmpExe); } catch {}
                LastMsg = "新版本校验失败，已放弃";
                return;
            }
            // File.Move fails if the target exists, so any older staged file is deleted first.
            try { if (File.Exists(NewExe)) File.Delete(NewExe); } catch {}
            File.Move(TmpExe, NewExe);
            // Written last, so HasPending only ever sees a complete, verified executable.
            File.WriteAllText(PendingFile, remote + "\n" + sha + "\n", Encoding.UTF8);
            LastMsg = "新版本 " + remote + " 已下载，下次启动生效";
            Lic.UpdateTrayTip();
            Lic.NotifyUpd(LastMsg);
        } catch {
        } finally {
            // Runs on every path, including early returns and swallowed errors, which are
            // otherwise not reported.
            Downloading = false;
        }
    }
    public static void CheckAsync() {
        try {
            Thread t = new Thread(new ThreadStart(CheckOnce));
            t.IsBackground = true;
            t.Start();
        } catch {}
    }

    /// <summary>
    /// Only starts the script; it polls every second until this PID is gone, so the caller must
    /// exit for the copy to happen. If the copy fails, the staged file and marker remain and
    /// HasPending stays true.
    /// </summary>
    public static bool ApplyPending() {
        try {
            if (!HasPending()) return false;
            string exe = Application.ExecutablePath;
            string bat = Path.Combine(BaseDir, "apply.bat");
            int myPid = Process.GetCurrentProcess().Id;
            string script =
                "@echo off\r\n" +
                "setlocal\r\n" +
                "set PID=" + myPid + "\r\n" +
                "set EXE=\"" + exe + "\"\r\n" +
                "set NEW=\"" + NewExe + "\"\r\n" +
                ":wait\r\n" +
                "timeout /t 1 /nobreak >nul\r\n" +
                "tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul\r\n" +
                "if not errorlevel 1 goto wait\r\n" +
                "copy /Y %NEW% %EXE% >nul 2>nul\r\n" +
                "if errorlevel 1 goto fail\r\n" +
                "del /Q %NEW% >nul 2>nul\r\n" +
                "del /Q \"" + PendingFile + "\" >nul 2>nul\r\n" +
                "del /Q \"%~f0\" >nul 2>nul\r\n" +
                "exit /b 0\r\n" +
                ":fail\r\n" +
                "del /Q \"%~f0\" >nul 2>nul\r\n" +
                "exit /b 1\r\n";
            Encoding enc = Encoding.Default;
            // Code page 936 is tried so non-ASCII paths in the script match cmd's encoding on
            // systems using that code page; otherwise the system default is used.
            try { enc = Encoding.GetEncoding(936); } catch {}
            File.WriteAllText(bat, script, enc);
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WorkingDirectory = BaseDir;
            Process.Start(psi);
            return true;
        } catch { return false; }
    }
}
