using System;

namespace EasyPDF
{
    /// <summary>
    /// Hands error reports to whoever listens on ErrorReportEvent (App sends them to Sentry).
    /// </summary>
    public static class CommunicationService
    {
        public static event EventHandler<Exception> ErrorReportEvent;

        public static void submitErrorReport(Exception ex)
        {
            ErrorReportEvent?.Invoke(null, ex);
        }
    }
}
