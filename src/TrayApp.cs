/*
 * A hidden Windows Forms window that exists only to host a tray icon watching a local HTTP
 * service. A 4-second timer polls /api/tasks, counts running and total tasks by text matching on
 * the raw response, and updates the tooltip only when either count changes. Two failed polls in a
 * row close the app. The exit menu item posts /api/shutdown, force-kills three named processes
 * with taskkill, then exits. The exiting flag stops poll failures from triggering a second exit
 * while that runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// 企微表格监控 系统托盘常驻：状态监控 / 打开配置页 / 退出全部。
// 托盘启动后隐藏窗口；轮询 /api/tasks 显示运行中/总任务数，连续 2 次（≈8 秒）
// 检测不到服务时自退。退出时调 /api/shutdown 终止服务，并再兜底杀相关进程
// （wecom-monitor、bf_wecom_fill_host、wecom-cli）。
class TrayApp : Form
{
    /// <summary>
    /// Both the polling requests and the page opened in the browser use this address.
    /// </summary>
    private const string BaseUrl = "http://localhost:3210";
    private NotifyIcon tray;
    private System.Windows.Forms.Timer timer;
    /// <summary>
    /// Counts consecutive failed polls and is reset to zero by any successful one.
    /// </summary>
    private int failCount = 0;
    /// <summary>
    /// Counts are never negative, so these -1 starting values make the first successful poll always
    /// set the tooltip.
    /// </summary>
    private int runningCount = -1;
    private int totalCount = -1;
    private bool exiting = false;

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApp());
    }

    private TrayApp()
    {
        // Under Mono, ShowInTaskbar in OnLoad leaves the form's first window mapped; starting
        // minimized keeps it unmapped.
        WindowState = FormWindowState.Minimized;
        tray = new NotifyIcon();
        tray.Icon = CreateIcon();
        tray.Text = "企微表格监控";
        tray.Visible = true;
        tray.MouseDoubleClick += delegate(object s, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) OpenPage();
        };

        ContextMenu cm = new ContextMenu();
        cm.MenuItems.Add("打开配置页", delegate(object s, EventArgs e) { OpenPage(); });
        cm.MenuItems.Add("-");
        cm.MenuItems.Add("退出", delegate(object s, EventArgs e) { RequestExit(); });
        tray.ContextMenu = cm;

        timer = new System.Windows.Forms.Timer();
        timer.Interval = 4000;
        timer.Tick += delegate(object s, EventArgs e) { Poll(); };
        // This immediate poll sets the tooltip before the first tick. If the service is down at
        // startup, this counts as one failure, so one failed tick later the app exits.
        Poll();
        timer.Start();
    }

    private void Poll()
    {
        string body;
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/api/tasks");
            req.Method = "GET";
            // The UI timer runs Poll on the UI thread, so this 3-second limit keeps a hung request
            // shorter than the 4-second interval.
            req.Timeout = 3000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                body = sr.ReadToEnd();
            }
        }
        catch
        {
            // 服务不可达（例如被外部 kill）→ 自退
            if (!exiting && ++failCount >= 2)
            {
                tray.Visible = false;
                Application.Exit();
            }
            return;
        }
        failCount = 0;

        // Counts are substring matches, not JSON parsing. For example, three "id":"task_ entries
        // with one "running":true give "1/3". Any whitespace after a colon would not match.
        int running = Regex.Matches(body, "\"running\":true").Count;
        int total = Regex.Matches(body, "\"id\":\"task_").Count;
        if (running != runningCount || total != totalCount)
        {
            runningCount = running;
            totalCount = total;
            string txt = total > 0
                ? "企微表格监控：" + running + "/" + total + " 个任务运行中"
                : "企微表格监控（暂无任务）";
            // In .NET Framework, NotifyIcon rejects tooltip text longer than 63 characters, so the
            // text is cut to that length.
            tray.Text = txt.Length > 63 ? txt.Substring(0, 63) : txt;
        }
    }

    private void OpenPage()
    {
        // A failed browser launch is ignored so the tray keeps running.
        try { ProcessStart(BaseUrl); } catch { }
    }

    private void RequestExit()
    {
        // Ignores a second exit click while the blocking shutdown request is still pending.
        if (exiting) return;
        exiting = true;
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/api/shutdown");
            req.Method = "POST";
            req.Timeout = 2000;
            // The response body is not read. A timeout or an unreachable service is swallowed, so
            // the process kill still runs.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { }
        }
        catch { }
        KillAllRelated();
        tray.Visible = false;
        Application.Exit();
    }

    private static void KillAllRelated()
    {
        string[] targets = { "wecom-monitor.exe", "bf_wecom_fill_host.exe", "wecom-cli.exe" };
        foreach (string exe in targets)
        {
            try
            {
                // /F forces termination and /T also ends child processes. Each image is killed
                // separately with up to 3 seconds' wait, so a missing process does not block the
                // rest.
                ProcessStartInfo psi = new ProcessStartInfo("taskkill", "/IM " + exe + " /F /T");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi)) p.WaitForExit(3000);
            }
            catch { }
        }
    }

    private static void ProcessStart(string url)
    {
        // Shell execute opens the URL in the default browser; Mono on Linux hands a URL to no
        // browser, so there xdg-open is given it.
        ProcessStartInfo psi = Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", url)
            : new ProcessStartInfo(url);
        psi.UseShellExecute = true;
        Process.Start(psi);
    }

    private static Icon CreateIcon()
    {
        using (Bitmap bmp = new Bitmap(16, 16))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(15, 118, 110)))
            {
                // Builds a rounded square from four 4-pixel corner arcs, going clockwise from the
                // top-left.
                System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
                int d = 4;
                gp.AddArc(0, 0, d, d, 180, 90);
                gp.AddArc(16 - d, 0, d, d, 270, 90);
                gp.AddArc(16 - d, 16 - d, d, d, 0, 90);
                gp.AddArc(0, 16 - d, d, d, 90, 90);
                gp.CloseFigure();
                g.FillPath(bg, gp);
            }
            using (SolidBrush fg = new SolidBrush(Color.White))
            {
                // Three white bars of heights 5, 8 and 6 all end at y=13, drawing a small bar
                // chart.
                g.FillRectangle(fg, 3, 8, 2, 5);
                g.FillRectangle(fg, 7, 5, 2, 8);
                g.FillRectangle(fg, 11, 7, 2, 6);
            }
            return Icon.FromHandle(bmp.GetHicon());
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        // Application.Run shows the form after OnLoad returns, so it is hidden only once that is done.
        BeginInvoke(new MethodInvoker(Hide));
        ShowInTaskbar = false;
        base.OnLoad(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (timer != null) timer.Dispose();
            // Hiding the icon before disposing it removes it from the notification area.
            if (tray != null) { tray.Visible = false; tray.Dispose(); }
        }
        base.Dispose(disposing);
    }
}
