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

        /// <summary>
        /// Reports the error with the file it happened on and, when given, where in the code.
        /// </summary>
        public static void submitErrorReport(Exception ex, PDFfile file, string where = null, int line = 0)
        {
            ex.Data["file"] = file?.OriginalFileName;
            if (where != null)
            {
                ex.Data["where"] = where + ":" + line;
            }
            submitErrorReport(ex);
        }
    }
}
