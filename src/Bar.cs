/*
 * Runs a borderless, always-on-top strip across the top of the primary screen's working area. It
 * lists names fetched as JSON from DataUrl and shows a licence status line at the right end. A
 * background thread fills the shared static Data or Err, then posts a repaint. OnPaint lays the
 * names out left to right and records their hit rectangles, which OnMouseDown maps back to Data.zt
 * by index. A left click toggles an InfoBox and a right click toggles a KWin under the clicked
 * name, each only when Lic.Deny returns false; KWin loads its own chart data through LoadK on a
 * thread and closes on any click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// ---------------- 顶部横条：当日涨停 + 授权状态字条 ----------------
public class Bar : Form {
    /// <summary>
    /// Base address that LoadZt and LoadK append their paths to; Program.Main replaces it with the
    /// DataUrl app setting when that setting is non-empty.
    /// </summary>
    public static string DataUrl = "http://quote-server.example";
    /// <summary>
    /// Written by the loader thread and read by the UI thread; it stays null until a load succeeds,
    /// and OnPaint treats null, or a null zt list, as loading or failed.
    /// </summary>
    public static CacheBlob Data = null;
    /// <summary>
    /// Empty means no failure; a non-empty message makes OnPaint show the failure text instead of
    /// the loading text.
    /// </summary>
    public static string Err = "";
    public InfoBox Box = null;
    public KWin Chart = null;
    ZT boxZ = null;
    /// <summary>
    /// Hit boxes rebuilt on every paint, one per drawn name, in Data.zt order, so rects[i] belongs
    /// to Data.zt[i].
    /// </summary>
    List<Rectangle> rects = new List<Rectangle>();
    Rectangle licRect = Rectangle.Empty;
    static Font fN = new Font("微软雅黑", 9.5f, FontStyle.Bold), fS = new Font("微软雅黑", 8f);

    public Bar() {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual;
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        Bounds = new Rectangle(wa.Left, wa.Top, wa.Width, Lic.BarHNow);
        BackColor = Color.FromArgb(24, 26, 30); DoubleBuffered = true;
        System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
        tm.Interval = 3000;
        // Every 3 seconds Lic.BeatTick runs on the UI thread and the strip repaints, which redraws
        // the status text from Lic.
        tm.Tick += delegate { Lic.BeatTick(); Invalidate(); };
        tm.Start();
    }
    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        Thread t = new Thread(delegate() {
            // Err is cleared on success and set to the exception message on failure; both paths
            // then fall through to the repaint below.
            try { Data = LoadZt(); Err = ""; } catch (Exception ex) { Err = ex.Message; }
            // Invalidate is posted to the UI thread; the catch covers a form whose handle no
            // longer exists.
            try { BeginInvoke(new MethodInvoker(Invalidate)); } catch {}
        });
        t.IsBackground = true;
        t.Start();
    }

    public static CacheBlob LoadZt() {
        // Exceptions from the fetch or the deserialisation propagate to the caller; OnLoad turns
        // them into Err.
        return new JavaScriptSerializer().Deserialize<CacheBlob>(Upd.HttpText(DataUrl + "/zt", 8000));
    }
    public static KData LoadK(string code) {
        KData k;
        // On any exception a fresh KData carries the message in err instead of throwing, so the
        // caller still gets an object to render.
        try { k = new JavaScriptSerializer().Deserialize<KData>(Upd.HttpText(DataUrl + "/kline/" + code, 8000)); }
        catch (Exception ex) { k = new KData(); k.err = ex.Message; }
        // Both paths mark the result as no longer loading and stamp it with the local time of this
        // call.
        k.loading = false;
        k.stamp = DateTime.Now;
        return k;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        using (Pen p = new Pen(Color.FromArgb(72, 76, 86))) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
        string st = Lic.ShortStateLine();
        // The status text is measured first, so its box, with 10 pixels of padding on each side,
        // is reserved at the right edge before any name is placed.
        int sw = (int)g.MeasureString(st, fS).Width + 20;
        licRect = new Rectangle(Width - sw, 0, sw, Height);
        // Orange while Lic.Locked is true, grey otherwise.
        using (SolidBrush b = new SolidBrush(Lic.Locked ? Color.FromArgb(255, 172, 76) : Color.FromArgb(180, 186, 196)))
            g.DrawString(st, fS, b, licRect.X + 10, (Height - fS.Height) / 2f);
        rects.Clear();
        float x = 10, y = (Height - fN.Height) / 2f;
        // With no data nothing is added to rects, so clicks on the names area do nothing until a
        // load succeeds.
        if (Data == null || Data.zt == null) {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(180, 186, 196)))
                g.DrawString(Err == "" ? "加载中…" : "取数失败 " + Err, fS, b, x, y);
            return;
        }
        using (SolidBrush b = new SolidBrush(Color.FromArgb(235, 80, 80))) {
            foreach (ZT z in Data.zt) {
                float w = g.MeasureString(z.name, fN).Width;
                // Stops at the first name that would overlap the status box, so later names are
                // neither drawn nor clickable. For example, with the box at x=900 and x at 850, a
                // 60-pixel name would end at 910, so the loop ends.
                if (x + w > licRect.X) break;
                g.DrawString(z.name, fN, b, x, y);
                // Each hit box spans the full strip height, not just the text; names are spaced 14
                // pixels apart.
                rects.Add(new Rectangle((int)x, 0, (int)w, Height));
                x += w + 14;
            }
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // The status box is checked first; a click there opens the licence form and skips the
        // names.
        if (licRect.Contains(e.Location)) { Lic.OpenForm(); return; }
        for (int i = 0; i < rects.Count; i++) {
            if (!rects[i].Contains(e.Location)) continue;
            // Only the left and right buttons act; any other button still returns after the first
            // matching box.
            if (e.Button == MouseButtons.Left) ShowInfo(Data.zt[i], rects[i]);
            else if (e.Button == MouseButtons.Right) ShowK(Data.zt[i], rects[i]);
            return;
        }
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        // The strip receives the wheel and forwards a fixed 48-pixel step to an open InfoBox,
        // negative for wheel up.
        if (Box != null && !Box.IsDisposed) Box.ScrollBy(e.Delta > 0 ? -48 : 48);
    }

    void ShowInfo(ZT z, Rectangle r) {
        if (Lic.Deny("信息窗")) return;
        // Compared before closing: clicking the entry whose box is still open closes it and
        // returns, a toggle; a different entry closes the old box and opens a new one.
        bool same = Box != null && !Box.IsDisposed && boxZ == z;
        try { if (Box != null) Box.Close(); } catch {}
        Box = null;
        if (same) return;
        InfoBox b = new InfoBox(z, z.topic, String.Join("、", z.plates));
        b.TradeDate = Data.d;
        b.Location = Under(r, b.Size);
        b.Show();
        // boxZ remembers which entry the open box belongs to, for the toggle check on the next
        // click.
        Box = b; boxZ = z;
    }
    void ShowK(ZT z, Rectangle r) {
        if (Lic.Deny("K线")) return;
        // Same toggle rule as ShowInfo, except that KWin keeps its own entry in Z instead of a
        // separate field.
        bool same = Chart != null && !Chart.IsDisposed && Chart.Z == z;
        try { if (Chart != null) Chart.Close(); } catch {}
        Chart = null;
        if (same) return;
        KWin k = new KWin(z, Data.d);
        k.Location = Under(r, k.Size);
        k.Show();
        Chart = k;
    }
    // 名字正下方，保持在屏幕内
    Point Under(Rectangle r, Size s) {
        // Starts at the name's left edge and the strip's bottom in screen coordinates, then shifts
        // left or up to fit the working area. For example, a 430-wide chart at x=1700 on a
        // 1920-wide area moves to x=1490.
        Point p = PointToScreen(new Point(r.X, Height));
        Rectangle wa = Screen.FromControl(this).WorkingArea;
        if (p.X + s.Width > wa.Right) p.X = wa.Right - s.Width;
        if (p.X < wa.Left) p.X = wa.Left;
        if (p.Y + s.Height > wa.Bottom) p.Y = wa.Bottom - s.Height;
        return p;
    }
}

// ---------------- K线弹窗：日K + 分时 ----------------
public class KWin : Form {
    public ZT Z;
    public KData Kd = new KData();
    string day;
    public KWin(ZT z, string d) {
        Z = z; day = d;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; Size = new Size(430, 440); DoubleBuffered = true;
    }
    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        Thread t = new Thread(delegate() {
            // The fetch runs off the UI thread; until it returns, OnPaint renders the default
            // KData made by the field initializer.
            Kd = Bar.LoadK(Z.code);
            try { BeginInvoke(new MethodInvoker(Invalidate)); } catch {}
        });
        t.IsBackground = true;
        t.Start();
    }
    protected override void OnPaint(PaintEventArgs e) {
        KChart.Render(e.Graphics, 0, 0, Width, Height, Kd, Z.name, Z.code, true, day);
    }
    /// <summary>
    /// A click with any mouse button closes the chart window.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Close(); }
}
