using EasyPDF.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFPlusPlus.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EasyPDF
{
    /// <summary>
    /// Runs the actions of an action file in order. The file is JSON of the form
    /// { "actions": [ { "action": "merge", "inputs": [...], "output": "..." }, ... ] }; each action
    /// names an operation (merge, split, rotate, stamp, convert), its input or inputs and its output,
    /// and takes that operation's settings under the names the program gives them.
    /// </summary>
    public class PDFActionsDigester
    {
        /// <summary>
        /// True when every action ran; false at the first that fails.
        /// </summary>
        public bool Consume(string json)
        {
            JArray actions = JObject.Parse(json)["actions"] as JArray;
            if (actions == null)
            {
                return false;
            }
            foreach (JObject action in actions.OfType<JObject>())
            {
                try
                {
                    if (!Run(action))
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    CommunicationService.submitErrorReport(ex);
                    return false;
                }
            }
            return true;
        }

        private static bool Run(JObject action)
        {
            string input = (string)action["input"];
            string output = (string)action["output"];
            List<string> inputs = action["inputs"]?.ToObject<List<string>>() ?? new List<string> { input };
            if (output == null || inputs.Count == 0 || !inputs.All(File.Exists))
            {
                return false;
            }
            switch (((string)action["action"])?.ToLower())
            {
                case "merge":
                    // The settings are MergePDFs' parameters.
                    var files = new PDFfiles();
                    foreach (string path in inputs)
                    {
                        files.Add(new PDFfile(path));
                    }
                    PDFtronFile.MergePDFs(files, output, (bool?)action["doubleSided"] ?? false, (bool?)action["importBookmarks"] ?? true,
                        (bool?)action["insertFilenamesAsNewBookmarks"] ?? false, (bool?)action["flattenAnnotations"] ?? false);
                    files.CloseAll();
                    return true;

                case "rotate":
                    using (var file = new PDFfile(input))
                    {
                        if (!file.RotatePages((string)action["pagelist"], (int?)action["angle"] ?? 90))
                        {
                            return false;
                        }
                        file.SaveAs(output);
                    }
                    return true;

                case "stamp":
                    // The settings are the PDFfile's own properties, such as AnnexLine or MustApplyPageNumbers.
                    using (var file = new PDFfile(input))
                    {
                        JsonConvert.PopulateObject(action.ToString(), file);
                        file.SaveAsFilename = output;
                        new EasyPDFMethods().ProcessPDF(file);
                    }
                    return true;

                case "split":
                    // The output is a folder; the parts are the SplitCollection's page lists.
                    using (var file = new PDFfile(input))
                    {
                        JsonConvert.PopulateObject(action.ToString(), file);
                        Directory.CreateDirectory(output);
                        return PDFtronFile.SplitPDF(file, output, overrideExisting: true).Count == (file.SplitCollection?.Count ?? -1);
                    }

                case "convert":
                    string converted = FileToPDF.ConvertFileToPDF(input, (bool?)action["offlineMode"] ?? false,
                        (bool?)action["convertAttachments"] ?? true, (bool?)action["landscape"] ?? false);
                    if (string.IsNullOrEmpty(converted))
                    {
                        return false;
                    }
                    File.Copy(converted, output, true);
                    return true;

                default:
                    return false;
            }
        }
    }
}
