using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using JalriVex.NormiumAutoCAD.Services;
using JalriVex.NormiumAutoCAD.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalriVex.NormiumAutoCAD.Entry;

/// <summary>
/// Главный класс плагина — IExtensionApplication.
/// Управляет жизненным циклом: Initialize (при загрузке DLL) и Terminate (при выгрузке).
/// </summary>
public class NormiumExtensionApp : IExtensionApplication
{
    /// <summary>
    /// Флаг, что вкладка "Нормиум" уже создана.
    /// Защищает от повторного вызова CreateRibbonTab.
    /// </summary>
    private bool _ribbonCreated;

    /// <summary>
    /// Сервис аутентификации. Живёт пока загружен плагин.
    /// </summary>
    public static AuthService? AuthService { get; private set; }

    /// <summary>
    /// Сервис квоты. Живёт пока загружен плагин.
    /// </summary>
    public static QuotaService? QuotaService { get; private set; }

    /// <summary>
    /// Кнопка аккаунта в Ribbon. Обновляется при изменении статуса авторизации.
    /// </summary>
    private RibbonButton? _accountButton;

    /// <summary>
    /// Кнопка квоты в Ribbon. Обновляется при изменении квоты.
    /// </summary>
    private RibbonButton? _quotaButton;

    /// <summary>
    /// Общие настройки плагина. Загружаются один раз при создании вкладки Ribbon.
    /// Передаются в AuthService и QuotaService.
    /// </summary>
    public static PluginSettings? Settings { get; private set; }

    /// <summary>
    /// Вызывается автоматически при загрузке DLL в AutoCAD (через NETLOAD или автозагрузку).
    /// </summary>
    public void Initialize()
    {
        try
        {
            // Registered before anything else so that assemblies needed later in Initialize and in
            // the ribbon code can be resolved from the plugin folder.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            // Единоразовая миграция отладочных файлов из папки плагина в %AppData%\NormiumAutoCAD
            string? asmDir = Path.GetDirectoryName(typeof(NormiumExtensionApp).Assembly.Location);
            // Location can be empty for an assembly loaded from bytes; migration is skipped then
            // rather than guessing a folder.
            if (!string.IsNullOrEmpty(asmDir))
            {
                AppDataPaths.MigrateFromAssemblyDir(asmDir);
            }

            // Откладываем создание вкладки Ribbon до первого Idle-события.
            // На момент Initialize() контрол Ribbon (RibbonControl) ещё не создан WPF-ом.
            Application.Idle += OnFirstIdle;

            // Reaching this log does not mean the tab exists; tab creation happens later on Idle
            // and logs its own failures.
            PluginLogger.Log("NormiumAutoCAD initialized.");
        }
        catch (Exception ex)
        {
            // Exceptions are logged, not rethrown, so a failure here never aborts the host's
            // loading of the DLL.
            PluginLogger.LogException("NormiumExtensionApp.Initialize", ex);
        }
    }

    /// <summary>
    /// Вызывается при выгрузке DLL из AutoCAD. Сейчас ничего не делаем.
    /// </summary>
    public void Terminate()
    {
    }

    /// <summary>
    /// Runtime-разрешение зависимостей сборки (Newtonsoft.Json.dll, etc.) из папки плагина.
    /// .NET Core-сборка не обязана иметь зависимости вложенными — они могут лежать рядом.
    /// </summary>
    private static Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
    {
        try
        {
            var requestedName = new AssemblyName(args.Name).Name;
            // An empty simple name cannot map to a file, so resolution is left to other handlers.
            if (string.IsNullOrEmpty(requestedName)) return null;

            string? asmDir = Path.GetDirectoryName(typeof(NormiumExtensionApp).Assembly.Location);
            if (string.IsNullOrEmpty(asmDir)) return null;

            string dllPath = Path.Combine(asmDir, requestedName + ".dll");
            // Only a file named exactly after the simple name is tried; version and culture in the
            // request are ignored, so whatever copy sits beside the plugin is loaded.
            if (File.Exists(dllPath))
            {
                // LoadFrom records the load context, so that copy's own dependencies are also
                // looked up next to it.
                return Assembly.LoadFrom(dllPath);
            }

            return null;
        }
        catch (Exception ex)
        {
            PluginLogger.LogException("NormiumExtensionApp.OnAssemblyResolve", ex);
            // Returning null instead of throwing lets the runtime try other resolvers or report
            // its normal load failure.
            return null;
        }
    }

