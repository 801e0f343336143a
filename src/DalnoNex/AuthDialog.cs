/*
 * A WPF window that signs a user in by one of three paths: email and password login, email
 * registration confirmed by a six-digit emailed code, or a browser handoff that polls the account
 * API until the sign-in is approved. Each successful path passes the resulting AccountSession to
 * the accept callback and closes the window only after that callback completes. The flags working,
 * closed, committed, cancellingBrowser and acceptingBrowser, together with the challenge field,
 * decide which controls are enabled and which stage is shown. Configure resets the window to a
 * login or registration form, and CodeStage switches the code-entry stage on or off. Closing the
 * window cancels pending requests through life and, unless a browser sign-in was delivered or is
 * being accepted, asks the server to cancel it.
 */
using System.Diagnostics;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DalnoNex;

public sealed class AuthDialog : Window
{
    /// <summary>
    /// Owned by this window and disposed in the Closed handler, so any call made after closing
    /// creates its own AccountApi instead.
    /// </summary>
    private readonly AccountApi api = new();
    /// <summary>
    /// Cancelled when the window closes; every request passes its token, and each browser attempt
    /// links its own source to it.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    /// <summary>
    /// Receives the session, a label (the typed email, or a fixed account label for browser
    /// sign-in) and a token; the dialog awaits it before setting committed.
    /// </summary>
    private readonly Func<AccountSession, string, CancellationToken, Task> accept;
    private readonly StackPanel form = new(), browser = new(), methodGroup = new();
    private readonly Button loginTab = new() { Content = "Вход" }, registerTab = new() { Content = "Регистрация" },
        reset = new() { Content = "Забыли пароль?" };
    private readonly TextBlock title = new() { FontSize = 25, FontWeight = FontWeights.SemiBold }, intro = new(),
        error = new() { Foreground = new SolidColorBrush(Color.FromRgb(255, 188, 185)), Margin = new(0, 12, 0, 0) },
        browserText = new(), codeTitle = new();
    /// <summary>
    /// The six-character limit matches the six-digit prompt shown in the code stage.
    /// </summary>
    private readonly TextBox email = new(), code = new() { MaxLength = 6 };
    private readonly PasswordBox password = new(), repeat = new();
    private readonly StackPanel emailGroup = new(), passwordGroup = new(), repeatGroup = new(), consentGroup = new(), codeGroup = new();
    private readonly CheckBox consent = new() { Content = new TextBlock { Text = "Принимаю оферту и политику конфиденциальности", TextWrapping = TextWrapping.Wrap } };
    private readonly Button submit = new(), switchMode = new(), browserButton = new(), resend = new(),
        back = new() { Content = "Другой способ входа" };
    private readonly ProgressBar progress = new()
    {
        Height = 3, IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new(0, 14, 0, 0)
    };
    /// <summary>
    /// Ticks once a second from construction until close to refresh the resend countdown.
    /// </summary>
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// register is the current mode, working means a request is in flight, and closed is set in the
    /// Closed handler and checked after awaits. acceptingBrowser is true while a browser approval
    /// is being handed to accept, which stops the Closed handler from cancelling that request on
    /// the server.
    /// </summary>
    private bool register, working, closed, committed, cancellingBrowser, acceptingBrowser;
    /// <summary>
    /// StartBrowserAsync gets an attempt value from Begin and checks it with IsCurrent after each
    /// await; CancelBrowserAsync calls Invalidate so a running attempt treats itself as stale.
    /// </summary>
    private readonly AuthFlow browserFlow = new();
    /// <summary>
    /// A non-null challenge holds the registration id from RegisterStartAsync and marks the code
    /// stage. deviceSecret is the secret of the running browser attempt, kept so Back or closing
    /// can cancel it.
    /// </summary>
    private string? challenge, deviceSecret, browserUrl;
    /// <summary>
    /// resendAt is the earliest moment a new code may be requested; its default is the minimum
    /// value, so there is no wait until a code has been sent.
    /// </summary>
    private DateTimeOffset resendAt, browserExpires;
    /// <summary>
    /// The linked token source of the current browser attempt, so CancelBrowserAsync can cancel it
    /// from outside.
    /// </summary>
    private CancellationTokenSource? browserLife;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);

    public AuthDialog(Window owner, Func<AccountSession, string, CancellationToken, Task> accept, bool register = false)
    {
        this.accept = accept;
        Owner = owner;
        Title = "Вход в Cosmos";
        Width = 520;
        Height = 650;
        MinWidth = 500;
        MinHeight = 570;
        ResizeMode = ResizeMode.NoResize;
        // Caps the height to the work area minus 45 without going below MinHeight: a 1040 work
        // area gives 995, and a 600 one gives 555, which becomes 570.
        MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 45);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)FindResource("CosmosWindow");
        // The native handle exists only from SourceInitialized onward, so the attribute (id 20,
        // value 1, size of an int) is set here.
        SourceInitialized += (_, _) =>
        {
            var enabled = 1;
            DwmSetWindowAttribute(
                new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref enabled, 4);
        };

        var root = new StackPanel { Margin = new(25, 22, 25, 16) };
        var brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 0, 0, 16) };
        var mark = new Canvas { Width = 36, Height = 30, Margin = new(0, 0, 10, 0) };
        mark.Children.Add(new Ellipse { Width = 25, Height = 25, Fill = (Brush)FindResource("Accent"), Margin = new(5, 2, 0, 0) });
        mark.Children.Add(new Ellipse { Width = 36, Height = 12, Stroke = new SolidColorBrush(Color.FromRgb(229, 228, 255)),
            StrokeThickness = 1.7, Margin = new(0, 8, 0, 0), RenderTransform = new RotateTransform(-25, 18, 6) });
        brand.Children.Add(mark);
        brand.Children.Add(new TextBlock
        {
            Text = "DALNONEX", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center
        });
        root.Children.Add(brand);
        root.Children.Add(title);
        intro.Margin = new(0, 7, 0, 18);
        intro.Foreground = (Brush)FindResource("Muted");
        intro.FontSize = 13;
        root.Children.Add(intro);

        // A two-column grid that holds the login and registration tabs; clicking a tab calls
        // Configure for that mode.
        var switcher = new Grid { Margin = new(3) };
        switcher.ColumnDefinitions.Add(new());
        switcher.ColumnDefinitions.Add(new());
        loginTab.Padding = registerTab.Padding = new(12, 10, 12, 10);
        loginTab.Margin = registerTab.Margin = new(3);
        Grid.SetColumn(registerTab, 1);
        loginTab.Click += (_, _) => Configure(false);
        registerTab.Click += (_, _) => Configure(true);
        switcher.Children.Add(loginTab);
        switcher.Children.Add(registerTab);
        root.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(15, 21, 37)), CornerRadius = new(12),
            Margin = new(0, 0, 0, 15), Child = switcher });
        root.Children.Add(form);
        root.Children.Add(browser);
        root.Children.Add(error);
        root.Children.Add(progress);
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(21, 29, 48)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(46, 55, 78)),
            BorderThickness = new(1), CornerRadius = new(19), Margin = new(12, 12, 12, 8), Child = root
        };
        // The scroll viewer lets the card scroll when Configure's height is clamped by MaxHeight.
        Content = new ScrollViewer
        {
            Content = card,
            Background = (Brush)FindResource("Bg"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // Each label and input sits in its own group panel, so CodeStage can hide or show both
        // together.
        AddField(emailGroup, "Электронная почта", email);
        form.Children.Add(emailGroup);
        AutomationProperties.SetName(email, "Электронная почта");
        AddField(passwordGroup, "Пароль", password);
        form.Children.Add(passwordGroup);
        AutomationProperties.SetName(password, "Пароль");
        AddField(repeatGroup, "Повторите пароль", repeat);
        form.Children.Add(repeatGroup);
        consent.FontSize = 12;
        consent.Margin = new(0, 4, 0, 2);
        consentGroup.Children.Add(consent);
        var documents = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Launch reports any start failure as AccountApiException, so each click handler catches
        // only that type and shows its message in the error line.
        foreach (var item in new (string Title, string Url)[] { ("Оферта", "https://vendor-portal.example/offer"),
                                                                ("Конфиденциальность", "https://vendor-portal.example/privacy") })
        {
            var document = new Button
            {
                Content = item.Title, Padding = new(3, 3, 10, 3), Background = Brushes.Transparent,
                BorderThickness = new(0), FontSize = 11
            };
            document.Click += (_, _) => { try { Launch(item.Url); } catch (AccountApiException e) { error.Text = e.Message; } };
            documents.Children.Add(document);
        }
        consentGroup.Children.Add(documents);
        form.Children.Add(consentGroup);
        reset.Background = Brushes.Transparent;
        reset.BorderThickness = new(0);
        reset.FontSize = 12;
        reset.Padding = new(0, 4, 0, 6);
        reset.HorizontalAlignment = HorizontalAlignment.Right;
        reset.Click += (_, _) => { try { Launch("https://vendor-portal.example/cabinet"); } catch (AccountApiException e) { error.Text = e.Message; } };
        form.Children.Add(reset);
        codeTitle.Margin = new(0, 10, 0, 12);
        codeGroup.Children.Add(codeTitle);
        codeGroup.Children.Add(code);
        resend.Margin = new(0, 10, 0, 0);
        resend.Background = Brushes.Transparent;
        resend.BorderThickness = new(0);
        resend.FontSize = 12;
        // ResendAsync catches its own exceptions, so this async lambda does not throw out of the
        // event.
        resend.Click += async (_, _) => await ResendAsync();
        codeGroup.Children.Add(resend);
        form.Children.Add(codeGroup);
        submit.Style = (Style)FindResource("Primary");
        submit.Margin = new(0, 14, 0, 0);
        submit.Height = 46;
        // IsDefault makes Enter trigger SubmitAsync from any field.
        submit.IsDefault = true;
        submit.Click += async (_, _) => await SubmitAsync();
        form.Children.Add(submit);

        var divider = new Grid { Margin = new(0, 18, 0, 12) };
        divider.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(52, 61, 84)), VerticalAlignment = VerticalAlignment.Center });
        divider.Children.Add(new TextBlock { Text = "  или  ", Background = new SolidColorBrush(Color.FromRgb(21, 29, 48)),
            Foreground = (Brush)FindResource("Muted"), HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 });
        methodGroup.Children.Add(divider);
        browserButton.Content = "Войти через Telegram / сайт  ↗";
        browserButton.Height = 43;
        browserButton.Click += async (_, _) => await StartBrowserAsync();
        methodGroup.Children.Add(browserButton);
        form.Children.Add(methodGroup);

        browser.Children.Add(new TextBlock { Text = "Завершите вход в браузере", FontSize = 22,
            FontWeight = FontWeights.SemiBold, Margin = new(0, 12, 0, 18) });
        browser.Children.Add(browserText);
        var reopen = new Button { Content = "Открыть страницу ещё раз", Margin = new(0, 20, 0, 12) };
        reopen.Click += (_, _) => { try { if (browserUrl is not null) Launch(browserUrl); } catch (AccountApiException e) { error.Text = e.Message; } };
        browser.Children.Add(reopen);
        // Back waits for the server-side cancel to finish. If the window is still open, it then
        // calls Configure with the current mode, which restores the form and clears challenge.
        back.Click += async (_, _) => { await CancelBrowserAsync(); if (!closed) Configure(register); };
        browser.Children.Add(back);
        // The seconds left are truncated but never shown as less than 1: 59.7 s left shows 59, and
        // 0.4 s left shows 1. The button is enabled only when idle and once the wait has passed.
        clock.Tick += (_, _) =>
        {
            resend.Content = DateTimeOffset.UtcNow < resendAt
                ? $"Повторный код через {Math.Max(1, (int)(resendAt - DateTimeOffset.UtcNow).TotalSeconds)} с"
                : "Отправить код ещё раз";
            resend.IsEnabled = !working && DateTimeOffset.UtcNow >= resendAt;
        };
        clock.Start();
        // closed is set first so continuations of pending awaits stop touching the UI. Cancelling
        // the tokens ends pending requests. The api is disposed before the server-side cancel,
        // which is why CancelAfterCloseAsync creates its own client and runs in the background.
        Closed += (_, _) =>
        {
            closed = true;
            browserFlow.Close();
            life.Cancel();
            browserLife?.Cancel();
            clock.Stop();
            password.Clear();
            repeat.Clear();
            api.Dispose();
            if (!committed && !acceptingBrowser && deviceSecret is not null) _ = CancelAfterCloseAsync(deviceSecret);
        };
        Configure(register);
        Loaded += (_, _) => email.Focus();
        // Escape is marked handled and closes the window, which runs the Closed cleanup above.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    /// <summary>
    /// Gives every input the same height and spacing under its small label.
    /// </summary>
    private static void AddField(Panel panel, string label, Control input)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new(0, 0, 0, 6), FontSize = 12 });
        input.Margin = new(0, 0, 0, 10);
        input.Height = 44;
        panel.Children.Add(input);
    }

    /// <summary>
    /// With verifying true, only the code group is shown. With false, email and password come back,
    /// the repeat and consent groups show only in registration, and the reset link shows only in
    /// login. The title is changed only for verifying; Configure sets it otherwise.
    /// </summary>
    private void CodeStage(bool verifying)
    {
        emailGroup.Visibility = passwordGroup.Visibility = verifying ? Visibility.Collapsed : Visibility.Visible;
        repeatGroup.Visibility = consentGroup.Visibility = register && !verifying ? Visibility.Visible : Visibility.Collapsed;
        codeGroup.Visibility = verifying ? Visibility.Visible : Visibility.Collapsed;
        code.Height = 48;
        methodGroup.Visibility = verifying ? Visibility.Collapsed : Visibility.Visible;
        reset.Visibility = !register && !verifying ? Visibility.Visible : Visibility.Collapsed;
        if (verifying)
        {
            title.Text = "Подтвердите почту";
            intro.Text = "Осталось ввести код из письма.";
            // The layout is updated first, so BringIntoView scrolls using the newly visible code
            // group's real position.
            UpdateLayout();
            codeGroup.BringIntoView();
            code.Focus();
        }
    }

    /// <summary>
    /// Clears challenge, the code, the repeated password and consent, so switching tabs always
    /// starts a fresh attempt with no code stage. Email and password are kept.
    /// </summary>
    private void Configure(bool registration)
    {
        register = registration;
        challenge = null;
        code.Clear();
        repeat.Clear();
        consent.IsChecked = false;
        form.Visibility = Visibility.Visible;
        browser.Visibility = Visibility.Collapsed;
        codeGroup.Visibility = Visibility.Collapsed;
        CodeStage(false);
        title.Text = register ? "Создать аккаунт" : "Войти в аккаунт";
        // Registration needs room for the extra groups, so it asks for 742 instead of 650, still
        // capped by MaxHeight.
        Height = Math.Min(register ? 742 : 650, MaxHeight);
        intro.Text = register ? "Один аккаунт для всех ваших устройств." : "Ваша подписка появится автоматически.";
        // FindResource(typeof(Button)) returns the default implicit Button style; the active tab
        // gets the Primary style.
        loginTab.Style = (Style)FindResource(register ? typeof(Button) : "Primary");
        registerTab.Style = (Style)FindResource(register ? "Primary" : typeof(Button));
        submit.Content = register ? "Создать аккаунт" : "Войти";
        switchMode.Content = register ? "Уже есть аккаунт? Войти" : "Первый раз? Создать аккаунт";
        error.Text = "";
        SetWorking(false);
    }

    /// <summary>
    /// While a challenge exists, the credential inputs stay disabled even when idle, so ResendAsync
    /// sends the same email and password that created the challenge.
    /// </summary>
    private void SetWorking(bool value)
    {
        working = value;
        loginTab.IsEnabled = registerTab.IsEnabled = !value;
        submit.IsEnabled = !value;
        switchMode.IsEnabled = !value;
        browserButton.IsEnabled = !value;
        email.IsEnabled = !value && challenge is null;
        password.IsEnabled = !value && challenge is null;
        repeat.IsEnabled = !value && challenge is null;
        consent.IsEnabled = !value && challenge is null;
        code.IsEnabled = !value;
        progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Registration takes two submits (start, then verify the code); login takes one. Every await
    /// is followed by a closed check before touching the window.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (working || closed) return;
        error.Text = "";
        if (!MailAddress.TryCreate(email.Text.Trim(), out var parsed) || parsed.Address != email.Text.Trim())
        {
            error.Text = "Введите адрес вашей постоянной электронной почты.";
            return;
        }
        // && binds tighter than ||. A password is required except in the code stage, and
        // registration also needs at least 8 characters.
        if (challenge is null && string.IsNullOrEmpty(password.Password) ||
            register && challenge is null && password.Password.Length < 8)
        {
            error.Text = "Введите пароль" + (register ? " не короче 8 символов." : ".");
            return;
        }
        // A password mismatch is reported before missing consent.
        if (register && challenge is null && (password.Password != repeat.Password || consent.IsChecked != true))
        {
            error.Text = password.Password != repeat.Password ? "Пароли не совпадают." : "Подтвердите согласие с документами.";
            return;
        }
        SetWorking(true);
        try
        {
            // The first registration step stores the challenge id, starts a 60 s resend wait and
            // shows the code stage; the finally block then re-enables the controls.
            if (register && challenge is null)
            {
                var started = await api.RegisterStartAsync(email.Text.Trim(), password.Password, life.Token);
                if (closed) return;
                challenge = started.Id;
                codeTitle.Text = "Введите 6 цифр из письма на " + email.Text.Trim();
                resendAt = DateTimeOffset.UtcNow.AddSeconds(60);
                submit.Content = "Подтвердить почту и войти";
                CodeStage(true);
                return;
            }
            // challenge is non-null here because the first-step branch above returned.
            var session = register ? await api.RegisterVerifyAsync(challenge!, code.Text.Trim(), life.Token)
                                   : await api.LoginAsync(email.Text.Trim(), password.Password, life.Token);
            // A result that arrives after cancellation is discarded rather than accepted.
            life.Token.ThrowIfCancellationRequested();
            if (closed) return;
            // committed is set only after accept completes; if accept throws, its message is shown
            // and the window stays open.
            await accept(session, email.Text.Trim(), life.Token);
            committed = true;
            if (!closed) Close();
        }
        catch (OperationCanceledException) when (closed) { }
        catch (Exception e)
        {
            if (!closed)
            {
                // When AuthFlow reports the registration as expired, the challenge is dropped and
                // the form returns to the credential stage. The next submit then starts a new
                // registration, with no resend wait.
                if (AuthFlow.RegistrationExpired(e))
                {
                    challenge = null;
                    code.Clear();
                    CodeStage(false);
                    submit.Content = "Получить новый код на почту";
                    resendAt = DateTimeOffset.MinValue;
                }
                error.Text = Message(e);
            }
        }
        finally
        {
            // If the window is still in the code stage after the request, focus goes back to the
            // code input.
            if (!closed)
            {
                SetWorking(false);
                if (challenge is not null)
                {
                    code.Focus();
                    codeGroup.BringIntoView();
                }
            }
        }
    }

    /// <summary>
    /// Runs only when idle, in the code stage and after the wait. It restarts registration with the
    /// same locked credentials, replaces the challenge id, clears the typed code and restarts the
    /// 60 s wait.
    /// </summary>
    private async Task ResendAsync()
    {
        if (working || closed || challenge is null || DateTimeOffset.UtcNow < resendAt) return;
        SetWorking(true);
        try
        {
            var started = await api.RegisterStartAsync(email.Text.Trim(), password.Password, life.Token);
            if (closed) return;
            challenge = started.Id;
            code.Clear();
            resendAt = DateTimeOffset.UtcNow.AddSeconds(60);
            error.Text = "Новый код отправлен.";
        }
        catch (Exception e) { if (!closed) error.Text = Message(e); }
        finally { if (!closed) SetWorking(false); }
    }

    /// <summary>
    /// Each attempt gets a fresh device secret and a token source linked to life, so closing the
    /// window cancels it too. Both are published in fields so Back or the Closed handler can reach
    /// them.
    /// </summary>
    private async Task StartBrowserAsync()
    {
        if (working || closed || cancellingBrowser) return;
        SetWorking(true);
        error.Text = "";
        var attempt = browserFlow.Begin();
        var secret = AccountApi.CreateDeviceSecret();
        var attemptLife = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        try
        {
            deviceSecret = secret;
            browserLife = attemptLife;
            var delivered = false;
            try
            {
                var started = await api.StartBrowserAsync(secret, attemptLife.Token);
                // After each await, an attempt that is no longer current returns without touching
                // the UI, because Back or a newer attempt now owns it.
                if (!browserFlow.IsCurrent(attempt)) return;
                browserUrl = started.BrowserUrl;
                browserExpires = started.ExpiresAt;
                form.Visibility = Visibility.Collapsed;
                browser.Visibility = Visibility.Visible;
                browserText.Text = "Войдите в свой аккаунт и нажмите «Подключить компьютер»." +
                    "\n\nКод этого окна: " + started.VerificationCode +
                    "\n\nПосле подтверждения подписка появится здесь автоматически. Копировать ссылки не нужно.";
                Launch(browserUrl);
                // Polls every 2.5 s until the server's expiry time. Errors that AuthFlow.Retryable
                // accepts show a notice and keep polling. Approval with an account goes to accept.
                // Terminal statuses, or reaching the expiry time, end with the same expiry error.
                while (DateTimeOffset.UtcNow < started.ExpiresAt && browserFlow.IsCurrent(attempt))
                {
                    // Cancelling the token makes Delay throw OperationCanceledException, which the
                    // catch below swallows silently.
                    await Task.Delay(2500, attemptLife.Token);
                    BrowserAuthPoll poll;
                    try { poll = await api.PollBrowserAsync(secret, attemptLife.Token); }
                    catch (Exception e) when (AuthFlow.Retryable(e))
                    {
                        if (browserFlow.IsCurrent(attempt)) error.Text = "Связь временно прервалась. Продолжаем проверять подтверждение…";
                        continue;
                    }
                    if (!browserFlow.IsCurrent(attempt)) return;
                    error.Text = "";
                    if (poll.Status == "approved" && poll.Account is not null)
                    {
                        attemptLife.Token.ThrowIfCancellationRequested();
                        if (closed) return;
                        // Back is disabled and acceptingBrowser is set, so neither Back nor
                        // closing cancels the server request while accept runs.
                        back.IsEnabled = false;
                        acceptingBrowser = true;
                        await accept(poll.Account, "Аккаунт Cosmos", attemptLife.Token);
                        committed = true;
                        delivered = true;
                        // A new client with no token is used, so the acknowledgement is still sent
                        // if the window closed during accept; any failure is ignored.
                        using var acknowledgement = new AccountApi();
                        try { await acknowledgement.AckBrowserAsync(secret, poll.Account.Token); }
                        catch { }
                        if (!closed && browserFlow.IsCurrent(attempt)) Close();
                        return;
                    }
                    // Any other status, such as a pending one, simply continues the loop.
                    if (poll.Status is "expired" or "cancelled" or "canceled" or "completed")
                        throw new AccountApiException("Срок запроса истёк. Начните вход заново.");
                }
                throw new AccountApiException("Срок запроса истёк. Начните вход заново.");
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Only the current attempt shows its error and switches back from the browser
                // panel to the form.
                if (browserFlow.IsCurrent(attempt))
                {
                    error.Text = Message(e);
                    form.Visibility = Visibility.Visible;
                    browser.Visibility = Visibility.Collapsed;
                }
            }
            finally
            {
                // An undelivered attempt is always cancelled on the server, even a stale one. The
                // shared fields are reset only by the current attempt, since a newer attempt may
                // own them.
                if (browserFlow.IsCurrent(attempt)) acceptingBrowser = false;
                if (!delivered) _ = CancelAfterCloseAsync(secret);
                if (browserFlow.IsCurrent(attempt))
                {
                    browserLife = null;
                    deviceSecret = null;
                    back.IsEnabled = true;
                    // Controls are not re-enabled while CancelBrowserAsync runs, because it
                    // manages the working state itself.
                    if (!closed && !cancellingBrowser) SetWorking(false);
                }
            }
        }
        finally { attemptLife?.Dispose(); }
    }

    /// <summary>
    /// Invalidates the attempt before cancelling it, so the attempt's continuations see it as
    /// stale. It takes the token source and secret out of the shared fields, cancels, and then
    /// awaits the server-side cancel. Controls stay disabled until that finishes.
    /// </summary>
    private async Task CancelBrowserAsync()
    {
        if (cancellingBrowser || closed) return;
        cancellingBrowser = true;
        back.IsEnabled = false;
        SetWorking(true);
        browserFlow.Invalidate();
        var attempt = browserLife;
        browserLife = null;
        attempt?.Cancel();
        var secret = deviceSecret;
        deviceSecret = null;
        browserUrl = null;
        try
        {
            if (secret is not null) await CancelAfterCloseAsync(secret);
        }
        finally
        {
            cancellingBrowser = false;
            if (!closed)
            {
                back.IsEnabled = true;
                SetWorking(false);
            }
        }
    }

    /// <summary>
    /// Uses its own client and no token, so it still runs after the window's api is disposed and
    /// life is cancelled. Failures are swallowed.
    /// </summary>
    private static async Task CancelAfterCloseAsync(string secret)
    {
        using var cleanup = new AccountApi();
        try { await cleanup.CancelBrowserAsync(secret); } catch { }
    }

    /// <summary>
    /// Network error codes get a connection hint, and any other AccountApiException shows its own
    /// text. A cancellation gets a hint about waiting too long, and anything else gets a generic
    /// retry message.
    /// </summary>
    private static string Message(Exception ex) => ex is AccountApiException
    { Code: "network_error" or "network_timeout" } ?
        "Не удалось связаться с Cosmos. Проверьте интернет. Если включён другой VPN, отключите его и повторите." :
        ex is AccountApiException ? ex.Message :
        ex is OperationCanceledException ? "Не удалось дождаться ответа. Проверьте интернет. Если включён другой VPN, отключите его и повторите." :
        "Не удалось завершить вход. Проверьте интернет и повторите попытку.";

    /// <summary>
    /// Shell execute opens the URL with the default handler. Any failure is turned into
    /// AccountApiException, so callers catch just that type.
    /// </summary>
    private static void Launch(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { throw new AccountApiException("Не удалось открыть браузер. Проверьте браузер по умолчанию в настройках Windows."); }
    }

    internal void PreviewMode(bool registration) => Configure(registration);

    /// <summary>
    /// Works only in preview mode. It fills each stage with sample values, checks that each input
    /// is usable and its text area visible, and calls capture with an image name after each stage.
    /// It throws InvalidOperationException at the first failing input, and at the end restores the
    /// login form and clears the samples.
    /// </summary>
    internal async Task<IReadOnlyList<string>> PreviewInputChecksAsync(Func<string, Task> capture)
    {
        if (!App.Preview) throw new InvalidOperationException("Input checks require isolated preview.");
        var passed = new List<string>();
        // The template's content host must be at least 1.2 times the font size tall; with FontSize
        // 14 that is 16.8. For a TextBox, the first character's rectangle must also be at least
        // one font size high.
        static void Require(Control input, string name, ref List<string> passed)
        {
            input.ApplyTemplate();
            input.UpdateLayout();
            var host = (ScrollViewer)input.Template.FindName("PART_ContentHost", input);
            if (!input.IsEnabled || !input.Focusable || host.ViewportHeight < input.FontSize * 1.2)
                throw new InvalidOperationException(name + ": text viewport is clipped or unavailable");
            if (input is TextBox box)
            {
                var line = box.GetRectFromCharacterIndex(0);
                if (line.IsEmpty || line.Height < box.FontSize)
                    throw new InvalidOperationException(name + ": caret/text line is not visible");
            }
            passed.Add(name + ": editable with visible text viewport");
        }

        Configure(false);
        email.Text = "input-check@example.invalid";
        password.Password = "InputCheck42!";
        UpdateLayout();
        Require(email, "login email", ref passed);
        Require(password, "login password", ref passed);
        await capture("login-filled.png");

        Configure(true);
        repeat.Password = "InputCheck42!";
        UpdateLayout();
        Require(email, "registration email", ref passed);
        Require(password, "registration password", ref passed);
        Require(repeat, "password confirmation", ref passed);
        await capture("register-filled.png");

        // The challenge is set directly, without a request, so the code stage can be shown.
        // SetWorking(false) after CodeStage then leaves the code input enabled and the credential
        // inputs locked.
        challenge = "synthetic-preview";
        codeTitle.Text = "Введите код из тестового письма";
        CodeStage(true);
        SetWorking(false);
        code.Text = "123456";
        UpdateLayout();
        Require(code, "confirmation code", ref passed);
        await capture("code-filled.png");

        // Configure clears the synthetic challenge and returns to login; the remaining inputs are
        // then cleared by hand.
        Configure(false);
        email.Clear();
        password.Clear();
        repeat.Clear();
        code.Clear();
        return passed;
    }
}
