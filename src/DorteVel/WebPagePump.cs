using System;
using System.Threading;
using System.Windows.Forms;

namespace DorteVel
{
  /// <summary>
  /// Hosts a WebBrowser on its own STA thread with a message loop, so that a page can be loaded
  /// from any thread; Completed is raised on that thread each time a document has loaded.
  /// </summary>
  internal sealed class WebPagePump : IDisposable
  {
    private readonly Thread thread;
    private SynchronizationContext context;
    private WebBrowser browser;

    public event Action<WebBrowser> Completed;

    public WebPagePump()
    {
      Exception error = null;
      using (var ready = new ManualResetEvent(false))
      {
        thread = new Thread(() =>
        {
          try
          {
            context = new WindowsFormsSynchronizationContext();
            browser = new WebBrowser();
            browser.DocumentCompleted += (s, e) => Completed?.Invoke(browser);
          }
          catch (Exception e)
          {
            error = e;
            return;
          }
          finally
          {
            ready.Set();
          }
          Application.Run();
          browser.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.WaitOne();
      }
      if (error != null)
        throw error;
    }

    public void Navigate(Uri uri)
    {
      context.Post(a => browser.Navigate(uri), null);
    }

    public void Dispose()
    {
      if (context == null || !thread.IsAlive)
        return;
      context.Post(a => Application.ExitThread(), null);
      thread.Join();
    }
  }
}
