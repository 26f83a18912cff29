/*
 * Runs the installer as a console program: it registers global exception handlers, sizes the
 * console, and continues only when the current Windows identity holds the built-in Administrator
 * role, handing control to an InstallDriver. Every exception goes through HandleException, whether
 * it is caught around StartInstall or reaches one of the global handlers. HandleException prints
 * the exception, appends it to a log file and waits for Enter.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;
using System.Threading;

namespace SQL2017Installer
{
    class Program
    {
        [STAThread]
        static void Main()
        {
            // These are registered before any other work. Exceptions raised on the Windows Forms
            // UI thread, and any other uncaught exception in the domain, then still reach
            // HandleException.
            Application.ThreadException += new ThreadExceptionEventHandler(HandleThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(HandleUnhandledException);

            InstallDriver.DisableQuickEdit();

            // The window width is set before the buffer width because the buffer may never be
            // narrower than the window. With a default window wider than 85 columns, shrinking the
            // buffer first would throw.
            var width = 85;
            Console.WindowWidth = width;            
            Console.BufferWidth = width;

            Console.WriteLine("--Checking user permissions--");

            // Without the role check passing, the program only prints a message and waits for
            // Enter before returning.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                var sqlDriver = new InstallDriver();
                try
                {
                    sqlDriver.StartInstall();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
            else
            {
                Console.WriteLine("This application must be run as an adminstrator.");
                Console.WriteLine("Press Enter to Exit");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Only the top-level message is shown on screen, while the full inner-exception chain goes
        /// to the log. It blocks on Enter so the console stays readable before exiting.
        /// </summary>
        private static void HandleException(Exception ex)
        {
            Console.WriteLine("An error has occurred in the installation:");
            Console.WriteLine(ex.Message);
            LogException(ex);
            Console.WriteLine();
            Console.WriteLine("Press Enter to Exit");
            Console.ReadLine();
            Application.Exit();
        }

        /// <summary>
        /// Appends to a log file in the current working directory: the outer message and trace,
        /// then each inner exception in turn until InnerException is null, then a separator. Any
        /// failure while logging is swallowed so it cannot replace the original error, and the
        /// confirmation line prints only if the writes succeeded.
        /// </summary>
        public static void LogException(Exception ex)
        {
            try
            {
                var fileName = Path.Combine(Environment.CurrentDirectory, "MibemexSQLLog.txt");

                using (var sw = new StreamWriter(fileName, true))
                {
                    sw.WriteLine("Date: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
                    sw.WriteLine("Message: " + ex.Message);
                    sw.WriteLine("Stack Trace: " + ex.StackTrace);

                    for (var newEx = ex.InnerException; newEx != null; newEx = newEx.InnerException)
                    {
                        sw.WriteLine("Inner Exception: " + newEx.Message);
                        sw.WriteLine("Inner Stack Trace: " + newEx.StackTrace);
                    }
                    sw.WriteLine("-----------------------------------------------");
                    Console.WriteLine("The error has been logged in \"" + fileName + "\"");
                }
            }
            catch (Exception) {}
        }

        private static void HandleThreadException(object sender, ThreadExceptionEventArgs e)
        {
            HandleException(e.Exception);
        }

        /// <summary>
        /// ExceptionObject is cast to Exception and then handled like any caught error.
        /// </summary>
        private static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleException((Exception)e.ExceptionObject);
        }

    }
}
