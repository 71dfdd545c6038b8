/*
 * The notification-area icon of the dashboard. Its tooltip shows RAM use and free memory from
 * UpdateRam, a double-click opens the window, and its menu runs the dashboard's actions. The
 * callbacks come from MainWindow, which queues any work on its own dispatcher.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MemoryForgeUltimate;

public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIconService(Action show, Action clearRam, Action clearRamAndCache, Action autoOptimize, Action runAll24, Action togglePet, Func<bool> petVisible, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => show());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Clear RAM", null, (_, _) => clearRam());
        menu.Items.Add("Clear RAM + Cache", null, (_, _) => clearRamAndCache());
        menu.Items.Add("Auto Optimize", null, (_, _) => autoOptimize());
        menu.Items.Add("Run All 24", null, (_, _) => runAll24());
        var pet = menu.Items.Add("Show Resource Pet", null, (_, _) => togglePet());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());
        // The pet can also be hidden by right-clicking it, so the label is decided as the menu opens.
        menu.Opening += (_, _) => pet.Text = petVisible() ? "Hide Resource Pet" : "Show Resource Pet";
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "MemoryForge Ultimate", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => show();
    }

    public void UpdateRam(double ramPercent, double availableGb)
    {
        _icon.Text = $"MemoryForge Ultimate\nRAM {ramPercent:F0}% used • {availableGb:F1} GB free";
    }

    /// <summary>
    /// Hiding first removes the icon from the notification area at once instead of when the mouse
    /// next passes over it.
    /// </summary>
    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
