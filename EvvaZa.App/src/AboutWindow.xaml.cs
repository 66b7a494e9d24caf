/*
 * Code-behind for the About window. The constructor fills in the version text and a shortened
 * wallet label. Click handlers show or hide the QR panel, copy the wallet string or the Discord
 * handle to the clipboard with a brief confirmation, open hyperlinks and close the window.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;

namespace EvvaZa.App;

public partial class AboutWindow : Window
{
    const string Discord = "@sample_handle";
    /// USDT в сети TRON (TRC20). Громоздкий полный адрес показываем только в подсказке.
    const string UsdtTrc20 = "TXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX";

    /// <summary>
    /// Keeps the first and last six characters of UsdtTrc20 with an ellipsis between them, so the
    /// constant must be at least six characters long.
    /// </summary>
    static string UsdtShort => UsdtTrc20[..6] + "…" + UsdtTrc20[^6..] + "  ⧉";

    public AboutWindow()
    {
        InitializeComponent();
        // ToString(3) gives major.minor.build; if the assembly has no version, "1.0.0" is shown
        // instead.
        txtVersion.Text = Loc.F("Version", typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        runUsdt.Text = UsdtShort;
        lnkUsdt.ToolTip = UsdtTrc20 + "\n" + Loc.T("UsdtTip");
    }

    void Qr_Click(object s, RoutedEventArgs e)
    {
        var open = panelQr.Visibility != Visibility.Visible;
        panelQr.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        runQr.Text = open ? Loc.T("QrHide") : "QR";
    }

    void Usdt_Click(object s, RoutedEventArgs e)
    {
        // If the clipboard throws, the handler returns without showing the confirmation.
        try { Clipboard.SetText(UsdtTrc20); }
        catch { return; }
        runUsdt.Text = UsdtShort + "  ✓ " + Loc.T("Copied"); // тот же приём, что у кнопки копирования Discord-ника
        // Each click creates its own timer, which restores the plain label once after 1.5 seconds
        // and then stops itself.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        t.Tick += (_, _) => { runUsdt.Text = UsdtShort; t.Stop(); };
        t.Start();
    }

    void Link_Click(object s, RoutedEventArgs e)
    {
        var uri = ((Hyperlink)s).NavigateUri;
        // UseShellExecute is needed for a URL to open in its default handler; any failure to
        // launch is ignored.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    void Discord_Click(object s, RoutedEventArgs e)
    {
        try { Clipboard.SetText(Discord); } catch { return; }
        runDiscord.Text = Discord + "  ✓ " + Loc.T("Copied");
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        t.Tick += (_, _) => { runDiscord.Text = Discord; t.Stop(); };
        t.Start();
    }

    void Close_Click(object s, RoutedEventArgs e) => Close();
}
