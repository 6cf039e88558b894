/*
 * Keeps the program's license status in static fields shared by the UI and background threads.
 * Boot hashes a machine id from the registry machine GUID, the C: volume serial and the CPU
 * identifier, and loads the last status from a cache file beside the executable. It then reports
 * to the license server on a background thread. Each reply goes through Apply, which merges State,
 * Kind, Expire and DaysLeft, recomputes Locked, rewrites the cache and refreshes the tray tooltip.
 * Deny, CheckWarn and the text helpers read this shared state to refuse features, show a
 * once-a-day reminder form and label the status.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

public class Lic {
    /// <summary>
    /// OpenForm places the form against this window, and NotifyUpd marshals onto its thread; while
    /// it is null, the form opens at its default position and the balloon is shown from the calling
    /// thread.
    /// </summary>
    public static Form MainWin;

    /// <summary>
    /// Only the volume serial number is used; the two name buffers are required by the API.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer,
        int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength,
        out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

    /// <summary>
    /// The Global* and clipboard functions below serve RawCopy, which hands a movable memory block
    /// to the clipboard.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool GlobalUnlock(IntPtr hMem);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);
    [DllImport("user32.dll", SetLastError=true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);
    [DllImport("user32.dll", SetLastError=true)]
    private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError=true)]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
    [DllImport("user32.dll", SetLastError=true)]
    private static extern bool CloseClipboard();

    public static string ServerUrl = "http://license-server.example";
    public static string Ver = "1.0.4";
    public static string BuyContact = "购买 / 续费请联系微信：______（待填）";

    /// <summary>
    /// Uppercase SHA-256 hex set by Boot; it stays empty until Boot runs, so anything sent earlier
    /// carries an empty id.
    /// </summary>
    public static string Mid = "";
    public static string Short = "";
    /// <summary>
    /// Holds "trial", "paid", "expired" or "blocked" from the server or cache; "unknown" means
    /// neither has supplied a value yet, and CheckWarn skips the reminder in that case.
    /// </summary>
    public static string State = "unknown";
    public static string Kind = "";
    /// <summary>
    /// Taken by OpenForm as the height of the main window's bar when it places the form below it.
    /// </summary>
    public static int BarHNow = 35;
    public static string Expire = "";
    public static int DaysLeft = 0;
    /// <summary>
    /// True only while State is expired or blocked, as recomputed by Apply and LoadCache; Activate
    /// clears it on success.
    /// </summary>
    public static bool Locked = false;
    /// <summary>
    /// Day (yyyy-MM-dd) on which the reminder was last shown; it is persisted in the cache so the
    /// reminder appears at most once per day across restarts.
    /// </summary>
    public static string warnDay = "";
    /// <summary>
    /// Last network error text from Report; cleared after a successful report.
    /// </summary>
    public static string Msg = "";
    public static NotifyIcon Tray = null;
    /// <summary>
    /// Counts BeatTick calls; every 200th call sends a heartbeat.
    /// </summary>
    private static int beatCount = 0;
    private static DateTime startAt = DateTime.Now;

    public static string CachePath() {
        return Path.Combine(Application.StartupPath, "盘眼.lic");
    }

    /// <summary>
    /// Returns the 64-character uppercase hex digest of the UTF-8 bytes; null is hashed as empty
    /// text, and any failure yields an empty string.
    /// </summary>
    public static string Sha256(string s) {
        try {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s == null ? "" : s));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("X2"));
                return sb.ToString();
            }
        } catch { return ""; }
    }

    /// <summary>
    /// The separators keep the three fields in fixed positions, so a part that cannot be read
    /// changes the id instead of shifting another field into its place; the id stays stable as long
    /// as the three inputs do.
    /// </summary>
    public static string MakeMid() {
        string mg = "";
        try {
            using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                if (rk != null) { object v = rk.GetValue("MachineGuid"); if (v != null) mg = v.ToString(); }
            }
        } catch {}
        string vs = "";
        try {
            uint serial, maxLen, flags;
            StringBuilder a = new StringBuilder(256), b = new StringBuilder(256);
            // X8 pads the serial to eight hex digits, e.g. 0x1A2B becomes 00001A2B.
            if (GetVolumeInformation("C:\\", a, 256, out serial, out maxLen, out flags, b, 256))
                vs = serial.ToString("X8");
        } catch {}
        string cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        if (cpu == null) cpu = "";
        return Sha256(mg + "|" + vs + "|" + cpu);
    }

    /// <summary>
    /// Does not catch anything, so timeouts (8 s) and HTTP error statuses reach Report and Activate
    /// as exceptions; it returns the raw response text.
    /// </summary>
    public static string PostJson(string url, string body) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.ContentType = "application/json";
        req.UserAgent = "PanYan/" + Ver;
        req.Timeout = 8000;
        req.ReadWriteTimeout = 8000;
        byte[] buf = Encoding.UTF8.GetBytes(body);
        // Set from the encoded byte count, not the character count, since non-ASCII characters
        // take several UTF-8 bytes.
        req.ContentLength = buf.Length;
        using (Stream s = req.GetRequestStream()) s.Write(buf, 0, buf.Length);
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
            return r.ReadToEnd();
        }
    }

    /// <summary>
    /// Returns null on malformed input, so callers only need a null test.
    /// </summary>
    public static Dictionary<string, object> J(string s) {
        try {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            return ser.Deserialize<Dictionary<string, object>>(s);
        } catch { return null; }
    }
    /// <summary>
    /// A missing key or a JSON null both give "", and any other value becomes its ToString text, so
    /// numbers come back as text.
    /// </summary>
    public static string S(Dictionary<string, object> d, string k) {
        if (d == null || !d.ContainsKey(k) || d[k] == null) return "";
        return d[k].ToString();
    }
    /// <summary>
    /// Parses the value's text, so a non-integer such as 2.5 or a boolean gives 0, the same as a
    /// missing key.
    /// </summary>
    public static int I(Dictionary<string, object> d, string k) {
        if (d == null || !d.ContainsKey(k) || d[k] == null) return 0;
        int v;
        if (Int32.TryParse(d[k].ToString(), out v)) return v;
        return 0;
    }
    /// <summary>
    /// Empty fields keep their earlier values so a partial reply does not wipe known state, but
    /// DaysLeft is always overwritten and becomes 0 when absent. Invalid JSON changes nothing and
    /// skips the cache write.
    /// </summary>
    public static void Apply(string json) {
        Dictionary<string, object> d = J(json);
        if (d == null) return;
        string lic = S(d, "lic");
        if (lic != "") State = lic;
        string kind = S(d, "kind");
        if (kind != "") Kind = kind;
        string expire = S(d, "expire");
        if (expire != "") Expire = expire;
        DaysLeft = I(d, "days_left");
        Locked = (State == "expired" || State == "blocked");
        SaveCache();
        UpdateTrayTip();
    }
    /// <summary>
    /// Writes the keys LoadCache reads plus mid and ts, which LoadCache ignores; write errors are
    /// swallowed and the in-memory state stays as it is for this run.
    /// </summary>
    public static void SaveCache() {
        try {
            string j = "{\"mid\":\"" + Mid + "\",\"state\":\"" + State + "\",\"kind\":\"" + Kind + "\","
                + "\"expire\":\"" + Expire + "\",\"days_left\":" + DaysLeft + ",\"ts\":\""
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"warn\":\"" + warnDay + "\"}";
            File.WriteAllText(CachePath(), j, Encoding.UTF8);
        } catch {}
    }
    /// <summary>
    /// Unlike Apply, this replaces expire, kind, days_left and warn even with empty values; only
    /// state keeps its current value when missing. A missing or unparsable file leaves State at
    /// "unknown".
    /// </summary>
    public static void LoadCache() {
        try {
            if (!File.Exists(CachePath())) return;
            string t = File.ReadAllText(CachePath(), Encoding.UTF8);
            Dictionary<string, object> d = J(t);
            if (d == null) return;
            string st = S(d, "state"); if (st != "") State = st;
            Expire = S(d, "expire");
            Kind = S(d, "kind");
            DaysLeft = I(d, "days_left");
            warnDay = S(d, "warn");
            Locked = (State == "expired" || State == "blocked");
        } catch {}
    }
    /// <summary>
    /// Runs synchronously and blocks for the whole request; the reply is applied as a license
    /// update, so every event refreshes status. On failure the state is left as it was and only Msg
    /// and the tooltip change.
    /// </summary>
    public static void Report(string evt, int minutes) {
        try {
            string body = "{\"mid\":\"" + Mid + "\",\"ver\":\"" + Ver + "\",\"event\":\"" + evt + "\",\"minutes\":" + minutes + "}";
            string r = PostJson(ServerUrl + "/api/report", body);
            Apply(r);
            Msg = "";
        } catch (Exception e) {
            Msg = e.Message;
            UpdateTrayTip();
        }
    }
    /// <summary>
    /// Order matters: Mid must exist before any report, and the cache is loaded before the tooltip
    /// and warning timer so they show the last known status while the network call is pending.
    /// ArmWarn creates a Windows Forms timer, which ticks on the thread that created it.
    /// </summary>
    public static void Boot() {
        try {
            startAt = DateTime.Now;
            Mid = MakeMid();
            // For example, the first eight hex characters of the hash form the short id.
            Short = Mid.Length >= 8 ? Mid.Substring(0, 8) : Mid;
            LoadCache();
            UpdateTrayTip();
            ArmWarn();
            Thread t = new Thread(delegate() { Report("start", 0); });
            t.IsBackground = true;
            t.Start();
            Thread u = new Thread(delegate() { Thread.Sleep(10000); Upd.CheckOnce(); });
            u.IsBackground = true;
            u.Start();
        } catch {}
    }
    /// <summary>
    /// The heartbeat interval depends on how often the caller ticks; e.g. one tick every 3 seconds
    /// gives a report about every 10 minutes.
    /// </summary>
    public static void BeatTick() {
        beatCount++;
        if (beatCount < 200) return;
        beatCount = 0;
        try {
            Thread t = new Thread(delegate() { Report("beat", 0); });
            t.IsBackground = true;
            t.Start();
        } catch {}
    }
    /// <summary>
    /// Runs on the calling thread, so closing can wait for the request timeouts.
    /// </summary>
    public static void Shutdown() {
        try { Report("exit", RunMinutes()); } catch {}
    }
    /// <summary>
    /// Clamped to 0..1440 and truncated: 90.7 minutes gives 90, 2000 gives 1440, and a clock set
    /// backwards gives 0.
    /// </summary>
    public static int RunMinutes() {
        try {
            TimeSpan ts = DateTime.Now - startAt;
            double m = ts.TotalMinutes;
            if (m < 0) return 0;
            if (m > 1440) return 1440;
            return (int)m;
        } catch { return 0; }
    }

    /// <summary>
    /// Returns "OK" on success, otherwise text for the user: the server's msg, a generic failure
    /// text, or the exception message. On success only State and Expire are taken from the reply,
    /// Kind and DaysLeft keep their old values, and Locked is cleared whatever state came back.
    /// </summary>
    public static string Activate(string code) {
        try {
            // Double quotes are removed from the code so it cannot end the JSON string early.
            string body = "{\"mid\":\"" + Mid + "\",\"code\":\"" + code.Replace("\"", "") + "\"}";
            string r = PostJson(ServerUrl + "/api/activate", body);
            Dictionary<string, object> d = J(r);
            if (d == null) return "服务器返回异常，请稍后再试";
            // The reply's ok value must parse as the integer 1; a JSON true reads as 0 here.
            if (I(d, "ok") != 1) {
                string m = S(d, "msg");
                return m == "" ? "激活失败" : m;
            }
            string lic = S(d, "lic");
            if (lic != "") State = lic;
            string expire = S(d, "expire");
            if (expire != "") Expire = expire;
            Locked = false;
            SaveCache();
            UpdateTrayTip();
            return "OK";
        } catch (Exception ex) {
            return "网络错误：" + ex.Message;
        }
    }

    /// <summary>
    /// 0x0042 is GMEM_MOVEABLE|GMEM_ZEROINIT and format 13 is CF_UNICODETEXT. The size is
    /// (length+1)*2 bytes for UTF-16 plus a terminator, e.g. "abc" needs 8 bytes. Once
    /// SetClipboardData succeeds the clipboard owns the block, so it is freed only on failure.
    /// </summary>
    public static bool RawCopy(string s) {
        try {
            IntPtr h = GlobalAlloc(0x0042, (UIntPtr)((ulong)((s.Length + 1) * 2)));
            if (h == IntPtr.Zero) return false;
            IntPtr p = GlobalLock(h);
            if (p == IntPtr.Zero) { GlobalFree(h); return false; }
            byte[] data = Encoding.Unicode.GetBytes(s + "\0");
            Marshal.Copy(data, 0, p, data.Length);
            GlobalUnlock(h);
            if (!OpenClipboard(IntPtr.Zero)) { GlobalFree(h); return false; }
            EmptyClipboard();
            bool ok = (SetClipboardData(13, h) != IntPtr.Zero);
            CloseClipboard();
            if (!ok) GlobalFree(h);
            return ok;
        } catch { return false; }
    }

    // ---------------- 授权界面 / 角落澄清气泡 ----------------

    public static void OpenForm() {
        // Centers the form 8 px below the bar: for a bar at (100,0), 800 wide, and a 400-wide
        // form, x = 100+200 = 300 and y = 0+35+8 = 43. If it would pass the working area's bottom
        // it flips above the window, and if that is above the top it is pinned near the bottom; x
        // is then clamped into the area.
        try {
            LicForm f = new LicForm();
            f.StartPosition = FormStartPosition.Manual;
            if (MainWin != null && MainWin.IsHandleCreated) {
                Point bar = MainWin.PointToScreen(new Point(0, 0));
                int barW = MainWin.ClientSize.Width;
                int barH = BarHNow;
                int x = bar.X + (barW - f.Width) / 2;
                int y = bar.Y + barH + 8;
                Rectangle wa = Screen.FromControl(MainWin).WorkingArea;
                if (y + f.Height > wa.Bottom - 4) y = bar.Y - f.Height - 8;
                if (y < wa.Top + 4) y = wa.Bottom - f.Height - 8;
                if (x + f.Width > wa.Right - 4) x = wa.Right - f.Width - 8;
                if (x < wa.Left + 4) x = wa.Left + 8;
                f.Location = new Point(x, y);
            }
            f.Show();
        } catch {}
    }

    /// <summary>
    /// Returns true, meaning the caller should refuse the feature named by what, only while locked,
    /// and shows a 4-second tray balloon naming it.
    /// </summary>
    public static bool Deny(string what) {
        if (!Locked) return false;
        try {
            if (Tray != null) Tray.ShowBalloonTip(4000, "盘眼 · 授权提示", "试用已到期，" + what + " 已锁定。托盘右键「授权信息」输入激活码即可解锁。", ToolTipIcon.Warning);
        } catch {}
        return true;
    }

    /// <summary>
    /// Expired or blocked always warns; paid warns with 1 to 5 days left and trial with 1 or 2.
    /// DaysLeft of 0 does not count for either. Nothing warns twice on the same day.
    /// </summary>
    public static bool NeedWarn() {
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        if (warnDay == today) return false;
        if (State == "expired" || State == "blocked") return true;
        if (State == "paid" && DaysLeft > 0 && DaysLeft <= 5) return true;
        if (State == "trial" && DaysLeft > 0 && DaysLeft <= 2) return true;
        return false;
    }

    /// <summary>
    /// The day is recorded and saved before the form opens, so the reminder is not repeated even if
    /// opening fails.
    /// </summary>
    public static void CheckWarn() {
        try {
            if (State == "unknown") return;
            if (!NeedWarn()) return;
            warnDay = DateTime.Now.ToString("yyyy-MM-dd");
            SaveCache();
            OpenForm();
        } catch {}
    }

    /// <summary>
    /// One-shot: the timer stops and disposes itself on the first tick, 5 seconds after Boot, so
    /// CheckWarn runs once per start with whatever status is known by then.
    /// </summary>
    public static void ArmWarn() {
        try {
            System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
            tm.Interval = 5000;
            tm.Tick += delegate(object s, EventArgs e) {
                tm.Stop(); tm.Dispose();
                CheckWarn();
            };
            tm.Start();
        } catch {}
    }

    /// <summary>
    /// Cut to 63 characters because NotifyIcon.Text rejects longer text in .NET Framework.
    /// </summary>
    public static void UpdateTrayTip() {
        try {
            if (Tray == null) return;
            string t = "盘眼 · 一眼看盘";
            if (State == "trial") t += "  试用剩余 " + DaysLeft + " 天";
            else if (State == "paid") t += "  已激活";
            else if (Locked) t += "  未授权";
            if (Upd.HasPending()) t += "  新版已下载，重启生效";
            if (t.Length > 63) t = t.Substring(0, 63);
            Tray.Text = t;
        } catch {}
    }

    public static void NotifyUpd(string msg) {
        try {
            if (Tray == null || msg == null || msg.Length == 0) return;
            // 后台线程（Upd.CheckOnce）调用时转到界面线程弹出气泡
            if (MainWin != null && MainWin.InvokeRequired) { MainWin.BeginInvoke(new MethodInvoker(delegate { NotifyUpd(msg); })); return; }
            Tray.BalloonTipTitle = "盘眼更新";
            Tray.BalloonTipText = msg;
            Tray.ShowBalloonTip(3000);
        } catch {}
    }

    /// <summary>
    /// A value such as yyyy-MM-dd HH:mm:ss is cut to its yyyy-MM-dd part; values shorter than 10
    /// characters are returned whole.
    /// </summary>
    public static string ExpireDay() {
        if (Expire == null) return "";
        if (Expire.Length < 10) return Expire;
        return Expire.Substring(0, 10);
    }

    // 硬件码行的简洁状态字条。
    // paid 显示到期日；trial 显示剩余天数；
    // expired / blocked / 兜底（含未连接）只显示粗状态，不再带日期。
    public static string ShortStateLine() {
        if (State == "paid") {
            if (ExpireDay() == "") return "已激活";
            return "已激活 · " + ExpireDay() + " 到期";
        }
        if (State == "trial") {
            if (DaysLeft > 0) return "试用剩余 " + DaysLeft + " 天 · 点此激活";
            return "试用中 · 点此激活";
        }
        if (State == "expired") {
            // Kind distinguishes an expired trial, which asks for activation, from an expired paid
            // license, which asks for renewal.
            if (Kind == "trial") return "试用已到期 · 点此激活";
            return "已到期 · 点此续费";
        }
        if (State == "blocked") return "已停用 · 联系客服";
        return "授权信息 · 点此查看";
    }

    /// <summary>
    /// Any state outside the four known ones, including "unknown", reads as not connected to the
    /// license server.
    /// </summary>
    public static string StateText() {
        if (State == "paid") return "已激活";
        if (State == "trial") return "试用中";
        if (State == "expired") return "已到期";
        if (State == "blocked") return "已停用";
        return "未连接授权服务器";
    }
    /// <summary>
    /// Returns a style key rather than a color; every state other than paid and trial maps to
    /// "bad".
    /// </summary>
    public static string StateColor() {
        if (State == "paid") return "paid";
        if (State == "trial") return "trial";
        return "bad";
    }
}
