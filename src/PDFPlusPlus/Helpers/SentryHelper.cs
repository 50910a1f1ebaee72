/*
 * Sets up Sentry error reporting through a singleton whose creation calls InitSentry with the
 * default DSN. A later call with a different DSN closes the running SDK and starts it again.
 */
using EasyPDF;
using Sentry;
using System;
using System.Reflection;

namespace PDFPlusPlus.Helpers
{
    internal class SentryHelper
    {
        private SentryHelper() 
        {
            InitSentry();
        }

        public static SentryHelper Instance { get; } = new SentryHelper();

        private string _dsn;
        public void InitSentry(string dsn = "https://examplePublicKey@sentry.example/0")
        {
            if (string.IsNullOrWhiteSpace(dsn) || (dsn == _dsn && SentrySdk.IsEnabled))
                return;

            if (SentrySdk.IsEnabled)
                SentrySdk.Close();

            SentrySdk.Init(options =>
            {
                options.Dsn = dsn;
                options.Debug = false;
                options.AutoSessionTracking = true;
                options.IsGlobalModeEnabled = true;
                if(string.IsNullOrWhiteSpace(Configuration.UIVersion))
                    Configuration.UIVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                options.Release = "PDFPlusPlus@" + Configuration.UIVersion;
                options.StackTraceMode = StackTraceMode.Enhanced;
                options.AttachStacktrace = true;
            });
            // Stored only after Init succeeds, so the same-DSN check above skips repeat calls.
            _dsn = dsn;
        }

    }
}
