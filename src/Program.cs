/*
 * Main reads optional server and data addresses from the app settings, creates the strip and
 * registers it and a tray icon with Lic, then runs the message loop on the strip. Lic.Shutdown and
 * then Upd.ApplyPending run only after the strip has closed, and the tray icon is hidden last.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

// ---------------- 启动 ----------------
public static class Program {
    [STAThread]
    public static void Main() {
        string s = ConfigurationManager.AppSettings["ServerUrl"];
        // A missing or empty setting keeps the built-in address.
        if (!String.IsNullOrEmpty(s)) Lic.ServerUrl = s;
        s = ConfigurationManager.AppSettings["DataUrl"];
        if (!String.IsNullOrEmpty(s)) Bar.DataUrl = s;
        Bar bar = new Bar();
        Lic.MainWin = bar;
        Lic.Tray = new NotifyIcon();
        Lic.Tray.Icon = SystemIcons.Application;   // 占位图标
        ContextMenuStrip m = new ContextMenuStrip();
        m.Items.Add("授权信息", null, delegate { Lic.OpenForm(); });
        m.Items.Add("检查更新", null, delegate { Upd.CheckAsync(); });
        m.Items.Add("退出", null, delegate { bar.Close(); });
        Lic.Tray.ContextMenuStrip = m;
        Lic.Tray.Visible = true;
        // Boot is called only after MainWin and Tray have been assigned.
        Lic.Boot();
        Application.Run(bar);
        Lic.Shutdown();
        Upd.ApplyPending();
        try { Lic.Tray.Visible = false; } catch {}
    }
}
