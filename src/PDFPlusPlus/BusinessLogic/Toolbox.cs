using EasyPDF;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace PDFPlusPlus.BusinessLogic
{
    /// <summary>
    /// Dialogs, files and numbers the tools share. The dialogs run on the UI thread, whichever
    /// thread asks for them.
    /// </summary>
    public static class Toolbox
    {
        private const string PdfFilter = "(*.pdf)|*.pdf";

        private static T OnUiThread<T>(Func<T> dialog)
        {
            var dispatcher = Application.Current?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? dialog() : dispatcher.Invoke(dialog);
        }

        /// <summary>
        /// The file chosen, or null when cancelled.
        /// </summary>
        public static string ChoosePDFDialog(string filter = null)
        {
            return OnUiThread(() =>
            {
                var dialog = new OpenFileDialog { Filter = filter ?? PdfFilter };
                return dialog.ShowDialog() == true ? dialog.FileName : null;
            });
        }

        public static string[] ChoosePDFsDialog()
        {
            return OnUiThread(() =>
            {
                var dialog = new OpenFileDialog { Filter = EasyPDF.Helpers.FileToPDF.FileExtensionFilters, FilterIndex = 3, Multiselect = true };
                return dialog.ShowDialog() == true ? dialog.FileNames : null;
            });
        }

        /// <summary>
        /// The path to save to, or null when cancelled.
        /// </summary>
        public static string SaveDialog(string suggestedName, string extension = ".pdf", string filter = PdfFilter)
        {
            return OnUiThread(() =>
            {
                var dialog = new SaveFileDialog { FileName = suggestedName, DefaultExt = extension, Filter = filter, AddExtension = true };
                return dialog.ShowDialog() == true ? dialog.FileName : null;
            });
        }

        /// <summary>
        /// Opens the file in its program; a null or missing path is ignored.
        /// </summary>
        public static void OpenFile(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Shows the file in Explorer.
        /// </summary>
        public static void OpenExplorer(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
        }

        /// <summary>
        /// Unpacks the zip file into a new temp folder and returns it; null when it cannot be unpacked.
        /// </summary>
        public static string UnZipToPath(string zipFile)
        {
            string folder = Path.Combine(Configuration.appTempFolder, Path.GetRandomFileName());
            try
            {
                ZipFile.ExtractToDirectory(zipFile, folder);
                return folder;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static IEnumerable<string> GetFilesInFolderAndSubFolders(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The text with its last number one higher, at most end (no limit when end is below start);
        /// a text without a number stays as it is.
        /// </summary>
        public static string IncrementNumber(string text, int start = 0, int end = -1)
        {
            return ChangeNumber(text, 1, start, end);
        }

        /// <summary>
        /// The text with its last number one lower, at least start.
        /// </summary>
        public static string DecrementNumber(string text, int start = 0, int end = -1)
        {
            return ChangeNumber(text, -1, start, end);
        }

        private static string ChangeNumber(string text, int step, int start, int end)
        {
            Match number = Regex.Match(text ?? "", @"\d+", RegexOptions.RightToLeft);
            if (!number.Success || !int.TryParse(number.Value, out int value))
            {
                return text;
            }
            value = Math.Max(value + step, start);
            if (end >= start)
            {
                value = Math.Min(value, end);
            }
            return text.Substring(0, number.Index) + value + text.Substring(number.Index + number.Length);
        }

        /// <summary>
        /// Reads an annex label and number at the start of a file name, such as "Bilag 3 - Letter.pdf";
        /// false when the name does not start with one of the labels of Properties.Resources.RegexAppendixNames.
        /// </summary>
        public static bool AnalyseFileName(string filename, out string title, out string number)
        {
            Match match = Regex.Match(filename ?? "", @"^\s*(" + Properties.Resources.RegexAppendixNames + @")\s*(\d+[a-zA-Z]?)(?![\d])", RegexOptions.IgnoreCase);
            title = match.Success ? match.Groups[1].Value : null;
            number = match.Success ? match.Groups[2].Value : null;
            return match.Success;
        }
    }
}