    /// <summary>
    /// Идемпотентный обработчик первого Idle — отписывается сразу и создаёт Ribbon-вкладку.
    /// </summary>
    private void OnFirstIdle(object? sender, EventArgs e)
    {
        // Unsubscribing first keeps a second Idle from re-entering while the tab is built;
        // CreateRibbonTab resubscribes itself if the ribbon is still missing.
        Application.Idle -= OnFirstIdle;
        try
        {
            CreateRibbonTab();
        }
        catch (Exception ex)
        {
            // An exception here leaves _ribbonCreated false and no handler subscribed, so there is
            // no further attempt in this session.
            PluginLogger.LogException("NormiumExtensionApp.OnFirstIdle", ex);
        }
    }

    /// <summary>
    /// Создаёт вкладку "Нормиум" в Ribbon-ленте AutoCAD.
    /// Вызывается из OnFirstIdle, когда Ribbon уже готов.
    /// </summary>
    private void CreateRibbonTab()
    {
        // Уже создана? Не дублируем.
        if (_ribbonCreated) return;

        // WPF-приложение нужно перед началом работы с ресурсами и окнами.
        if (System.Windows.Application.Current == null)
        {
            // The instance registers itself as Application.Current; it is not kept in a variable.
            // OnExplicitShutdown stops the first closed plugin window from shutting this WPF
            // application down.
            new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        }

        // Доступ к Ribbon через Autodesk.Windows.ComponentManager
        var ribbon = ComponentManager.Ribbon;
        // The ribbon can appear later than the first Idle, so this path retries on a later Idle
        // instead of failing.
        if (ribbon == null)
        {
            PluginLogger.Log("NormiumExtensionApp.CreateRibbonTab: Ribbon control is not available yet, waiting for the next Idle event.");
            Application.Idle += OnFirstIdle;
            return;
        }

        // Проверяем, не создана ли вкладка уже
        foreach (var existingTab in ribbon.Tabs)
        {
            // The Id check covers a tab left by an earlier load of this assembly in the same
            // session, which the instance flag cannot see.
            if (existingTab.Id == "NormiumTab")
            {
                _ribbonCreated = true;
                return; // уже есть
            }
        }

        // Читаем настройки один раз.
        Settings ??= PluginSettings.Load();

        // The services are static and kept across calls; each owns a separate HttpClient whose
        // timeout is fixed here from the settings read once.
        if (AuthService == null)
        {
            var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Settings.RequestTimeoutSeconds)
            };
            AuthService = new AuthService(Settings, httpClient);
            // Указываем папку для токена в %AppData%\NormiumAutoCAD.
            AuthService.SetTokenFileDirectory(AppDataPaths.DataDirectory);
        }

        if (QuotaService == null)
        {
            var quotaHttpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Settings.RequestTimeoutSeconds)
            };
            QuotaService = new QuotaService(Settings, quotaHttpClient);
        }

        // The handlers are attached on every pass that gets here, even when the services already
        // existed; a second pass would deliver each event twice.
        AuthService.Authenticated += OnAuthStateChanged;
        QuotaService.QuotaChanged += OnQuotaChanged;

        // Создаём вкладку
        var tab = new RibbonTab
        {
            Title = "Нормиум",
            Name = "Нормиум",
            Id = "NormiumTab",
            IsActive = false,
            IsVisible = true,
            IsEnabled = true
        };

        // === ГРУППА 1: ПОМОЩЬ (Telegram-чат) ===
        var helpSource = new RibbonPanelSource { Title = "Помощь", Id = "NormiumHelpPanel" };

        // Text, Image and LargeImage are all set; a null icon from LoadIcon only leaves the button
        // showing text.
        var telegramBtn = new RibbonButton
        {
            Text = PadButtonText("Telegram"),
            Name = "NormiumTelegramButton",
            Id = "NormiumTelegramButton",
            ShowText = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            IsVisible = true,
            IsEnabled = true,
            CommandHandler = new RelayCommand(_ => OpenTelegram()),
            ToolTip = "Написать в Telegram-чат поддержки"
        };

        var telegramImage = LoadIcon("telegram.ico");
        telegramBtn.Image = telegramImage;
        telegramBtn.LargeImage = telegramImage;

        helpSource.Items.Add(telegramBtn);

        // === ГРУППА: НАСТРОЙКИ (окно с информацией о версии) ===
        var settingsBtn = new RibbonButton
        {
            Text = PadButtonText("Настройки"),
            Name = "NormiumSettingsButton",
            Id = "NormiumSettingsButton",
            ShowText = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            IsVisible = true,
            IsEnabled = true,
            CommandHandler = new RelayCommand(_ => OpenSettings()),
            ToolTip = "Открыть окно настроек и информации о версии"
        };

        var settingsImage = LoadIcon("settings.ico");
        settingsBtn.Image = settingsImage;
        settingsBtn.LargeImage = settingsImage;

        helpSource.Items.Add(settingsBtn);

        // === ГРУППА 2: АККАУНТ ===
        var accountSource = new RibbonPanelSource { Title = "Аккаунт", Id = "NormiumAccountPanel" };

        _accountButton = new RibbonButton
        {
            Text = PadButtonText("Войти"),
            Name = "NormiumAccountButton",
            Id = "NormiumAccountButton",
            ShowText = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            IsVisible = true,
            IsEnabled = true,
            CommandHandler = new RelayCommand(_ => OnAccountClick()),
            ToolTip = "Войти в аккаунт"
        };

        var loginImage = LoadIcon("login.ico");
        _accountButton.Image = loginImage;
        _accountButton.LargeImage = loginImage;

        accountSource.Items.Add(_accountButton);

        // === ГРУППА 3: ЧАТ ===
        var chatSource = new RibbonPanelSource { Title = "Чат", Id = "NormiumChatPanel" };

        var chatButton = new RibbonButton
        {
            Text = PadButtonText("Чат"),
            Name = "NormiumChatButton",
            Id = "NormiumChatButton",
            ShowText = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            IsVisible = true,
            IsEnabled = true,
            CommandHandler = new RelayCommand(_ => ChatLauncher.OpenChat()),
            ToolTip = "Открыть окно чата"
        };

        var chatImage = LoadIcon("chat.ico");
        chatButton.Image = chatImage;
        chatButton.LargeImage = chatImage;

        chatSource.Items.Add(chatButton);

        // === ГРУППА 4: КВОТА ===
        var quotaSource = new RibbonPanelSource { Title = "Квота", Id = "NormiumQuotaPanel" };

        // The text is built from the current percentage and is replaced later in OnQuotaChanged.
        _quotaButton = new RibbonButton
        {
            Text = PadButtonText(GetQuotaText()),
            Name = "NormiumQuotaButton",
            Id = "NormiumQuotaButton",
            ShowText = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            IsVisible = true,
            IsEnabled = true,
            CommandHandler = new RelayCommand(_ => { }),
            ToolTip = "Использовано квоты"
        };

        var quotaImage = LoadIcon("quota.ico");
        _quotaButton.Image = quotaImage;
        _quotaButton.LargeImage = quotaImage;

        quotaSource.Items.Add(_quotaButton);

        // Добавляем панели во вкладку
        tab.Panels.Add(new RibbonPanel { Source = helpSource });
        tab.Panels.Add(new RibbonPanel { Source = accountSource });
        tab.Panels.Add(new RibbonPanel { Source = chatSource });
        tab.Panels.Add(new RibbonPanel { Source = quotaSource });

        // Добавляем вкладку в конец ленты
        ribbon.Tabs.Add(tab);

        // The button and quota are refreshed after the tab is added, so a login restored from a
        // saved token is shown right away.
        UpdateAccountButton();
        // Not awaited: the network call runs in the background, and its errors are logged inside
        // RefreshQuotaAsync.
        _ = RefreshQuotaAsync();
        // The flag is set only after the whole build completes; an exception earlier leaves it
        // false.
        _ribbonCreated = true;
    }

    /// <summary>
    /// Открывает Telegram-чат поддержки (https://t.me/normium_chat) в браузере.
    /// </summary>
    private static void OpenTelegram()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://t.me/normium_chat",
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            PluginLogger.LogException("NormiumExtensionApp.OpenTelegram", ex);
        }
    }

    /// <summary>
    /// Открывает окно настроек плагина (информация о версии).
    /// </summary>
    private static void OpenSettings()
    {
        try
        {
            var window = new SettingsWindow();
            window.Show();
        }
        catch (Exception ex)
        {
            PluginLogger.LogException("NormiumExtensionApp.OpenSettings", ex);
        }
    }

    /// <summary>
    /// Обработчик клика по кнопке аккаунта.
    /// Если не авторизован — открывает LoginWindow.
    /// Если авторизован — предлагает выйти.
    /// </summary>
    private void OnAccountClick()
    {
        // Before the tab is built the services may not exist; a click then does nothing.
        if (AuthService == null) return;

        if (AuthService.IsAuthenticated)
        {
            // Спрашиваем подтверждение выхода
            var result = MessageBox.Show(
                "Выйти из аккаунта?",
                "Нормиум",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Not awaited so the UI thread does not block; the button changes text through the
                // Authenticated event, not here.
                _ = LogoutAsync();
            }
        }
        else
        {
            try
            {
                var loginWindow = new LoginWindow(AuthService)
                {
                    Owner = System.Windows.Application.Current?.MainWindow
                };
                // Modal, so login finishes or is cancelled before control returns to the ribbon.
                loginWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("NormiumExtensionApp.OnAccountClick", ex);
            }
        }
    }

    /// <summary>
    /// Асинхронный выход из аккаунта.
    /// </summary>
    private async System.Threading.Tasks.Task LogoutAsync()
    {
        try
        {
            if (AuthService != null)
            {
                await AuthService.LogoutAsync();
            }
        }
        catch (Exception ex)
        {
            PluginLogger.LogException("NormiumExtensionApp.LogoutAsync", ex);
        }
    }

    /// <summary>
    /// Обработчик события изменения статуса авторизации.
    /// Обновляет кнопку аккаунта в Ribbon.
    /// </summary>
    private void OnAuthStateChanged(object? sender, EventArgs e)
    {
        UpdateAccountButton();
        // Fire-and-forget; signing out sets the quota to 0 without a network call.
        _ = RefreshQuotaAsync();
    }

    private void OnQuotaChanged(object? sender, EventArgs e)
    {
        if (_quotaButton != null && QuotaService != null)
        {
            // Only the text is changed, with the same padding used when the button was made so the
            // layout stays the same.
            _quotaButton.Text = PadButtonText(GetQuotaText());
        }
    }

    /// <summary>
    /// Обновляет текст и подпись кнопки аккаунта в зависимости от статуса авторизации.
    /// </summary>
    private void UpdateAccountButton()
    {
        if (_accountButton == null || AuthService == null) return;

        var text = AuthService.IsAuthenticated ? "Выйти" : "Войти";
        _accountButton.Text = PadButtonText(text);
        _accountButton.ToolTip = AuthService.IsAuthenticated
            ? $"Выйти из аккаунта ({AuthService.UserEmail})"
            : "Войти в аккаунт";
    }

    private async System.Threading.Tasks.Task RefreshQuotaAsync()
    {
        if (AuthService == null || QuotaService == null) return;

        try
        {
            if (!AuthService.IsAuthenticated)
            {
                // Shows zero instead of the last user's value when nobody is signed in.
                QuotaService.SetPercentage(0);
                return;
            }

            var accessToken = await AuthService.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(accessToken)) return;

            var success = await QuotaService.RefreshAsync(accessToken);
            // A failed refresh is taken as an expired token: one token refresh and one retry, no
            // more.
            if (!success)
            {
                var refreshed = await AuthService.RefreshAccessTokenAsync();
                if (refreshed)
                {
                    accessToken = await AuthService.GetAccessTokenAsync();
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // The result of the retry is ignored; a second failure leaves the last
                        // shown quota.
                        await QuotaService.RefreshAsync(accessToken);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            PluginLogger.LogException("NormiumExtensionApp.RefreshQuotaAsync", ex);
        }
    }

    private string GetQuotaText()
    {
        if (QuotaService == null) return "0％";
        // Uses the full-width percent sign U+FF05, not the ASCII '%'.
        return $"{QuotaService.PercentUsed}％";
    }

    /// <summary>
    /// Добавляет горизонтальные отступы к тексту кнопки,
    /// чтобы текст визуально центрировался под иконкой.
    /// </summary>
    private static string PadButtonText(string text)
    {
        // Ten spaces on each side, e.g. "Чат" becomes 23 characters; the ribbon gives no way to
        // set a text width.
        return "          " + text + "          ";  // 10 пробелов с каждой стороны
    }

    /// <summary>
    /// Загружает иконку из ресурсов плагина (JalriVex.NormiumAutoCAD.Resources).
    /// ICO-файлы могут содержать несколько размеров; берётся самый крупный кадр.
    /// При ошибке возвращает null — кнопка отобразится без иконки.
    /// </summary>
    private static BitmapSource? LoadIcon(string fileName)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // The name must match the assembly's default namespace, the folder and the file name
            // exactly, or GetManifestResourceStream returns null.
            var resourceName = $"JalriVex.NormiumAutoCAD.Resources.{fileName}";

            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                PluginLogger.Log($"[Ribbon] Resource not found: {resourceName}");
                return null;
            }

            // Rewinds the stream in case it is not positioned at the start.
            stream.Position = 0;
            // OnLoad reads every frame now, so the stream can be disposed when this method
            // returns.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // Берём максимальный кадр (если в ICO несколько размеров)
            var frame = decoder.Frames
                .OrderByDescending(f => Math.Max(f.PixelWidth, f.PixelHeight))
                .FirstOrDefault();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // decoded it.
            frame?.Freeze();
            return frame;
        }
        catch (Exception ex)
        {
            PluginLogger.Log($"[Ribbon] Icon load error for {fileName}: {ex}");
            return null;
        }
    }
}
