/*
 * Turns an EasyProgressReport into the localized text shown on a progress bar, choosing it by
 * StatusMessage. For counted steps it adds the current and total amounts. None, Started and any
 * status without a case give an empty string, and the preparing statuses all share one text.
 */
using EasyPDF;
using EasyPDF.Reporting;

namespace PDFPlusPlus
{
    public static class EasyProgressReportExtensions
    {
        public static string GetProgressBarMessage(this EasyProgressReport easyProgressReport)
        {
            string message = "";
            switch (easyProgressReport.StatusMessage)
            {
                case EasyPDFStatusMessage.None:
                    message = "";
                    break;
                case EasyPDFStatusMessage.Started:
                    message = "";
                    break;
                case EasyPDFStatusMessage.Done:
                    message = Resources.Resources.StatusDone;
                    break;
                case EasyPDFStatusMessage.SavingFile:
                    message = Resources.Resources.StatusSavingFile;
                    break;
                case EasyPDFStatusMessage.InProgress:
                    // A null CurrentProgressMessage during a save falls back to " - " plus the
                    // lowercased saving-file text, because + binds tighter than ??. Other process
                    // types fall back to an empty string.
                    if (easyProgressReport.ProcessType == EasyProcessType.SaveFile)
                    {
                        message = easyProgressReport.CurrentProgressMessage ?? " - " + Resources.Resources.StatusSavingFile.ToLower();
                    }
                    else
                    {
                        message = easyProgressReport.CurrentProgressMessage ?? "";
                    }
                    break;
                case EasyPDFStatusMessage.ProcessPreparing:
                    message = Resources.Resources.StatusProcesBeingPrepared;
                    break;
                case EasyPDFStatusMessage.MergePreparing:
                    message = Resources.Resources.StatusProcesBeingPrepared;
                    break;
                case EasyPDFStatusMessage.OCRScanning:
                    // Joins the OCR text, the current amount, the of-text and the total with
                    // single spaces. For example, current 3 and total 10 give the OCR text, then
                    // "3", the of-text and "10".
                    message = Resources.Resources.StatusOCR + " " + easyProgressReport.CurrentProgressAmount.ToString() + " " + Resources.Resources.StatusOf + " " + easyProgressReport.TotalProgressAmount.ToString();
                    break;
                case EasyPDFStatusMessage.ErrorOccured:
                    message = Resources.Resources.StatusErrorOccured;
                    break;
                case EasyPDFStatusMessage.SplitPreparing:
                    message = Resources.Resources.StatusProcesBeingPrepared;
                    break;
                case EasyPDFStatusMessage.CancellingProcess:
                    message = Resources.Resources.StatusCancellingProces;
                    break;
                case EasyPDFStatusMessage.StampingPage:
                    // Same pattern as the OCR case, with the stamping text before the current and
                    // total amounts.
                    message = Resources.Resources.StatusStampingPage + " " + easyProgressReport.CurrentProgressAmount.ToString() + " " + Resources.Resources.StatusOf + " " + easyProgressReport.TotalProgressAmount.ToString();
                    break;
                case EasyPDFStatusMessage.ImportPreparing:
                    message = Resources.Resources.StatusProcesBeingPrepared;
                    break;
                case EasyPDFStatusMessage.RemovingPages:
                    message = Resources.Resources.StatusRemovingPages;
                    break;
                case EasyPDFStatusMessage.ExportPreparing:
                    message = Resources.Resources.StatusProcesBeingPrepared;
                    break;
                case EasyPDFStatusMessage.Converting:
                    // Only the current amount is passed, as format argument 0 of the converting
                    // resource text. The total is not shown.
                    message = string.Format(Resources.Resources.StatusProcesConverting, easyProgressReport.CurrentProgressAmount);
                    break;
            }
            return message;
        }
    }
}
