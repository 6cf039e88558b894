/*
 * Builds a small borderless licence window from fixed-position labels, two text boxes and three
 * buttons, all created through the Lab, Box and Btn helpers. Fill copies the current Lic and Upd
 * state into the labels, once at construction and then every second from a timer. That timer is
 * stopped and disposed when the window closes. The activate button passes the trimmed code to
 * Lic.Activate on a background thread and posts the result back to the UI thread, which colours it
 * and refills the other labels.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// ---------------- 授权窗（由 Lic.OpenForm 放在横条下方） ----------------
public class LicForm : Form {
    Label lState, lExpire, lCopy, lAct, lBuy, lMsg, lVer;
    TextBox tMid, tCode;
    System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();

    public LicForm() {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; Size = new Size(480, 262);
        BackColor = Color.FromArgb(250, 252, 255); Font = new Font("微软雅黑", 9f);
        Label title = Lab(10, 8, 300);
        title.Text = "盘眼 · 授权信息"; title.Font = new Font("微软雅黑", 9.5f, FontStyle.Bold);
        Btn("×", Width - 34, 4, 28, delegate { Close(); });
        lState = Lab(10, 36, 460);
        lExpire = Lab(10, 60, 460);
        Lab(10, 84, 60).Text = "机器码：";
        // Read-only, so the machine code can be selected and copied but not edited.
        tMid = Box(81); tMid.ReadOnly = true; tMid.Text = Lic.Mid;
        // The boolean from Lic.RawCopy picks the message; lCopy is created after this line, but
        // the handler only runs on a click, when it already exists.
        Btn("复制", 404, 80, 66, delegate { lCopy.Text = Lic.RawCopy(Lic.Mid) ? "机器码已复制" : "复制失败，请手动抄写机器码"; });
        lCopy = Lab(10, 106, 460);
        Lab(10, 134, 60).Text = "激活码：";
        tCode = Box(131);
        Btn("激活", 404, 130, 66, delegate { Act(); });
        lAct = Lab(10, 160, 460);
        lBuy = Lab(10, 184, 460);
        lMsg = Lab(10, 208, 460); lMsg.ForeColor = Color.FromArgb(210, 40, 40);
        lVer = Lab(10, 232, 460);
        lCopy.ForeColor = lBuy.ForeColor = lVer.ForeColor = Color.FromArgb(120, 128, 140);
        Fill();
        // 授权状态与下载的新版本在后台线程里变化，窗口每秒刷新一次
        tm.Interval = 1000;
        tm.Tick += delegate { Fill(); };
        tm.Start();
        FormClosed += delegate { tm.Stop(); tm.Dispose(); };
    }

    void Fill() {
        lState.Text = "授权状态：" + Lic.StateText();
        string c = Lic.StateColor();
        // Green for "paid", orange for "trial", red for any other value StateColor returns.
        lState.ForeColor = c == "paid" ? Color.FromArgb(60, 130, 60) : (c == "trial" ? Color.FromArgb(220, 90, 30) : Color.FromArgb(210, 40, 40));
        // An empty ExpireDay shows a dash; the remaining trial days are appended only when State
        // is exactly "trial".
        lExpire.Text = "到期日期：" + (Lic.ExpireDay() == "" ? "—" : Lic.ExpireDay())
            + (Lic.State == "trial" ? "（试用剩余 " + Lic.DaysLeft + " 天）" : "");
        lBuy.Text = Lic.BuyContact;
        // A non-empty Lic.Msg is shown in red with a network prefix; an empty one clears the line.
        lMsg.Text = Lic.Msg == "" ? "" : "网络：" + Lic.Msg;
        lVer.Text = "版本：" + Lic.Ver + (Upd.HasPending() ? "    新版 " + Upd.PendingVer() + " 已下载，下次启动生效" : "");
    }

    void Act() {
        // The code is read on the UI thread before the worker starts, so the worker never touches
        // the text box.
        string code = tCode.Text.Trim();
        lAct.ForeColor = Color.FromArgb(120, 128, 140);
        lAct.Text = "正在激活…";
        Thread t = new Thread(delegate() {
            // Lic.Activate returns "OK" on success and otherwise a message that is shown as is, as
            // ActivateRefusedKeepsLockAcceptedUnlocks expects.
            string r = Lic.Activate(code);
            // If the window has closed before activation returns, BeginInvoke throws and the
            // result is dropped.
            try {
                BeginInvoke(new MethodInvoker(delegate {
                    lAct.ForeColor = r == "OK" ? Color.FromArgb(60, 130, 60) : Color.FromArgb(210, 40, 40);
                    lAct.Text = r == "OK" ? "激活成功" : r;
                    Fill();
                }));
            } catch {}
        });
        t.IsBackground = true;
        t.Start();
    }

    Label Lab(int x, int y, int w) {
        // AutoSize is off and the height fixed at 20, so long text is clipped at the given width
        // instead of growing the label.
        Label l = new Label(); l.AutoSize = false; l.Location = new Point(x, y); l.Size = new Size(w, 20);
        l.ForeColor = Color.FromArgb(40, 44, 52); Controls.Add(l);
        return l;
    }
    TextBox Box(int y) {
        // Every text box sits at x=72 and is 326 wide, ending at 398, just left of the buttons at
        // x=404.
        TextBox t = new TextBox(); t.Location = new Point(72, y); t.Size = new Size(326, 24); Controls.Add(t);
        return t;
    }
    void Btn(string text, int x, int y, int w, EventHandler click) {
        Button b = new Button(); b.Text = text; b.FlatStyle = FlatStyle.Flat; b.Location = new Point(x, y); b.Size = new Size(w, 26);
        b.Click += click; Controls.Add(b);
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // Draws a one-pixel border just inside the edge, since the form has no system frame.
        using (Pen p = new Pen(Color.FromArgb(200, 205, 214))) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    }
}
