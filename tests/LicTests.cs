/*
 * Checks Lic's state handling and Upd's download check against a local Srv, pointing Lic.ServerUrl
 * at it and setting the relevant static fields in each test. UpdTests points Upd's file paths at a
 * fresh temporary folder for each check, so runs never see each other's files.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LicTests {
    [Fact]
    public void StartReportSetsStateLockAndCache() {
        // The server reports an expired trial; the report must lock the strip and set the locked
        // short status line.
        using (Srv s = new Srv(p => p == "/api/report" ? Srv.U("{\"lic\":\"expired\",\"kind\":\"trial\",\"expire\":\"2026-12-01 00:00:00\",\"days_left\":0}") : null)) {
            Lic.ServerUrl = s.Url; Lic.State = "unknown"; Lic.Locked = false;
            Lic.Report("start", 0);
            Assert.Equal("expired", Lic.State);
            Assert.True(Lic.Locked);
            Assert.Equal("试用已到期 · 点此激活", Lic.ShortStateLine());
            // Clears the in-memory state so only LoadCache can restore it, which checks that the
            // report's answer was cached.
            Lic.State = "unknown"; Lic.Locked = false; Lic.Expire = ""; Lic.Kind = "";
            Lic.LoadCache();
            Assert.Equal("expired", Lic.State);
            Assert.True(Lic.Locked);
            // ExpireDay is expected to keep only the date part of the cached expire value.
            Assert.Equal("2026-12-01", Lic.ExpireDay());
        }
    }

    [Fact]
    public void UnreachableServerKeepsStateAndSetsMsg() {
        // The server is disposed at once, leaving a port with nothing listening, so the report
        // cannot connect.
        using (Srv s = new Srv(p => null)) Lic.ServerUrl = s.Url;   // 已关闭的端口
        Lic.State = "paid"; Lic.Locked = false; Lic.Msg = "";
        Lic.Report("start", 0);
        Assert.Equal("paid", Lic.State);
        Assert.False(Lic.Locked);
        // A failed report keeps the previous state and lock and only records a message.
        Assert.NotEqual("", Lic.Msg);
    }

    [Fact]
    public void NeedWarnRules() {
        Lic.warnDay = "";
        // Each row is state, days left and expected result: expired and blocked warn, paid warns
        // at 5 but not at 6 or 0, trial warns at 2 but not at 3, and unknown does not warn.
        object[][] cases = {
            new object[] { "expired", 0, true }, new object[] { "blocked", 0, true },
            new object[] { "paid", 5, true }, new object[] { "paid", 6, false }, new object[] { "paid", 0, false },
            new object[] { "trial", 2, true }, new object[] { "trial", 3, false }, new object[] { "unknown", 0, false } };
        foreach (object[] c in cases) {
            Lic.State = (string)c[0]; Lic.DaysLeft = (int)c[1];
            Assert.True((bool)c[2] == Lic.NeedWarn(), c[0] + " " + c[1]);
        }
        // With warnDay set to today's date, even an expired state does not warn again.
        Lic.State = "expired"; Lic.warnDay = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.False(Lic.NeedWarn());
    }

    [Fact]
    public void ActivateRefusedKeepsLockAcceptedUnlocks() {
        string answer = "{\"ok\":0,\"msg\":\"激活码无效\"}";
        using (Srv s = new Srv(p => p == "/api/activate" ? Srv.U(answer) : null)) {
            Lic.ServerUrl = s.Url; Lic.State = "expired"; Lic.Locked = true;
            // A refusal returns the server's message and leaves the lock and state unchanged.
            Assert.Equal("激活码无效", Lic.Activate("ABC"));
            Assert.True(Lic.Locked);
            Assert.Equal("expired", Lic.State);
            // The lambda reads answer on every request, so reassigning it changes the server's
            // reply for the next call.
            answer = "{\"ok\":1,\"lic\":\"paid\",\"expire\":\"2027-12-13\"}";
            Assert.Equal("OK", Lic.Activate("ABC"));
            Assert.False(Lic.Locked);
            Assert.Equal("paid", Lic.State);
        }
    }
}

public class UpdTests {
    static byte[] exe = Srv.U("new build");
    const string Sha = "B0E3B2A2D8B5A1E6B8D76D6C08C3B0F1A8AE6BC9E9C0FA7F0A65B2E9B6D7A2C1";

    /// <summary>
    /// Each check uses a new folder under the temp path; the server returns version JSON carrying
    /// the given hash and serves fixed bytes for the download.
    /// </summary>
    static void Check(string sha) {
        string dir = Path.Combine(Path.GetTempPath(), "panyan-upd-" + Guid.NewGuid().ToString("N"));
        Upd.BaseDir = dir; Upd.NewExe = Path.Combine(dir, "new.exe"); Upd.TmpExe = Path.Combine(dir, "new.tmp");
        Upd.PendingFile = Path.Combine(dir, "pending.txt"); Upd.LastMsg = "";
        using (Srv s = new Srv(p => p == "/api/version" ? Srv.U("{\"ver\": \"9.9.9\", \"sha256\": \"" + sha + "\"}") : (p == "/api/download" ? exe : null))) {
            Lic.ServerUrl = s.Url;
            Upd.CheckOnce();
        }
    }

    [Fact]
    public void MatchingDownloadIsKeptAsPending() {
        // The lowercased hash of the served bytes matches, so the download is kept as pending
        // under the advertised version.
        Check(Lic.Sha256("new build").ToLower());
        Assert.True(Upd.HasPending());
        Assert.Equal("9.9.9", Upd.PendingVer());
        Assert.Equal(exe, File.ReadAllBytes(Upd.NewExe));
    }

    [Fact]
    public void MismatchedDownloadIsDiscarded() {
        // A hash that does not match the served bytes; neither the final file nor the temporary
        // file may remain afterwards.
        Check(Sha);
        Assert.False(Upd.HasPending());
        Assert.False(File.Exists(Upd.NewExe) || File.Exists(Upd.TmpExe));
        Assert.Equal("新版本校验失败，已放弃", Upd.LastMsg);
    }
}
