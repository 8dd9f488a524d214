/*
 * Tests a tray application by loading its TrayApp type through reflection. Each test builds the
 * form with its non-public constructor, then reads its private tray field or invokes private
 * methods such as Poll, RequestExit and OpenPage. A small HttpListener on port 3210 plays the
 * service, serving a JSON body the test can change and logging each request. Tests that create no
 * Service rely on nothing answering on that port, so the app's requests fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// All tests share port 3210, so they stay in this one class and never run in parallel.
public class TrayAppTests
{
    /// <summary>
    /// Resolved by assembly-qualified name, so the TrayApp assembly must be loadable by the test
    /// host; a null here makes every test fail inside Create.
    /// </summary>
    static readonly Type App = Type.GetType("TrayApp, TrayApp");

    // Plays the service: answers /api/tasks with Body and records each request's method and path.
    class Service : IDisposable
    {
        /// <summary>
        /// Volatile because the listener thread reads it on every request while a test swaps in a
        /// new body.
        /// </summary>
        public volatile string Body = "{\"tasks\":[]}";
        /// <summary>
        /// Guarded by locking the list itself, since the listener thread adds while tests read.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        readonly HttpListener listener = new HttpListener();

        public Service()
        {
            listener.Prefixes.Add("http://localhost:3210/");
            listener.Start();
            // Loops until Dispose closes the listener, which makes GetContext throw so the empty
            // catch ends the thread; being a background thread, it never keeps the test process
            // alive.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        // Entries look like "POST /api/shutdown", the form asserted in the exit
                        // test.
                        lock (Requests) Requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
                        byte[] data = Encoding.UTF8.GetBytes(Body);
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }
    }

    /// <summary>
    /// The true argument lets Activator use the non-public constructor.
    /// </summary>
    static Form Create() { return (Form)Activator.CreateInstance(App, true); }

    static NotifyIcon Tray(Form app)
    {
        return (NotifyIcon)App.GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
    }

    static void Call(Form app, string method)
    {
        // Static is included so the method is found either way; for a static method Invoke ignores
        // the instance.
        App.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(app, null);
    }

    [Fact]
    public void StartShowsTheIconAndKeepsTheFormHidden()
    {
        using (Form app = Create())
        {
            app.Show(); // as Application.Run does
            // Pumps messages for about half a second so the form's startup handling runs before
            // the checks.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(Tray(app).Visible);
            Assert.False(app.Visible);
        }
    }

    [Fact]
    public void StatusShowsRunningAndTotalTasksOrNone()
    {
        using (Service service = new Service())
        {
            service.Body = "{\"tasks\":[{\"id\":\"task_1\",\"running\":true},{\"id\":\"task_2\",\"running\":false},{\"id\":\"task_3\",\"running\":true}]}";
            using (Form app = Create())
            {
                // No Poll call precedes this, so the text was set during construction: 2 of the 3
                // tasks are running, giving "2/3".
                Assert.Equal("企微表格监控：2/3 个任务运行中", Tray(app).Text);
                service.Body = "{\"tasks\":[]}";
                Call(app, "Poll");
                Assert.Equal("企微表格监控（暂无任务）", Tray(app).Text);
            }
        }
    }

    [Fact]
    public void TwoFailedPollsInARowHideTheIcon()
    {
        using (Form app = Create())
        {
            Assert.True(Tray(app).Visible);
            // Nothing listens here, so this poll fails and the icon hides.
            Call(app, "Poll");
            Assert.False(Tray(app).Visible);
        }
        using (Form app = Create())
        {
            // A successful poll in between resets the run of failures, so the next single failure
            // leaves the icon visible.
            using (new Service()) Call(app, "Poll");
            Call(app, "Poll");
            Assert.True(Tray(app).Visible);
        }
    }

    [Fact]
    public void ExitPostsShutdownAndHidesTheIcon()
    {
        using (Service service = new Service())
        using (Form app = Create())
        {
            Call(app, "RequestExit");
            lock (service.Requests) Assert.Contains("POST /api/shutdown", service.Requests);
            Assert.False(Tray(app).Visible);
        }
        using (Form app = Create())
        {
            // With no service the shutdown POST fails, yet the icon still hides.
            Call(app, "RequestExit");
            Assert.False(Tray(app).Visible);
        }
    }

    [Fact]
    public void OpenPageHandsTheServiceUrlToTheBrowser()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        string browser = Path.Combine(dir, "browser"), opened = Path.Combine(dir, "opened");
        // The script writes its arguments to a temp file and renames it, so the polled file
        // appears only once complete.
        File.WriteAllText(browser, "#!/bin/sh\necho \"$@\" > " + opened + ".tmp; mv " + opened + ".tmp " + opened + "\n");
        System.Diagnostics.Process.Start("chmod", "+x " + browser).WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", browser);
        using (Form app = Create())
        {
            Call(app, "OpenPage");
            // Waits up to about five seconds for the script to finish.
            for (int i = 0; i < 50 && !File.Exists(opened); i++) Thread.Sleep(100);
            Assert.Contains("http://localhost:3210", File.ReadAllText(opened));
        }
    }
}
