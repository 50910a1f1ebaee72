/*
 * Progress reporting shared by the operations: subscribers to an EasyProgressEvent receive
 * EasyProgressReport objects, which Of builds from a process type, a status and the current and
 * total item counts.
 */
namespace EasyPDF.Reporting
{
    public enum EasyPDFStatusMessage
    {
        None,
        Started,
        Done,
        SavingFile,
        InProgress,
        ProcessPreparing,
        MergePreparing,
        OCRScanning,
        ErrorOccured,
        SplitPreparing,
        CancellingProcess,
        StampingPage,
        ImportPreparing,
        RemovingPages,
        ExportPreparing,
        Converting
    }

    public enum EasyProcessType
    {
        Process,
        Merge,
        Split,
        SaveFile
    }

    public delegate void EasyProgressEvent(EasyProgressReport report);

    /// <summary>
    /// How far a running operation is: ProgressPercent from 0 to 100, what it is doing, and the
    /// item it is at out of how many.
    /// </summary>
    public class EasyProgressReport
    {
        public double ProgressPercent { get; set; }
        public EasyPDFStatusMessage StatusMessage { get; set; }
        public EasyProcessType ProcessType { get; set; }
        /// <summary>
        /// Of leaves this null; only the counts and status are set there.
        /// </summary>
        public string CurrentProgressMessage { get; set; }
        public int CurrentProgressAmount { get; set; }
        public int TotalProgressAmount { get; set; }

        internal static EasyProgressReport Of(EasyProcessType type, EasyPDFStatusMessage status, int current, int total)
        {
            // The percentage comes from the counts: 3 of 4 gives 75, and a total of 0 gives 0
            // instead of dividing by zero, as when Merge reports an empty list with 0 of 0.
            return new EasyProgressReport
            {
                ProcessType = type,
                StatusMessage = status,
                CurrentProgressAmount = current,
                TotalProgressAmount = total,
                ProgressPercent = total > 0 ? 100.0 * current / total : 0
            };
        }
    }
}
