/*
 * Serves test files over HTTP on a free loopback port: tests register content by name with Add or
 * AddManifest and point clients at the URLs it returns. The constructor starts an HttpListener and
 * a background thread that accepts requests. Each request is answered on a thread-pool thread from
 * the files dictionary, which a lock protects because tests add files while requests are read.
 * Dispose closes the listener, and that ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SoftwareUpdateLib.Tests
{
  /// <summary>An update server on 127.0.0.1 that serves the files it is given, and 404 for others.</summary>
  internal sealed class UpdateServer : IDisposable
  {
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

    public UpdateServer()
    {
      // Binding to port 0 makes the system choose a free port; the probe is stopped at once so
      // that HttpListener can take that port.
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();

      this.BaseUrl = "http://127.0.0.1:" + port + "/";
      this.listener.Prefixes.Add(this.BaseUrl);
      this.listener.Start();
      // A background thread does not keep the test process alive if the loop is still waiting.
      new Thread(this.Serve) { IsBackground = true }.Start();
    }

    public string BaseUrl { get; private set; }

    /// <summary>Gets or sets the file served slowly, in small chunks, so that a download of it can be cancelled.</summary>
    public string SlowFile { get; set; }

    public string Url(string fileName)
    {
      return this.BaseUrl + fileName;
    }

    /// <summary>
    /// A second Add under the same name replaces the earlier content.
    /// </summary>
    public string Add(string fileName, byte[] content)
    {
      lock (this.files)
      {
        this.files[fileName] = content;
      }

      return this.Url(fileName);
    }

    /// <summary>
    /// The packages are joined inside a single Manifest element, and the result is served as
    /// manifest.xml.
    /// </summary>
    public string AddManifest(params string[] packages)
    {
      return this.Add("manifest.xml", Encoding.UTF8.GetBytes("<Manifest>" + string.Concat(packages) + "</Manifest>"));
    }

    /// <summary>An UpgradePackage element; downloads are given as language, URL pairs.</summary>
    public static string Package(string productName, string version, params string[] downloads)
    {
      StringBuilder urls = new StringBuilder();
      // Reads the arguments in pairs: for ("en", url) it writes one URL element with Language="en"
      // holding url.
      for (int i = 0; i < downloads.Length; i += 2)
      {
        urls.AppendFormat("<URL Language=\"{0}\">{1}</URL>", downloads[i], downloads[i + 1]);
      }

      return string.Format("<UpgradePackage ProductName=\"{0}\" Date=\"2026-11-30\" Version=\"{1}\" Platform=\"x64\"><InstallURL>{2}</InstallURL><InstallParameters>/quiet</InstallParameters></UpgradePackage>", productName, version, urls);
    }

    public void Dispose()
    {
      this.listener.Close();
    }

    /// <summary>
    /// GetContext throws once Dispose has closed the listener, and that exception ends the loop.
    /// </summary>
    private void Serve()
    {
      while (true)
      {
        HttpListenerContext context;
        try
        {
          context = this.listener.GetContext();
        }
        catch (Exception)
        {
          return;
        }

        // Answering on the pool keeps a slow file from holding up other requests, such as the
        // manifest.
        ThreadPool.QueueUserWorkItem(state => this.Answer(context));
      }
    }

    private void Answer(HttpListenerContext context)
    {
      // The URL path without its leading slash is the name that Add stored.
      string name = context.Request.Url.AbsolutePath.TrimStart('/');
      byte[] content;
      lock (this.files)
      {
        this.files.TryGetValue(name, out content);
      }

      try
      {
        // Checked before the lookup result is used, so the slow file is served even when no
        // content was added under its name.
        if (name == this.SlowFile)
        {
          // 10 MB in 10 KB chunks, 20 ms apart: over three minutes unless the client stops reading.
          context.Response.ContentLength64 = 10240 * 1024;
          byte[] chunk = new byte[10240];
          for (int i = 0; i < 1024; i++)
          {
            context.Response.OutputStream.Write(chunk, 0, chunk.Length);
            context.Response.OutputStream.Flush();
            Thread.Sleep(20);
          }
        }
        else if (content == null)
        {
          context.Response.StatusCode = 404;
        }
        else
        {
          context.Response.ContentLength64 = content.Length;
          context.Response.OutputStream.Write(content, 0, content.Length);
        }

        context.Response.Close();
      }
      catch (Exception)
      {
        // the client went away
      }
    }
  }
}
