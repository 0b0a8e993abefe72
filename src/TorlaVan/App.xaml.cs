/*
 * Every shutdown path the app can see calls one cleanup routine: Windows session ending or
 * ending-complete, process exit, WPF exit and WPF session ending. That routine asks
 * DnsManagerService whether TorlaVan is active and, if so, calls its synchronous DHCP reset. A
 * static flag lets only the first call do any work. Unhandled exceptions are shown in a message
 * box.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using TorlaVan.Services;

namespace TorlaVan
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Shared by all five shutdown hooks so that only the first of them reaches
        /// DnsManagerService.
        /// </summary>
        private static bool _hasCleanedUpDns = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // ثبت هندلر خاموش شدن سریع ویندوز
            SystemEvents.SessionEnding += OnSystemSessionEnding;
            SystemEvents.SessionEnded += OnSystemSessionEnded;

            // ثبت هندلر خروج پروسه در صورت Force Quit یا Task Manager End Task
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

            // هندل کردن خطاهای سیستمی (Unhandled Exceptions)
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    System.Windows.MessageBox.Show("خطای سیستمی رخ داد:\n" + ex.Message, "خطای TorlaVan", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            };
            this.DispatcherUnhandledException += (s, args) =>
            {
                System.Windows.MessageBox.Show("خطای رخ داده در برنامه:\n" + args.Exception.Message, "خطای TorlaVan", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after UI-thread errors. The
                // AppDomain handler above can only report an error, not recover from it.
                args.Handled = true;
            };
        }

        protected override void OnSessionEnding(System.Windows.SessionEndingCancelEventArgs e)
        {
            PerformShutdownDnsCleanup();
            base.OnSessionEnding(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            PerformShutdownDnsCleanup();
            base.OnExit(e);
        }

        private static void OnSystemSessionEnding(object? sender, SessionEndingEventArgs e)
        {
            PerformShutdownDnsCleanup();
        }

        private static void OnSystemSessionEnded(object? sender, SessionEndedEventArgs e)
        {
            PerformShutdownDnsCleanup();
        }

        private static void OnProcessExit(object? sender, EventArgs e)
        {
            PerformShutdownDnsCleanup();
        }

        public static void PerformShutdownDnsCleanup()
        {
            if (_hasCleanedUpDns) return;
            // The flag is set before the try, so a failed or skipped attempt still blocks later
            // retries.
            _hasCleanedUpDns = true;

            try
            {
                // If TorlaVan is not active, the DNS settings are left untouched.
                if (!new DnsManagerService().IsTorlaVanActive()) return;
                DnsManagerService.ResetDnsToDhcpFastSync();
            }
            catch (Exception)
            {
            }
        }
    }
}
