/*
 * A dialog that signs in or registers through AuthService and reports the outcome through Success.
 * Each button handler checks its input, disables its button, and starts a background loop that
 * rotates the status text every two seconds while the server call is awaited. It then cancels that
 * loop and waits for it before hiding the status. A successful registration logs in at once with
 * the same credentials. StatusTextBlock serves both grey progress text and red errors, switched by
 * ShowError.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using JalriVex.NormiumAutoCAD.Services;

namespace JalriVex.NormiumAutoCAD.UI
{
    public partial class LoginWindow : Window
    {
        private readonly AuthService _authService;

        /// <summary>
        /// Becomes true only after a successful login, so the caller reads it once the window has
        /// closed.
        /// </summary>
        public bool Success { get; private set; }

        public LoginWindow(AuthService authService)
        {
            InitializeComponent();
            _authService = authService;
            // Focus is set on Loaded because controls cannot take focus before the window is
            // shown.
            Loaded += (s, e) => EmailTextBox.Focus();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The email is trimmed but the password is not, so leading or trailing spaces count as
            // part of the password.
            string email = EmailTextBox.Text.Trim();
            string password = PasswordBox.Password;

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                ShowError("Введите email и пароль.");
                return;
            }

            LoginButton.IsEnabled = false;
            LoginButton.Content = "Вход...";
            // Clearing any old error collapses the block, and the next lines show it again in
            // grey.
            ShowError(string.Empty);
            StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
            StatusTextBlock.Visibility = Visibility.Visible;
            StatusTextBlock.Text = "Ищу сервер...";

            CancellationTokenSource statusCts = new CancellationTokenSource();
            try
            {
                // The loop runs on the thread pool, so each text change has to go through
                // Dispatcher.Invoke.
                Task statusTask = Task.Run(async () =>
                {
                    string[] messages = new string[] { "Ищу сервер...", "Подключаюсь...", "Проверяю данные..." };
                    int index = 0;
                    while (!statusCts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            // Cancelling during the delay throws TaskCanceledException, which ends
                            // the loop.
                            await Task.Delay(2000, statusCts.Token);
                        }
                        catch (TaskCanceledException) { return; }

                        // The first message is already on screen, so the first tick shows the
                        // second message. After 2 s it shows the second, after 4 s the third, and
                        // after 6 s it wraps back to the first.
                        index = (index + 1) % messages.Length;
                        Dispatcher.Invoke(() => StatusTextBlock.Text = messages[index], DispatcherPriority.Render);
                    }
                }, statusCts.Token);

                (bool success, string error) result;
                try
                {
                    result = await _authService.LoginAsync(email, password);
                }
                finally
                {
                    // This runs even if LoginAsync throws. Waiting for the loop keeps a late
                    // Invoke from writing text after the block is hidden.
                    statusCts.Cancel();
                    // If cancellation comes before Task.Run starts the loop, the await throws
                    // TaskCanceledException, which is ignored here.
                    try { await statusTask; } catch (TaskCanceledException) { }

                    StatusTextBlock.Visibility = Visibility.Collapsed;
                    StatusTextBlock.Text = string.Empty;
                }

                var (success, error) = result;
                LoginButton.IsEnabled = true;
                LoginButton.Content = "Войти";

                if (success)
                {
                    Success = true;
                    Close();
                }
                else
                {
                    // A null error falls back to a generic message.
                    ShowError(error ?? "Не удалось войти.");
                }
            }
            finally
            {
                // Disposal happens only after the loop has been awaited, so the token is no longer
                // in use.
                statusCts.Dispose();
            }
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            string email = RegEmailTextBox.Text.Trim();
            string password = RegPasswordBox.Password;
            string confirm = RegConfirmPasswordBox.Password;

            // The email must also pass AuthService.IsValidEmail, a stricter check than the one on
            // the login form.
            if (string.IsNullOrWhiteSpace(email) || !AuthService.IsValidEmail(email))
            {
                ShowError("Введите корректный email.");
                return;
            }
            // Only the character count is checked, so any 8 characters pass.
            if (password.Length < 8)
            {
                ShowError("Пароль должен быть не короче 8 символов.");
                return;
            }
            if (password != confirm)
            {
                ShowError("Пароли не совпадают.");
                return;
            }

            RegisterButton.IsEnabled = false;
            RegisterButton.Content = "Создание аккаунта...";
            ShowError(string.Empty);
            StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
            StatusTextBlock.Visibility = Visibility.Visible;
            StatusTextBlock.Text = "Ищу сервер...";

            CancellationTokenSource statusCts = new CancellationTokenSource();
            try
            {
                Task statusTask = Task.Run(async () =>
                {
                    string[] messages = new string[] { "Ищу сервер...", "Подключаюсь...", "Создаю аккаунт..." };
                    int index = 0;
                    while (!statusCts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(2000, statusCts.Token);
                        }
                        catch (TaskCanceledException) { return; }

                        index = (index + 1) % messages.Length;
                        Dispatcher.Invoke(() => StatusTextBlock.Text = messages[index], DispatcherPriority.Render);
                    }
                }, statusCts.Token);

                (bool success, string error) registerResult;
                try
                {
                    registerResult = await _authService.RegisterAsync(email, password);
                }
                finally
                {
                    statusCts.Cancel();
                    try { await statusTask; } catch (TaskCanceledException) { }

                    StatusTextBlock.Visibility = Visibility.Collapsed;
                    StatusTextBlock.Text = string.Empty;
                }

                var (success, error) = registerResult;
                if (success)
                {
                    StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
                    StatusTextBlock.Visibility = Visibility.Visible;
                    StatusTextBlock.Text = "Аккаунт создан. Выполняю вход...";

                    // This second call has no rotating status loop; the fixed message stays until
                    // it returns.
                    var (loginSuccess, loginError) = await _authService.LoginAsync(email, password);

                    StatusTextBlock.Visibility = Visibility.Collapsed;
                    StatusTextBlock.Text = string.Empty;

                    if (loginSuccess)
                    {
                        Success = true;
                        Close();
                    }
                    else
                    {
                        // The account already exists at this point, so a failed login is reported
                        // separately and asks the user to sign in manually.
                        ShowError(loginError ?? "Аккаунт создан, но не удалось выполнить вход. Войдите вручную.");
                    }
                }
                else
                {
                    ShowError(error ?? "Не удалось создать аккаунт.");
                }

                // The button is re-enabled on every path that reaches here, including after a
                // failed follow-up login.
                RegisterButton.IsEnabled = true;
                RegisterButton.Content = "Создать аккаунт";
            }
            finally
            {
                statusCts.Dispose();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Success = false;
            Close();
        }

        /// <summary>
        /// An empty or null message hides the block; any other message is shown in red.
        /// </summary>
        private void ShowError(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                StatusTextBlock.Text = string.Empty;
                StatusTextBlock.Visibility = Visibility.Collapsed;
                return;
            }

            StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
            StatusTextBlock.Text = message;
            StatusTextBlock.Visibility = Visibility.Visible;
        }
    }
}
