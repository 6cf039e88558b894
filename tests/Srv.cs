/*
 * Serves HTTP on a free loopback port for tests. The constructor picks the port, starts an
 * HttpListener and starts a background thread that answers each request with the bytes the given
 * function returns for its path, or 404 for null. Dispose closes the listener, which ends the
 * loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// 测试内的 HTTP 服务（127.0.0.1）：按路径回答，null 为 404
public class Srv : IDisposable {
    HttpListener l = new HttpListener();
    public string Url;
    public Srv(Func<string, byte[]> answer) {
        // Binding to port 0 lets the system choose a free port, which is read and then released
        // for the HttpListener.
        TcpListener t = new TcpListener(IPAddress.Loopback, 0); t.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
        l.Prefixes.Add(Url + "/"); l.Start();
        Thread th = new Thread(delegate() {
            while (true) {
                HttpListenerContext c;
                // GetContext throws once the listener is closed, which ends the thread.
                try { c = l.GetContext(); } catch { return; }
                byte[] b = answer(c.Request.Url.AbsolutePath);
                if (b == null) c.Response.StatusCode = 404; else c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        });
        th.IsBackground = true; th.Start();
    }
    public static byte[] U(string s) { return Encoding.UTF8.GetBytes(s); }
    public void Dispose() { l.Close(); }
}
