/*
 * Defines plain data holders for stock entries, tabs, panel statistics and a cached snapshot, plus
 * two GDI+ painters that read them. InfoBox is a borderless, topmost form with no child controls.
 * It paints one ZT entry directly: header, industry and concept lines, trade date and topic,
 * amount and change, then a wrapped description. Because it has no child controls, it keeps its
 * own scroll offset and draws its own scrollbar. KChart is a static renderer that draws a KData
 * into a caller-given rectangle: a header, a daily candlestick pane with 5/10/20 moving averages
 * and an optional highlighted day, and optionally an intraday price line against the previous
 * close. InfoBox's scroll range comes from contentBottom, which only OnPaint sets, so scrolling
 * has no effect until the box has painted once.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// ======================== 数据模型 ========================
public class ZT {
    /// <summary>
    /// String fields start as "" because InfoBox compares them with "" and calls Replace and Trim
    /// on them directly; a null assigned later would throw inside OnPaint.
    /// </summary>
    public string code = "", codeRaw = "", name = "";
    /// <summary>
    /// InfoBox shows amount divided by 1e8 with two decimals and zdp as a two-decimal percentage.
    /// </summary>
    public double price, zdp, hs, ltsz, fund, fengbi, amount;
    public int zbc;
    public bool broken, fbao, dt;
    public double lockAmt;                 // 封单金额(元)
    public string hybk = "", topic = "", reason = "", tag = "", zttj = "";
    public int lbc = 1;
    public string fbt = "", lbt = "";
    public string concept = "", detail = "", grp = "";
    public List<string> plates = new List<string>();
}
/// <summary>
/// The constructor sets only name, count and the ladder flag; rect stays empty and codes stays an
/// empty list until a caller fills them.
/// </summary>
public class Tab { public string name; public int count; public bool isLadder;
    public Rectangle rect; public List<string> codes = new List<string>();
    public Tab(string n, int c, bool ladder) { name = n; count = c; isLadder = ladder; } }
public class PanelData { public int yZt, yDt, yZb; public double[] hist; public string[] histDate; }
public class CacheBlob {
    public string d; public string t;
    public List<ZT> zt; public List<ZT> dt;
    public int up, down, nzt;
    public double zbl, yr, vt, vp;
    public PanelData pd;
}

// ======================== 信息窗 ========================
public class InfoBox : Form {
    /// <summary>
    /// z is dereferenced on every paint, so the constructor must receive a non-null item.
    /// </summary>
    ZT z; int numUp, numDown, numZT, numDT; double zbl;
    string bigTopic = "";      // 所属题材
    string concepts = "";      // 概念板块
    string tradeDateText = ""; // 当下交易日
    /// <summary>
    /// contentBottom is measured in unscrolled content coordinates during OnPaint; before the first
    /// paint it is 0, which makes the scroll range negative.
    /// </summary>
    int scrollY = 0, contentBottom = 0;   // 滚轮：内容被裁切时上下滚动查看
    public string TradeDate { set { tradeDateText = value; } }   // 由宿主每次触发时填充当下交易日
    protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x80; return cp; } }
    /// <summary>
    /// Clamps the offset to [0, contentBottom - Height + 6]. For example, with Height 372 and
    /// contentBottom 500, maxScroll is 134, so scrollY 120 plus 48 is clamped to 134. When content
    /// fits, the offset is reset to 0.
    /// </summary>
    public void ScrollBy(int dy) {            // 滚轮（无论光标在窗口内外）
        int maxScroll = contentBottom - Height + 6;
        if (maxScroll <= 0) { if (scrollY != 0) { scrollY = 0; Invalidate(); } return; }
        scrollY += dy;
        if (scrollY < 0) scrollY = 0;
        if (scrollY > maxScroll) scrollY = maxScroll;
        Invalidate();
    }
    /// <summary>
    /// Only the sign of Delta is used: any upward wheel movement scrolls 48 px up and any other
    /// movement scrolls 48 px down, whatever its magnitude.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); ScrollBy(e.Delta > 0 ? -48 : 48); }
    /// <summary>
    /// topicName and conceptText may be ""; OnPaint then hides the topic or falls back to the
    /// entry's own concept fields.
    /// </summary>
    public InfoBox(ZT item, string topicName, string conceptText) {
        z = item; bigTopic = topicName; concepts = conceptText;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; Size = new Size(430, 372);
        BackColor = Color.FromArgb(250, 252, 255); DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        using (Pen p = new Pen(Color.FromArgb(200, 205, 214)))
            g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        // The transform is applied before the header is drawn, so the header scrolls away with the
        // rest; the scrollbar is drawn after ResetTransform so it stays fixed.
        g.TranslateTransform(0, -scrollY);   // 滚动：绘制整体上移；标题区跟随滚走

        int y; int left = 10, top = 8, wMax = Width - 20;
        using (Font fT = new Font("微软雅黑", 9.5f, FontStyle.Bold))
        using (SolidBrush bT = new SolidBrush(Color.FromArgb(40, 44, 52)))
        using (SolidBrush bR = new SolidBrush(Color.FromArgb(210, 40, 40)))
        using (Font fC = new Font("微软雅黑", 8.5f))
        using (SolidBrush bC = new SolidBrush(Color.FromArgb(120, 128, 140)))
        {
            g.DrawString("犀利插件", fT, bT, left, top);
            // x advances by measured widths so the name and code always follow the title, whatever
            // their lengths. The trailing label is pinned 70 px left of the content's right edge.
            float x = left + g.MeasureString("犀利插件", fT).Width + 10;
            g.DrawString(z.name, fT, bR, x, top);
            x += g.MeasureString(z.name, fT).Width + 8;
            g.DrawString(z.code, fC, bC, x, top + 1);
            g.DrawString("涨停", fT, bR, left + wMax - 70, top);
        }
        y = top + 24;
        using (SolidBrush bl = new SolidBrush(Color.FromArgb(220, 226, 234)))
            g.FillRectangle(bl, 0, y - 3, Width, 1);

        // Separators in hybk are turned into a path, e.g. "A、B、C" becomes "A>B>C".
        string industryPath = z.hybk.Replace("、", ">");   // 分级 A>B>C
        y = DrawKV(g, "行业：", industryPath, left, y, wMax, Color.FromArgb(220, 90, 30));
        // Fallback order: text passed to the constructor, then z.concept, then the industry
        // string.
        string conceptLine = concepts != "" ? concepts : (z.concept != "" ? z.concept : z.hybk);
        y = DrawKV(g, "概念：", conceptLine, left, y, wMax, Color.FromArgb(40, 110, 210));
        y += 4;

        using (Font fRow = new Font("微软雅黑", 9f))
        {
            // The trade date comes from the TradeDate setter; if the host never sets it, an empty
            // string is drawn.
            using (SolidBrush bSm = new SolidBrush(Color.FromArgb(40, 44, 52))) g.DrawString(tradeDateText, fRow, bSm, left, y);
            if (bigTopic != "") {
                float tw = g.MeasureString(tradeDateText, fRow).Width;
                using (Font fTt = new Font("微软雅黑", 9f, FontStyle.Bold)) using (SolidBrush bT = new SolidBrush(Color.FromArgb(170, 20, 170)))
                g.DrawString(bigTopic, fTt, bT, left + tw + 10, y);
            }
        }
        // The amount row sits at fixed x offsets 78, 150 and 215 from left rather than at measured
        // widths.
        y += 22;
        using (Font fRow = new Font("微软雅黑", 9f))
        {
            using (SolidBrush bKey = new SolidBrush(Color.FromArgb(60, 130, 60)))
            using (SolidBrush bVal = new SolidBrush(Color.FromArgb(210, 40, 40)))
            {
                g.DrawString(z.fbt, fRow, bKey, left, y);
                // For example, amount 123456789 gives "1.23亿".
                string amt = (z.amount / 1e8).ToString("0.00") + "亿";
                g.DrawString(amt, fRow, bVal, left + 78, y);
                g.DrawString(z.zdp.ToString("0.00") + "%", fRow, bVal, left + 150, y);
                if (z.tag != "")
                    using (SolidBrush bTag = new SolidBrush(Color.FromArgb(160, 60, 160)))
                        g.DrawString(z.tag, fRow, bTag, left + 215, y);
            }
        }
        y += 24;
        using (SolidBrush bl = new SolidBrush(Color.FromArgb(220, 226, 234)))
            g.FillRectangle(bl, 0, y - 3, Width, 1);

        // Without a detail text, reason and industry are joined with a full-width semicolon. The
        // newline cleanup below must loop: one Replace pass turns "\n\n\n\n" into "\n\n\n", and
        // only a second pass gets it down to "\n\n".
        string txt = z.detail != "" ? z.detail : (z.reason + "；" + z.hybk);
        // 清理多余空行
        txt = txt.Replace("\r", "");
        while (txt.Contains("\n\n\n")) txt = txt.Replace("\n\n\n", "\n\n");
        // Trimming after the collapse removes leading and trailing blank lines.
        txt = txt.Trim();   // 去除首尾空白
        using (Font fDesc = new Font("微软雅黑", 8.5f))
        using (SolidBrush bDesc = new SolidBrush(Color.FromArgb(60, 66, 78))) {
            // The line pitch is the font height rounded up plus 1 px; each wrapped line advances
            // ty by that amount.
            List<string> tLines = WrapText(txt, fDesc, g, wMax - 10);
            int lineH = (int)Math.Ceiling(fDesc.GetHeight(g)) + 1;
            float ty = y + 2;
            for (int iLine = 0; iLine < tLines.Count; iLine++) {
                g.DrawString(tLines[iLine], fDesc, bDesc, left, ty);
                ty += lineH;
            }
            // ty already includes y and is unaffected by the scroll transform, so contentBottom is
            // the same at any scroll position.
            contentBottom = (int)(ty + 8);
        }
        g.ResetTransform();
        // Thumb height is proportional to the visible fraction, with a minimum of 28. For example,
        // Height 372 and contentBottom 600 give trackH 364 and thumbH 225. maxSc is then 234, so
        // scrollY 117 yields thumbY 4 + 69 = 73.
        int maxSc = contentBottom - Height + 6;
        if (maxSc > 0) {
            int trackY = 4, trackH = Height - 8; int thumbH = Math.Max(28, (int)(trackH * (1.0 * Height / contentBottom)));
            int thumbY = trackY + (int)((trackH - thumbH) * (1.0 * scrollY / maxSc));
            using (SolidBrush trk = new SolidBrush(Color.FromArgb(206, 211, 220))) g.FillRectangle(trk, Width - 10, trackY, 7, trackH);
            using (SolidBrush thm = new SolidBrush(Color.FromArgb(150, 156, 168))) g.FillRectangle(thm, Width - 10, thumbY, 7, thumbH);
        }
    }
    /// <summary>
    /// Greedy per-character wrap. Each '\n' segment is filled until the next character's measured
    /// width would exceed w. A character wider than w still lands alone on its own line, because a
    /// break needs sb to be non-empty. Empty segments are kept as "" so blank lines survive.
    /// </summary>
    List<string> WrapText(string s, Font f, Graphics g, float w) {
        List<string> lines = new List<string>();
        foreach (string raw in s.Split('\n')) {
            string line = raw.TrimEnd();
            if (line.Length == 0) { lines.Add(""); continue; }
            StringBuilder sb = new StringBuilder();
            float width = 0;
            foreach (char c in line) {
                float cw = g.MeasureString(c.ToString(), f).Width;
                if (width + cw > w && sb.Length > 0) { lines.Add(sb.ToString()); sb.Length = 0; width = 0; }
                sb.Append(c); width += cw;
            }
            if (sb.Length > 0) lines.Add(sb.ToString());
        }
        return lines;
    }
    /// <summary>
    /// Draws the key at left and wraps the value into the width remaining to its right, with a
    /// fixed 15 px pitch. It returns the next y as y + lines * 15 + 3. An empty value still yields
    /// one empty line and advances 18 px.
    /// </summary>
    int DrawKV(Graphics g, string key, string val, int left, int y, int wMax, Color c) {
        using (Font fLab = new Font("微软雅黑", 8f), fVal = new Font("微软雅黑", 8f))
        {
            using (SolidBrush bK = new SolidBrush(Color.FromArgb(90, 96, 108)))
                g.DrawString(key, fLab, bK, left, y);
            float kw = g.MeasureString(key, fLab).Width;
            using (SolidBrush b = new SolidBrush(c))
            {
                var lines = WrapText(val, fVal, g, wMax - kw - 4);
                for (int i = 0; i < lines.Count; i++) g.DrawString(lines[i], fVal, b, left + kw + 2, y - 1 + i * 15);
                return y + lines.Count * 15 + 3;
            }
        }
    }
}

// ======================== 日K/分时 数据与绘制 ========================
public class KBar { public string d = ""; public double o, h, l, c, v; }
/// <summary>
/// loading starts true, so Render shows the loading message until a caller clears it. DrawMinute
/// needs midx to hold at least as many entries as mins, and it skips avgs entries that are not
/// positive.
/// </summary>
public class KData {
    public string code = "", name = "";
    public double preClose;
    public List<KBar> bars = new List<KBar>();
    public List<double> mins = new List<double>(), avgs = new List<double>();
    public List<int> midx = new List<int>();
    public bool loading = true;
    public string err = "";
    public DateTime stamp = DateTime.MinValue;
}
public class KChart {
    /// <summary>
    /// Fonts are static and shared by every render call rather than created per paint.
    /// </summary>
    static Font fT = new Font("微软雅黑", 9.5f, FontStyle.Bold), fS = new Font("微软雅黑", 8f), fN = new Font("Consolas", 8.5f);
    static Color ColUp = Color.FromArgb(235, 80, 80), ColDn = Color.FromArgb(70, 190, 120);
    /// <summary>
    /// Returns ColUp for positive values, ColDn for negative values and grey for exactly zero.
    /// </summary>
    internal static Color UpDn(double v) { return v > 0 ? ColUp : (v < 0 ? ColDn : Color.FromArgb(200, 200, 200)); }
    /// <summary>
    /// The shorter overloads default to showing the minute pane and highlighting no date.
    /// </summary>
    public static void Render(Graphics g, int bx, int by, int bw, int bh, KData dd, string name, string code) {
        Render(g, bx, by, bw, bh, dd, name, code, true);
    }
    public static void Render(Graphics g, int bx, int by, int bw, int bh, KData dd, string name, string code, bool showMinute) {
        Render(g, bx, by, bw, bh, dd, name, code, showMinute, "");
    }
    public static void Render(Graphics g, int bx, int by, int bw, int bh, KData dd, string name, string code, bool showMinute, string hlDate) {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int w = bw, h = bh;
        using (SolidBrush bg = new SolidBrush(Color.FromArgb(24, 26, 30))) g.FillRectangle(bg, bx, by, w, h);
        using (Pen pOut = new Pen(Color.FromArgb(72, 76, 86))) g.DrawRectangle(pOut, bx, by, w - 1, h - 1);
        // Null or loading data shows the loading text. Loaded data with no bars shows either "no
        // data" or the failure text with err appended.
        if (dd == null || dd.loading || dd.bars.Count == 0) {
            string msg = dd == null || dd.loading ? "加载中…" : (dd.err == null || dd.err == "" ? "暂无K线数据" : "取数失败 " + dd.err);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(180, 186, 196))) {
                g.DrawString(name + "  " + code, fT, b, bx + 10, by + 8);
                g.DrawString(msg, fS, b, bx + 10, by + 30);
            }
            return;
        }
        // For example, preClose 10 and last close 11 give +10.00%. A preClose of 0 or less shows
        // 0%.
        double last = dd.bars.Count > 0 ? dd.bars[dd.bars.Count - 1].c : 0;
        double pct = dd.preClose > 0 ? (last - dd.preClose) / dd.preClose * 100 : 0;
        using (SolidBrush b = new SolidBrush(Color.FromArgb(232, 236, 244)))
        using (SolidBrush cpx = new SolidBrush(UpDn(last - dd.preClose)))
        using (SolidBrush bC = new SolidBrush(Color.FromArgb(140, 146, 158)))
        {
            g.DrawString(name, fT, b, bx + 10, by + 6);
            g.DrawString(code, fS, bC, bx + 12 + g.MeasureString(name, fT).Width, by + 9);
            string shead = last.ToString("0.00") + "   " + (pct >= 0 ? "+" : "") + pct.ToString("0.00") + "%";
            g.DrawString(shead, fT, cpx, bx + w - 12 - g.MeasureString(shead, fT).Width, by + 6);
        }
        // A 46 px left column holds price labels and a 12 px right margin follows. The daily pane
        // is 210 px tall when the minute pane is shown; otherwise it fills the height down to 30
        // px above the bottom.
        const int lblR = 46, rmw = 12;
        int px = bx + lblR, pw = w - lblR - rmw;
        int pyT = by + 30, dH = 210;
        if (!showMinute) dH = h - 30 - 30;          // 无分时图：日K包满到底部上方
        DrawDaily(g, px, pyT, pw, dH, dd, hlDate);
        // The 18 px gap holds the daily date labels. The minute pane is narrower by a second 46 px
        // so its percentage labels fit on the right.
        int pyM = pyT + dH + 18, mH = h - pyM - 14, mW = w - lblR - lblR;
        if (showMinute) DrawMinute(g, px, pyM, mW, mH, dd);
        using (SolidBrush bgD = new SolidBrush(Color.FromArgb(120, 126, 138))) {
            if (dd.bars.Count > 0) {
                string d0 = dd.bars[0].d, d1 = dd.bars[dd.bars.Count - 1].d;
                // Dates of 10 or more characters lose their first two characters to save width.
                if (d0.Length >= 10) d0 = d0.Substring(2);
                if (d1.Length >= 10) d1 = d1.Substring(2);
                g.DrawString(d0, fS, bgD, px, pyT + dH + 2);
                float wEnd = g.MeasureString(d1, fS).Width;
                g.DrawString(d1, fS, bgD, px + pw - wEnd, pyT + dH + 2);
            }
            // Returning inside the using block still disposes the brush.
            if (!showMinute) return;
            g.DrawString("09:30", fS, bgD, px, pyM + mH + 4);
            string s2 = "11:30/13:00"; float w2 = g.MeasureString(s2, fS).Width;
            g.DrawString(s2, fS, bgD, px + mW / 2 - w2 / 2, pyM + mH + 4);
            string s3 = "15:00"; float w3 = g.MeasureString(s3, fS).Width;
            g.DrawString(s3, fS, bgD, px + mW - w3, pyM + mH + 4);
        }
    }
    /// <summary>
    /// Maps each price to y linearly between a padded high and low shared by candles and moving
    /// averages. A range with no spread is given span 1 to avoid dividing by zero.
    /// </summary>
    static void DrawDaily(Graphics g, int px, int py, int pw, int ph, KData dd, string hlDate) {
        if (dd.bars.Count == 0) return;
        double hi = double.MinValue, lo = double.MaxValue;
        foreach (KBar b in dd.bars) { if (b.h > hi) hi = b.h; if (b.l < lo) lo = b.l; }
        double span = hi - lo;
        if (span <= 0) span = 1;
        // For example, hi 12 and lo 10 pad to 12.08 and 9.92, so span becomes 2.16.
        hi += span * 0.04; lo -= span * 0.04; span = hi - lo;
        using (Pen pGrid = new Pen(Color.FromArgb(46, 50, 58)))
        using (SolidBrush bTxt = new SolidBrush(Color.FromArgb(130, 136, 148))) {
            for (int i = 0; i <= 3; i++) {
                // Four gridlines at 0, 1/3, 2/3 and the full height, each labelled with its price
                // in the left column.
                int gy = py + ph * i / 3;
                g.DrawLine(pGrid, px, gy, px + pw, gy);
                double pr = hi - span * i / 3;
                string ps = pr.ToString("0.00");
                g.DrawString(ps, fN, bTxt, px - 42, py + ph * i / 3 - 7);
            }
        }
        int n = dd.bars.Count;
        // Each bar gets an equal slot; the body is 68% of the slot but never under 1.2 px, so
        // dense charts still show bodies.
        float slot = (float)pw / n;
        float bodyW = slot * 0.68f; if (bodyW < 1.2f) bodyW = 1.2f;
        int hlIdx = -1;
        if (hlDate != null && hlDate.Length > 0) {
            // The search runs from the newest bar backwards, so if dates repeat, the latest
            // matching bar is highlighted.
            for (int i = n - 1; i >= 0; i--) {
                string d = dd.bars[i].d;
                if (d != null && d.Length >= 10 && d.Substring(0, 10) == hlDate) { hlIdx = i; break; }
            }
            if (hlIdx >= 0) {
                float hlCent = px + slot * hlIdx + slot / 2f;
                // The band is at least 2 px wider than the slot and 6 px wider than the body.
                float hlw = Math.Max(slot + 2f, bodyW + 6f);
                using (SolidBrush hlFill = new SolidBrush(Color.FromArgb(44, 255, 172, 76)))
                    g.FillRectangle(hlFill, hlCent - hlw / 2f, py, hlw, ph);
                using (Pen hlLine = new Pen(Color.FromArgb(105, 255, 172, 76), 1f)) {
                    g.DrawLine(hlLine, hlCent - hlw / 2f, py, hlCent - hlw / 2f, py + ph);
                    g.DrawLine(hlLine, hlCent + hlw / 2f, py, hlCent + hlw / 2f, py + ph);
                }
                // 日期标签贴在绘图区底部，居中于高亮K线
                string lbl = hlDate.Length >= 10 ? hlDate.Substring(2) : hlDate;
                float lw = g.MeasureString(lbl, fS).Width + 10;
                float lx = hlCent - lw / 2f;
                // These clamps keep the label inside the pane; if the label is wider than the
                // pane, the right clamp wins.
                if (lx < px) lx = px;
                if (lx + lw > px + pw) lx = px + pw - lw;
                float ly = py + ph - 17;
                using (SolidBrush lb = new SolidBrush(Color.FromArgb(255, 172, 76)))
                    g.FillRectangle(lb, lx, ly, lw, 15f);
                using (SolidBrush lt = new SolidBrush(Color.FromArgb(26, 28, 34)))
                    g.DrawString(lbl, fS, lt, new PointF(lx + 5, ly + 1));
            }
        }
        for (int i = 0; i < n; i++) {
            KBar b = dd.bars[i];
            float cx = px + slot * i + slot / 2;
            // Higher prices map to smaller y, measured from the padded hi.
            double yH = py + (hi - b.h) / span * ph, yL = py + (hi - b.l) / span * ph;
            double yO = py + (hi - b.o) / span * ph, yC = py + (hi - b.c) / span * ph;
            // A close at or above the open is drawn as a filled ColUp body. A lower close gets a
            // ColDn outline filled with the background colour, so it appears hollow.
            Color col = b.c >= b.o ? ColUp : ColDn;
            using (Pen pWick = new Pen(col, 1f)) g.DrawLine(pWick, cx, (float)yH, cx, (float)yL);
            float yb = (float)Math.Min(yO, yC), hb = (float)Math.Abs(yC - yO);
            // Equal open and close still get a 1 px body.
            if (hb < 1) hb = 1;
            using (SolidBrush fill = new SolidBrush(b.c >= b.o ? col : Color.FromArgb(24, 26, 30)))
            using (Pen pBody = new Pen(col, 1f))
            { g.FillRectangle(fill, cx - bodyW / 2, yb, bodyW, hb); g.DrawRectangle(pBody, cx - bodyW / 2, yb, bodyW, hb); }
            if (i == hlIdx) {
                using (Pen pHl = new Pen(Color.FromArgb(255, 214, 108), 1.4f))
                    g.DrawRectangle(pHl, cx - bodyW / 2 - 1, yb - 1, bodyW + 2, hb + 2);
            }
        }
        DrawMA(g, px, py, pw, ph, dd, hi, span, 5, Color.FromArgb(215, 220, 230));
        DrawMA(g, px, py, pw, ph, dd, hi, span, 10, Color.FromArgb(240, 200, 90));
        DrawMA(g, px, py, pw, ph, dd, hi, span, 20, Color.FromArgb(190, 140, 240));
    }
    /// <summary>
    /// Plots a simple moving average of closes over period bars, on the same scale as the candles.
    /// The first point is at index period-1, and segments start from the second point. With fewer
    /// bars than period, nothing is drawn.
    /// </summary>
    static void DrawMA(Graphics g, int px, int py, int pw, int ph, KData dd, double hi, double span, int period, Color col) {
        int n = dd.bars.Count;
        if (n < period) return;
        float slot = (float)pw / n;
        using (Pen p = new Pen(col, 1f)) {
            float lx = 0, ly = 0;
            for (int i = period - 1; i < n; i++) {
                double s = 0; for (int j = i - period + 1; j <= i; j++) s += dd.bars[j].c;
                double ma = s / period;
                float cx = px + slot * i + slot / 2, cy = (float)(py + (hi - ma) / span * ph);
                if (i > period - 1) g.DrawLine(p, lx, ly, cx, cy);
                lx = cx; ly = cy;
            }
        }
    }
    /// <summary>
    /// Skips drawing with fewer than two points, without a positive preClose, or when midx is
    /// shorter than mins.
    /// </summary>
    static void DrawMinute(Graphics g, int px, int py, int pw, int ph, KData dd) {
        int n = dd.mins.Count;
        if (n < 2 || dd.preClose <= 0 || dd.midx.Count < n) return;
        double maxDev = 0;
        foreach (double p in dd.mins) { double d = Math.Abs(p - dd.preClose); if (d > maxDev) maxDev = d; }
        double span = dd.preClose * 0.1;   // 默认 ±10%，超出则放宽到 ±20%
        // For example, preClose 10 with a largest deviation of 1.05 exceeds 1.02, so the scale
        // widens to ±2.
        if (maxDev > span * 1.02) span = dd.preClose * 0.2;
        using (Pen pGrid = new Pen(Color.FromArgb(46, 50, 58)))
        using (SolidBrush bTxt = new SolidBrush(Color.FromArgb(130, 136, 148)))
        using (SolidBrush bUp = new SolidBrush(ColUp))
        using (SolidBrush bDn = new SolidBrush(ColDn)) {
            for (int i = 0; i <= 4; i++) {
                int gy = py + ph * i / 4;
                g.DrawLine(pGrid, px, gy, px + pw, gy);
                // i = 0 to 4 gives preClose + span, + span/2, preClose, − span/2 and − span; at
                // the default scale these read +10%, +5%, 0%, −5% and −10%.
                double pr = dd.preClose + span * (1 - i / 2.0);
                double pct = (pr - dd.preClose) / dd.preClose * 100;
                // The top and bottom labels are nudged inside the pane; the middle ones are
                // centred on their gridline.
                float ty = (i == 4) ? py + ph - 16 : ((i == 0) ? py + 1 : py + ph * i / 4 - 6);
                g.DrawString(pr.ToString("0.00"), fN, bTxt, px - 42, ty);
                string ps = (pct > 0 ? "+" : "") + pct.ToString("0") + "%";
                SolidBrush bs = pct > 0 ? bUp : (pct < 0 ? bDn : bTxt);
                float ptw = g.MeasureString(ps, fN).Width;
                // Percentage labels are right-aligned 42 px past the pane's right edge, in the
                // spare column left by the narrower minute width.
                g.DrawString(ps, fN, bs, px + pw + 42 - ptw, ty);
            }
        }
        // The dashed centre line marks preClose.
        using (Pen pZ = new Pen(Color.FromArgb(90, 95, 105), 1f)) { pZ.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash; g.DrawLine(pZ, px, py + ph / 2, px + pw, py + ph / 2); }
        // midx values are slot positions out of 240 across the pane width, so gaps in the data
        // leave horizontal jumps in the line instead of compressing time.
        const int totalSlot = 240;
        using (Pen pm = new Pen(Color.FromArgb(235, 240, 250), 1.4f))
        using (Pen pavg = new Pen(Color.FromArgb(240, 200, 90), 1.2f)) {
            for (int i = 1; i < n; i++) {
                float x1 = px + pw * (float)dd.midx[i - 1] / totalSlot;
                float x2 = px + pw * (float)dd.midx[i] / totalSlot;
                float y1 = (float)(py + ph / 2.0 - (dd.mins[i - 1] - dd.preClose) / span * (ph / 2.0));
                float y2 = (float)(py + ph / 2.0 - (dd.mins[i] - dd.preClose) / span * (ph / 2.0));
                g.DrawLine(pm, x1, y1, x2, y2);
                // An average segment is drawn only when both of its averages exist and are
                // positive, so missing averages leave gaps.
                if (i < dd.avgs.Count && i - 1 < dd.avgs.Count && dd.avgs[i] > 0 && dd.avgs[i-1] > 0) {
                    float yavg1 = (float)(py + ph / 2.0 - (dd.avgs[i - 1] - dd.preClose) / span * (ph / 2.0));
                    float yavg2 = (float)(py + ph / 2.0 - (dd.avgs[i] - dd.preClose) / span * (ph / 2.0));
                    g.DrawLine(pavg, x1, yavg1, x2, yavg2);
                }
            }
        }
    }
}
