/*
 * Renders the dashboard's summary page to a PNG without showing a window, returning 0 on success
 * or 2 for a rejected scale or size. It checks the requested scale against the DPI of a freshly
 * created control, builds a snapshot from one live probe and publishes one system monitor reading.
 * It then detaches the page and draws it at the requested pixel size. NativePanel draws a single
 * control into a Graphics when its host is hidden, temporarily detaching it and restoring its
 * parent and position afterwards.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace CynoRen.MemGuard;

/// <summary>
/// Снимок готового окна для визуальной проверки: рисует тем же кодом, что и
/// живое окно, на невидимый холст нужного размера, без экранных снимков.
/// </summary>
static class ShellRender
{
    internal static int RenderSummary(Config cfg, string path, bool dark, float scale, bool expert, int widthDip, int heightDip)
    {
        float probe;
        using (var ctl = new Control())
        {
            // Reading Handle creates the native window, which CreateGraphics needs in order to
            // report the real DPI. 96 DPI is scale 1, so 144 DPI gives 1.5.
            _ = ctl.Handle;
            using var pg = ctl.CreateGraphics();
            probe = pg.DpiX / 96f;
        }
        // The render is refused unless scale equals the probed value within 0.01 and the size is
        // at least 480×400 DIP. For example, scale 1.25 on a 120 DPI screen passes.
        if (scale <= 0 || widthDip < 480 || heightDip < 400 || Math.Abs(scale - probe) > 0.01f)
        {
            Console.Error.WriteLine(UiText.T("Сводка: масштаб рендера должен совпадать с системным DPI: ", "Overview: render scale must match system DPI: ") +
                probe.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) +
                UiText.T("; минимальный размер 480×400 DIP.", "; minimum size is 480×400 DIP."));
            return 2;
        }
        var probeDir = Path.Combine(ToolProfile.Root, "memguard-render-state");
        Directory.CreateDirectory(probeDir);
        UserState.Load(probeDir);
        var sample = Probe.Take();
        var families = Probe.Families(sample);
        var snap = new Snapshot { S = sample, R = families, At = sample.Utc, Smooth = sample.Pct };
        // Level follows the config thresholds: with WarnPct 80 and CritPct 90, a sample of 85
        // gives Warn, and 90 or above gives Critical.
        snap.Lv = sample.Pct >= cfg.CritPct ? Level.Critical : sample.Pct >= cfg.WarnPct ? Level.Warn : Level.Normal;
        Snapshot Take() => snap;
        using var dash = new Dashboard(Take, cfg, () => { }, () => { });
        dash.Prepare(snap, Theme.Make(dark), scale, 0, -1);
        using (var proc = new SystemMonitor())
        {
            proc.Open();
            System.Threading.Thread.Sleep(1000);
            dash.Feed.Publish(proc.Read(false, true).Clone(), DateTime.UtcNow);
        }
        dash.SetSimple(!expert);
        // Раздел и модули оболочки готовятся до снимка.
        dash.PrepareSection(3, 0, null, false);
        dash.PrepareShellModulesForRender();
        var panel = dash.DView.Page;
        // The page is taken off its parent and undocked so that the size set next is not
        // overridden by layout. For example, 480×400 DIP at scale 1.5 gives 720×600 pixels.
        panel.Dock = DockStyle.None;
        panel.Parent = null;
        panel.Size = new System.Drawing.Size((int)(widthDip * scale), (int)(heightDip * scale));
        panel.Visible = true;
        panel.Apply(dash.Feed.Snapshot);
        using var bmp = new System.Drawing.Bitmap(panel.Width, panel.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Setting the resolution to 96 times scale records the render scale in the saved PNG.
        bmp.SetResolution(96 * scale, 96 * scale);
        panel.RenderTo(bmp);
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return 0;
    }

    internal static void NativePanel(Control panel, Dashboard host, System.Drawing.Graphics g,
        System.Drawing.Point at, Action layoutReady = null)
    {
        // A visible host draws the panel itself, so only the layout callback runs.
        if (host.Visible) { layoutReady?.Invoke(); return; }
        var oldParent = panel.Parent;
        // The child index is saved so the panel returns to the same z-order position. On restore
        // it is clamped to the last valid index.
        var oldIndex = oldParent == null ? 0 : oldParent.Controls.GetChildIndex(panel);
        try
        {
            panel.Parent = null;
            panel.Visible = true;
            // Страница собирается до отрисовки: панель, не привязанная к окну,
            // без этого остаётся пустым боксом и попадает пустой в снимок.
            panel.CreateControl();
            panel.PerformLayout();
            layoutReady?.Invoke();
            // Math.Max keeps the bitmap at least 1×1, because a Bitmap cannot be created with a
            // zero width or height.
            using var bmp = new System.Drawing.Bitmap(Math.Max(1, panel.Width), Math.Max(1, panel.Height));
            panel.DrawToBitmap(bmp, panel.ClientRectangle);
            if (ChildPainter.Needed) ChildPainter.Draw(panel, bmp, System.Drawing.Point.Empty, panel.ClientRectangle);
            g.DrawImageUnscaled(bmp, at);
        }
        finally
        {
            panel.Parent = oldParent;
            if (oldParent != null) oldParent.Controls.SetChildIndex(panel, Math.Min(oldIndex, oldParent.Controls.Count - 1));
        }
    }
}
