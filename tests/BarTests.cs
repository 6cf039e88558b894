/*
 * Drives the strip, the chart renderer and InfoBox against a local Srv that answers with fixed
 * JSON, without showing any window. TBar and TBox expose the protected load, paint and mouse
 * handlers and paint into an off-screen bitmap. Tests that need names call Loaded, which waits for
 * the loader thread and paints once so the hit rectangles exist. Bar.Data, Bar.Err, Bar.DataUrl
 * and Lic.Locked are static, so tests set the ones they depend on before use.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class BarTests {
    const string Zt = "{\"d\":\"2026-12-11\",\"zt\":[{\"name\":\"示例科技\",\"code\":\"600100\",\"plates\":[\"AI应用\",\"信创\"]},{\"name\":\"样本能源\",\"code\":\"000200\"}]}";
    const string K = "{\"preClose\":10,\"bars\":[{\"d\":\"2026-12-10\",\"o\":10,\"h\":10.2,\"l\":9.8,\"c\":10},{\"d\":\"2026-12-11\",\"o\":10,\"h\":11,\"l\":10,\"c\":11}],"
        + "\"mins\":[10.5,11],\"avgs\":[10.5,10.7],\"midx\":[0,5]}";

    // 让测试能像用户一样调用横条的加载、绘制与点击
    class TBar : Bar {
        public void Start() { OnLoad(EventArgs.Empty); }
        public void Draw() { using (Bitmap b = new Bitmap(Width, Height)) using (Graphics g = Graphics.FromImage(b)) OnPaint(new PaintEventArgs(g, ClientRectangle)); }
        /// <summary>
        /// Clicks at (14, 10), inside the first name's hit box, since names start at x=10 and boxes
        /// span the full height.
        /// </summary>
        public void Press(MouseButtons m) { OnMouseDown(new MouseEventArgs(m, 1, 14, 10, 0)); }
    }
    class TBox : InfoBox {
        public TBox(ZT z) : base(z, "", "") {}
        public void Draw() { using (Bitmap b = new Bitmap(Width, Height)) using (Graphics g = Graphics.FromImage(b)) OnPaint(new PaintEventArgs(g, ClientRectangle)); }
        /// <summary>
        /// Reads InfoBox's private integer fields by reflection; if a field is renamed, GetField
        /// returns null and the property throws.
        /// </summary>
        int F(string n) { return (int)typeof(InfoBox).GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(this); }
        public int Y { get { return F("scrollY"); } }
        /// <summary>
        /// Expected scroll limit: the content bottom minus the box height plus 6, compared with the
        /// position reached after scrolling far past the end.
        /// </summary>
        public int Max { get { return F("contentBottom") - Height + 6; } }
    }

    static TBar Loaded(Srv s) {
        Bar.DataUrl = s.Url; Bar.Data = null; Bar.Err = "";
        TBar bar = new TBar();
        bar.Start();
        // Polls up to 100 times at 50 ms, about 5 seconds, until the loader thread sets either
        // Data or Err.
        for (int i = 0; i < 100 && Bar.Data == null && Bar.Err == ""; i++) Thread.Sleep(50);
        // The paint fills the hit rectangles; without it Press would find none.
        bar.Draw();
        return bar;
    }

    [Fact]
    public void BarLoadsListAndOpensInfoBoxOnName() {
        using (Srv s = new Srv(p => p == "/zt" ? Srv.U(Zt) : null)) {
            TBar bar = Loaded(s);
            Assert.Equal("2026-12-11", Bar.Data.d);
            Assert.Equal(new[] { "示例科技", "样本能源" }, Bar.Data.zt.ConvertAll(z => z.name));
            Lic.Locked = false;
            bar.Press(MouseButtons.Left);
            Assert.NotNull(bar.Box);
            // A second left click on the same name closes the box, leaving Box null.
            bar.Press(MouseButtons.Left);
            Assert.Null(bar.Box);
        }
    }

    [Fact]
    public void LockedBarOpensNeitherPopup() {
        using (Srv s = new Srv(p => p == "/zt" ? Srv.U(Zt) : null)) {
            TBar bar = Loaded(s);
            // Set after loading, so the strip still has names to click.
            Lic.Locked = true;
            bar.Press(MouseButtons.Left);
            bar.Press(MouseButtons.Right);
            Assert.Null(bar.Box);
            Assert.Null(bar.Chart);
            Lic.Locked = false;
        }
    }

    [Fact]
    public void ChartLoadsKDataOrError() {
        using (Srv s = new Srv(p => p == "/kline/600100" ? Srv.U(K) : null)) {
            Bar.DataUrl = s.Url;
            KData k = Bar.LoadK("600100");
            Assert.False(k.loading);
            Assert.Equal("", k.err);
            Assert.Equal(2, k.bars.Count);
            Assert.Equal(10, k.preClose);
            Assert.Equal(new[] { 0, 5 }, k.midx);
            // The server returns 404 for any other path, so this load goes through LoadK's error
            // branch.
            k = Bar.LoadK("000000");
            Assert.False(k.loading);
            Assert.NotEqual("", k.err);
        }
    }

    static int Highlighted(string day) {
        // Renders straight from the fixed JSON without the network, then counts the pixels whose
        // colour is exactly (255,172,76).
        KData k = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<KData>(K);
        k.loading = false;
        int n = 0;
        using (Bitmap b = new Bitmap(430, 440)) {
            using (Graphics g = Graphics.FromImage(b)) KChart.Render(g, 0, 0, 430, 440, k, "示例科技", "600100", true, day);
            for (int x = 0; x < b.Width; x++)
                for (int y = 0; y < b.Height; y++)
                    if (b.GetPixel(x, y).ToArgb() == Color.FromArgb(255, 172, 76).ToArgb()) n++;
        }
        return n;
    }

    [Fact]
    public void ChartHighlightsTradeDayOnlyWhenAmongBars() {
        // A day present among the bars yields highlighted pixels; a day after the last bar yields
        // none.
        Assert.True(Highlighted("2026-12-11") > 0);
        Assert.Equal(0, Highlighted("2026-12-12"));
    }

    [Fact]
    public void InfoBoxScrollStaysWithinContent() {
        // A 2000-character detail makes the content taller than the box, so scrolling is possible.
        ZT z = new ZT(); z.name = "示例科技"; z.detail = new string('长', 2000);
        TBox box = new TBox(z);
        box.Draw();
        // Oversized steps are clamped: far down lands exactly on Max, and far up returns to 0.
        box.ScrollBy(100000);
        int max = box.Y;
        Assert.True(max > 0);
        Assert.Equal(box.Max, max);
        box.ScrollBy(-48);
        Assert.Equal(max - 48, box.Y);
        box.ScrollBy(-100000);
        Assert.Equal(0, box.Y);
        z.detail = "短";
        // After repainting with one character there is nothing to scroll, so a downward step
        // leaves the offset at 0.
        box.Draw();
        box.ScrollBy(48);
        Assert.Equal(0, box.Y);
    }
}
