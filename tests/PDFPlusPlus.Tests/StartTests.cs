/*
 * Tests PDFActionsDigester and NamedPipeManager. PDFActionsDigester reads a JSON list of actions
 * and runs each one against files on disk. NamedPipeManager carries a string from a writing
 * instance to a listening server over a named pipe with the same name.
 */
using EasyPDF;
using Newtonsoft.Json;
using PDFPlusPlus.BusinessLogic;
using System;
using System.Threading;
using Xunit;

namespace PDFPlusPlus.Tests
{
    public class StartTests
    {
        [Fact]
        public void AnActionFileRunsMergeRotateAndStampInOrder()
        {
            string a = TestPdf.Create("A1", "A2"), b = TestPdf.Create("B1");
            string merged = TestPdf.NewPath(), rotated = TestPdf.NewPath(), stamped = TestPdf.NewPath();
            // Each action reads the previous action's output: merge feeds rotate and rotate feeds
            // stamp. The run can only succeed if the actions execute in the listed order.
            string json = JsonConvert.SerializeObject(new
            {
                actions = new object[]
                {
                    new { action = "merge", inputs = new[] { a, b }, output = merged },
                    new { action = "rotate", input = merged, output = rotated, pagelist = "3", angle = 90 },
                    new { action = "stamp", input = rotated, output = stamped, MustApplyStamp = true, AnnexLine = "Bilag", AnnexNumber = "7", PageRangeEnd = 1 }
                }
            });

            Assert.True(new PDFActionsDigester().Consume(json));

            var pages = TestPdf.PageTexts(stamped);
            Assert.Equal(3, pages.Count);
            Assert.Contains("Bilag 7", pages[0]);
            // After the merge, page 3 is B1, so pagelist "3" turns B's page, and the stamp step
            // keeps that rotation.
            Assert.Equal(90, PdfSharp.Pdf.IO.PdfReader.Open(stamped, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import).Pages[2].Rotate);
        }

        [Fact]
        public void AnActionOnAMissingFileFails()
        {
            // Backslashes in the path are doubled so they stay valid JSON escapes.
            string json = "{ \"actions\": [ { \"action\": \"rotate\", \"input\": \"" + TestPdf.NewPath().Replace("\\", "\\\\") + "\", \"output\": \"x.pdf\", \"pagelist\": \"1\" } ] }";

            // A missing input makes Consume return false rather than throw.
            Assert.False(new PDFActionsDigester().Consume(json));
        }

        [Fact]
        public void APipeMessageReachesTheListeningServerIntactAndWithoutAServerWriteFails()
        {
            // A GUID in the pipe name keeps this server apart from any other pipe.
            string name = "PDFPlusPlusTest" + Guid.NewGuid().ToString("N");
            var server = new NamedPipeManager(name);
            string received = null;
            var done = new ManualResetEventSlim();
            // The handler runs when the server receives a message, and the event lets the test
            // wait for it.
            server.ReceiveString += message => { received = message; done.Set(); };
            server.StartServer();

            // The CRLF-separated text has to arrive byte for byte, trailing line break included.
            Assert.True(new NamedPipeManager(name).Write("C:\\a.pdf\r\nC:\\b.pdf\r\n", 2000));
            Assert.True(done.Wait(5000));
            Assert.Equal("C:\\a.pdf\r\nC:\\b.pdf\r\n", received);
            server.StopServer();

            // No server listens under this fresh name, so Write returns false once its timeout has
            // passed.
            Assert.False(new NamedPipeManager("PDFPlusPlusTest" + Guid.NewGuid().ToString("N")).Write(" ", 200));
        }
    }
}
