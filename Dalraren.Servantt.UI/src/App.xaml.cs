/*
 * Supplies fixed product strings and a window size as static properties, and at startup routes
 * four unhandled-exception sources (the application, its dispatcher, the app domain and unobserved
 * tasks) into one routine. That routine shows the exception and then each inner exception in turn
 * in message boxes.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace Dalraren.Servantt.UI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public partial class App : Application
    {
        public static string ProductName { get { return "Servantt"; } }
        public static string TitleAndVersion2 { get { return "Dalraren Software - Servantt 1.4.7"; } }
        public static string TitleAndVersion { get { return "Servantt 1.4.7"; } }
        public static string Slogan { get { return "Stop the manual labour"; } }
        public static string Url { get { return "http://www.vendor.example/Products/Servantt"; } }
        public static int Width { get { return 750; } }
        public static int Height { get { return 650; } }
        public static string Logo { get { return "/Images/ServanttL.png"; } }

        private void OnAppStartup_UpdateThemeName(object sender, StartupEventArgs e)
        {
        }

        /// <summary>
        /// The handlers are attached after the base startup runs, so an exception thrown inside
        /// base.OnStartup does not reach them.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Global exception handling
            Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            this.Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed means the task scheduler treats it as handled instead
            // of escalating it once the faulted task is collected.
            e.SetObserved();
            LogException(e.Exception);
        }

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The handler is registered for both the application and its dispatcher, which raise
            // the same exception; the second call finds it handled and shows nothing.
            if (e.Handled)
                return;
            // Setting Handled stops WPF from ending the application for this exception, so the
            // user sees the message and the app keeps running.
            e.Handled = true;
            LogException(e.Exception);
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event only reports the failure; it cannot keep the process from ending when the
            // runtime marks it as terminating.
            LogException((Exception)e.ExceptionObject);
        }

        /// <summary>
        /// For example, a TargetInvocationException that wraps an IOException gives two boxes: the
        /// full outer text first, then the IOException alone.
        /// </summary>
        public static void LogException(Exception ex)
        {
            // Any failure to show the box is swallowed, so logging from inside an exception
            // handler never throws a new exception.
            try
            {
                MessageBox.Show(ex.ToString());
            }
            catch (Exception)
            {
            }

            // The loop stops at the innermost exception, whose InnerException is null.
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                try
                {
                    MessageBox.Show(ex.ToString());
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
