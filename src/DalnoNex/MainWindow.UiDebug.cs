/*
 * Drives the window through a fixed script of views, sizes and staged account states, writing PNG
 * screenshots and JSON check results into the given folder, then exits. The first pass renders the
 * home, servers and settings pages at three window sizes. Later stages set busy, settings and
 * trial by hand, call Render and capture through CaptureViewAsync. The sign-in and routing dialogs
 * are captured the same way, and a modal routing dialog is driven to test what it saves.
 */
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalnoNex.Core;

namespace DalnoNex;

public partial class MainWindow : Window
{
    private async Task RunUiDebugAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        TrayCheck.IsChecked = false;
        List<object> measurements = [];
        foreach (var size in new (double Width, double Height)[] { (1920.0, 1080.0), (1120.0, 800.0), (900.0, 700.0) })
        {
            Width = size.Width;
            Height = size.Height;
            foreach (var view in new[] { "home", "servers", "settings" })
            {
                Page(view);
                // The delay and UpdateLayout let the page switch and resize settle, so ActualWidth
                // and ActualHeight match the new size before rendering.
                await Task.Delay(250);
                UpdateLayout();
                var element = (FrameworkElement)Content!;
                // At 96 DPI, bitmap pixels equal layout units, and fractional sizes are truncated.
                // Files are named by view and width, for example servers-1120.png.
                var bitmap = new RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(element);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(Path.Combine(folder, $"{view}-{size.Width}.png")))
                    encoder.Save(stream);
                // Records, for each view and width, the background, AutoButton's foreground and
                // whether the power button is enabled.
                measurements.Add(new
                {
                    view,
                    width = size.Width,
                    background = Background.ToString(),
                    button = AutoButton.Foreground.ToString(),
                    primaryEnabled = PowerButton.IsEnabled,
                });
            }
        }
        File.WriteAllText(Path.Combine(folder, "ui-check.json"), JsonSerializer.Serialize(measurements));
        Width = 1920;
        Height = 1080;
        // Each stage below changes state fields and calls Render before capturing. This first one
        // shows the busy state with an activity text on the servers page.
        busy = true;
        activity = "Проверяем отклик: 8 из 142";
        Render();
        Page("servers");
        await CaptureViewAsync(this, Path.Combine(folder, "servers-busy.png"));
        busy = false;
        settings.AccountToken = null;
        Render();
        Page("home");
        await CaptureViewAsync(this, Path.Combine(folder, "legacy-signin.png"));
        // Clearing profile, token and label together stages the welcome screen, which is captured
        // at the three widths used above.
        settings.Profile = null;
        settings.AccountToken = null;
        settings.AccountLabel = null;
        Render();
        Page("home");
        await CaptureViewAsync(this, Path.Combine(folder, "welcome-wide.png"));
        Width = 1120;
        Height = 800;
        await CaptureViewAsync(this, Path.Combine(folder, "welcome.png"));
        Width = 900;
        Height = 700;
        await CaptureViewAsync(this, Path.Combine(folder, "welcome-small.png"));
        Width = 1120;
        Height = 800;
        // A token with no profile plus a trial status stages an account that has no subscription
        // yet.
        settings.AccountToken = new string('a', 43);
        settings.AccountLabel = "Новый аккаунт";
        trial = new TrialStatus(true, null, false);
        Render();
        await CaptureViewAsync(this, Path.Combine(folder, "new-account.png"));
        var auth = new AuthDialog(this, SkipSessionAction);
        auth.Show();
        await CaptureViewAsync(auth, Path.Combine(folder, "login.png"));
        auth.PreviewMode(registration: true);
        await CaptureViewAsync(auth, Path.Combine(folder, "register.png"));
        // The dialog runs its own input scenarios and calls back with a file name for each
        // capture.
        var checks = await auth.PreviewInputChecksAsync(name => CaptureViewAsync(auth, Path.Combine(folder, name)));
        File.WriteAllText(Path.Combine(folder, "input-checks.json"), JsonSerializer.Serialize(checks));
        auth.Close();
        await CheckUiBehaviorAsync(folder);
        var routing = new RoutingDialog(this, new RoutingSettings());
        routing.Show();
        routing.PreviewPopulate();
        await CaptureViewAsync(routing, Path.Combine(folder, "routing-settings.png"));
        routing.Height = 520;
        await CaptureViewAsync(routing, Path.Combine(folder, "routing-settings-small.png"));
        routing.Close();
        var routingDefaults = new RoutingSettings();
        var saveDialog = new RoutingDialog(this, routingDefaults);
        // This is queued before ShowDialog, whose nested dispatcher loop runs it only once the
        // dialog is open. The method itself waits at ShowDialog until the dialog closes.
        _ = Dispatcher.BeginInvoke(new Action(() => saveDialog.UrlBox.Text = "   "));
        var saved = saveDialog.ShowDialog() == true;
        var saveChecks = new[]
        {
            new
            {
                passed = saved && saveDialog.Result is { Enabled: true, RussianSitesDirect: true },
                check = "routing dialog saves enabled preset",
            },
            new
            {
                passed = saveDialog.Result?.DirectDomains.SequenceEqual(new[] { "example.com", "xn--e1afmkfd.xn--p1ai" }) == true,
                check = "routing dialog normalizes typed website URLs",
            },
            new
            {
                passed = saveDialog.Result?.DirectApplications.Count == 1 && !routingDefaults.Enabled &&
                         routingDefaults.DirectApplications.Count == 0,
                check = "routing dialog saves apps without mutating original preferences",
            },
        };
        File.WriteAllText(Path.Combine(folder, "routing-ui-checks.json"), JsonSerializer.Serialize(saveChecks));
        await ExitAsync();
    }
}
