/*
 * Starts the application. The constructor sets the UI version, starts error reporting and hooks
 * the handlers for unhandled exceptions and error reports. It then either runs a command-line
 * action and shuts down, or checks that this is the only copy for the user. A later copy hands its
 * arguments to the running one over a named pipe and exits. Error reports raised through
 * CommunicationService reach Sentry with tags, after which the scope's attachments are dropped,
 * including the action file attached while actions run.
 */
using EasyPDF;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Helpers;
using Sentry;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace PDFPlusPlus
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Per-user single-instance mutex, kept for the life of the process by the first copy; a
        /// later copy that falls back to running on its own closes it and sets this to null.
        /// </summary>
        public Mutex Mutex;
        public string ApplicationPath;
        /// <summary>
        /// Set by App_OnStartup, or earlier by CheckCommandLineArgs when arguments are present,
        /// because the constructor runs before the startup event.
        /// </summary>
        internal PDFNetLoader pdfnetLoader;
		public App()
        {
            try
            {
                EasyPDF.Configuration.UIVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                SentryHelper.Instance.InitSentry("https://SENTRY_PUBLIC_KEY@sentry.example/0");

                DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Application_DispatcherUnhandledException);
                CommunicationService.ErrorReportEvent += CommunicationService_ErrorReportEvent;

                // A true result means a command-line action already chose the exit code, so no
                // single-instance handover is tried.
                if (CheckCommandLineArgs())
                    return;

                SingleInstanceCheck();
            }
            catch (Exception ex)
            {
                // A startup failure is reported through CommunicationService, falling back to
                // Sentry directly if that throws, and the process then ends with exit code 1.
                try
                {
                    CommunicationService.submitErrorReport(ex);
                }
                catch
                {
                    SentrySdk.CaptureException(ex);
                }
                Environment.Exit(1);
            }
          
        }

        /// <summary>
        /// Tags the Sentry scope with the license key and unique identifier, captures the
        /// exception, then clears attachments so an action file attached during a run is not sent
        /// with later reports.
        /// </summary>
        private void CommunicationService_ErrorReportEvent(object sender, Exception ex)
        {
            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.SetTag("licensekey", EasyPDF.Configuration.Instance.LicenseKey);
                    scope.SetTag("uniqIdentifier", EasyPDF.Configuration.Instance.getConfiguration("uniqIdentifier"));                  
                });
                SentrySdk.CaptureException(ex);
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.ClearAttachments();
                });
            }
            catch
            {
                // If Sentry itself fails, the handler unsubscribes before rethrowing, so later
                // reports no longer reach it and the caller sees the failure.
                CommunicationService.ErrorReportEvent -= CommunicationService_ErrorReportEvent;
                throw;
            }
        }


        /// <summary>
        /// Runs a command-line action when there are arguments beyond the program path at index 0,
        /// and returns true when it did; switches match case-insensitively and unknown ones are
        /// skipped. Any exception goes to the console and Sentry, and false lets normal startup go
        /// on.
        /// </summary>
        public bool CheckCommandLineArgs()
        {
            try
            {
                bool commandLineAction = false;
                var args = Environment.GetCommandLineArgs();
                if (args != null && args.Length > 1)
                {
                    NativeMethods.AttachToConsole(); //Почему-то без этого Console.Write не работает

                    if (pdfnetLoader == null)
                    {
                        pdfnetLoader = PDFNetLoader.Instance();
                    }
                    pdfnetLoader?.LoadAssembly();
                    EasyPDF.PDFfiles.delegateMergeFunction = new EasyPDF.PDFfiles.DelegateMergeFunction(PDFtronFile.MergePDFs);
                    for (int i = 1; i < args.Length; i++)
                    {

                        if (args[i].ToLower() == "/actionfile")
                        {
                            // The index moves onto the file path. If that file does not exist, the
                            // same argument is then checked against /version. With no file after
                            // it the run ends with exit code 1.
                            if (++i >= args.Length)
                            {
                                Console.WriteLine("/actionfile needs the path of an action file");
                                Shutdown(1);
                                return true;
                            }
                            else
                            {
                                string jsonstr;
                                if (File.Exists(args[i]))
                                {
                                    // Doubled backslashes are first collapsed, then every
                                    // backslash is doubled, so a path written as C:\a or as C:\\a
                                    // reaches the digester as C:\\a.
                                    jsonstr = System.IO.File.ReadAllText(args[i]).Replace("\\\\", "\\");
                                    jsonstr = Regex.Replace(jsonstr, @"\\", @"\\");

                                    // App_OnStartup has not run yet inside the constructor, so the
                                    // helper binaries folder is set here too.
                                    EasyPDF.Helpers.FileToPDF.qtbins = Path.Combine(Path.GetDirectoryName(new Uri(typeof(MainWindow).Assembly.CodeBase).LocalPath), "QtBinaries");
                                    var digester = new EasyPDF.PDFActionsDigester();
                                    try
                                    {
                                        SentrySdk.ConfigureScope(scope =>
                                        {
                                            // The action JSON rides on the Sentry scope so any
                                            // report captured while it runs carries it; the
                                            // ErrorReportEvent handler clears it afterwards.
                                            scope.AddAttachment(Encoding.UTF8.GetBytes(jsonstr), "actionfile.json");
                                        });
                                        if (digester.Consume(jsonstr))
                                        {
                                            Shutdown(0);
                                        }
                                        else
                                        {
                                            Shutdown(1);
                                        }

                                    }
                                    catch
                                    {
                                        // A thrown action ends the run with exit code 1, so no
                                        // window or single-instance check follows.
                                        Console.WriteLine("Unexpected error occurred while processing actions");
                                        Shutdown(1);
                                    }
                                    return true;
                                }
                            }
                        }
                        if (args[i].ToLower() == "/version")
                        {
                            Console.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                            Shutdown(0);
                            return true;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unexpected error occurred while checking command line options");
                if (SentrySdk.IsEnabled)
                {
                    SentrySdk.ConfigureScope(scope =>
                    {
                        scope.SetTag("licensekey", EasyPDF.Configuration.Instance.LicenseKey);
                        scope.SetTag("uniqIdentifier", EasyPDF.Configuration.Instance.getConfiguration("uniqIdentifier"));
                        scope.SetTag("commandline", Environment.CommandLine);
                    });

                    SentrySdk.CaptureException(ex);
                }

            }
            return false;
        }


        /// <summary>
        /// The first copy for a user owns the mutex named after that user; if creating the mutex
        /// throws, no check is made and this copy runs.
        /// </summary>
        public void SingleInstanceCheck()
        {
            bool firstLaunch = false;
            try
            {
                Mutex = new Mutex(true, "PDFPlusPlus-" + Environment.UserName, out firstLaunch);
            }
            catch
            {
                return;
            }

            if (!firstLaunch)
            {
                // Keeps Application_Exit from calling ClearTempFolder(false) when this second copy
                // ends.
                EasyPDF.Configuration.Instance.ClearTempOnExit = false;

                // With no arguments a single space is sent; otherwise each argument goes on its
                // own line.
                string message = " ";

                var args = Environment.GetCommandLineArgs();
                if (args != null && args.Length > 1)
                {

                    var sb = new StringBuilder();
                    for (int i = 1; i < args.Length; i++)
                    {
                        sb.AppendLine(args[i]);
                    }
                    message = sb.ToString();
                }

                try
                {
                    // The pipe name is built from the user name like the mutex name, so the
                    // message goes to the copy running for the same user; Write is given 1000 as
                    // its time limit.
                    var manager = new NamedPipeManager("PDFPlusPlus" + Environment.UserName);

                    bool wrote_it = manager.Write(message, 1000);

                    // Only a delivered message ends this copy. Otherwise the mutex, which this copy
                    // does not own and so cannot release, is closed and dropped, and this copy starts
                    // its own window.
                    if (wrote_it)
                    {
                        Environment.Exit(0);
                    }

                    //app be able for running
                    Mutex.Close();
                    Mutex.Dispose();
                    Mutex = null;
                    return;
                }
                catch
                {
                    // A failed handover is handled like an undelivered message: the mutex is
                    // dropped, errors while dropping it are ignored, and this copy starts
                    // normally.
                    try
                    {
                        Mutex.Close();
                        Mutex.Dispose();
                        Mutex = null;
                    }
                    catch
                    {

                    }
                }

                return;
            }
        }

        /// <summary>
        /// Points the helper binaries path at the QtBinaries subfolder of the folder holding the
        /// assembly.
        /// </summary>
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            ApplicationPath = System.IO.Path.GetDirectoryName(new Uri(typeof(MainWindow).Assembly.CodeBase).LocalPath);
            pdfnetLoader = PDFNetLoader.Instance();
            EasyPDF.Helpers.FileToPDF.qtbins = Path.Combine(ApplicationPath, "QtBinaries");            
        }




        /// <summary>
        /// ClearTempFolder(true) runs on every exit; ClearTempFolder(false) runs only when
        /// configuration exists and ClearTempOnExit is still set, which a second copy turns off.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            EasyPDF.Configuration.ClearTempFolder(true);
            if (EasyPDF.Configuration.Instance != null) 
            {
                if (EasyPDF.Configuration.Instance.ClearTempOnExit)
                {
                    EasyPDF.Configuration.ClearTempFolder(false);
                }
            }            
        }



        /// <summary>
        /// If reporting through CommunicationService throws, both exceptions are appended to
        /// PDFpp.unhandled.log in the temp folder and sent to Sentry, and errors in that fallback
        /// are swallowed.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var EX = e.Exception;
            System.Console.WriteLine("UnhandledExceptionHandler caught : " + EX.Message);
            try
            {
                CommunicationService.submitErrorReport(EX);
            }
            catch (Exception ex)
            {
                try
                {
                    using (StreamWriter writeStream = new System.IO.StreamWriter(Path.Combine(Path.GetTempPath(), "PDFpp.unhandled.log"), true))
                    {
                        writeStream.WriteLine(EX.ToString());
                        writeStream.WriteLine(ex.ToString());
                    }

                    if (SentrySdk.IsEnabled)
                    {
                        SentrySdk.CaptureException(EX);
                        SentrySdk.CaptureException(ex);
                        SentrySdk.ConfigureScope(scope =>
                        {
                            scope.ClearAttachments();
                        });
                    }
                }
                catch
                {

                }
            }
            // Marking the exception handled keeps the application running.
            e.Handled = true;
        }

    }
}
