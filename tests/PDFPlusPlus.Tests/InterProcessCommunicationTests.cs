/*
 * Round-trips an InterProcessCommunicationObject through CopyDataMessage's CopyDataStruct. The
 * test checks that TryParse restores every scalar field and the file list, that the struct's type
 * tag matches the type it was built for, and that a changed tag is refused.
 */
using EasyPDF.InterProcessCommunication;
using System;
using Xunit;

namespace PDFPlusPlus.Tests
{
    public class InterProcessCommunicationTests
    {
        [Fact]
        public void AMessageReadBackFromItsCopyDataStructKeepsAllItsPartsAndAnotherTypeIsRefused()
        {
            var sent = new InterProcessCommunicationObject
            {
                Action = IPCAction.File,
                FileAction = IPCFileAction.Save,
                SendersHandle = (IntPtr)4711,
                VersionNumber = "1.2.3",
                Reference = "Sag 42"
            };
            // Files already exists on a new object, so file entries are added to it rather than
            // assigned.
            sent.Files.Add(new InterProcessCommunicationFileObject { FileDescription = "Bilag 1.pdf", FullFilePath = @"C:\sag\Bilag 1.pdf" });

            CopyDataMessage.CopyDataStruct cds = CopyDataMessage.ToCopyDataStruct(sent, InterProcessCommunicationType.BinderWindow);
            // Free releases the struct's data in the finally block, so it runs even when an
            // assertion throws.
            try
            {
                Assert.True(InterProcessCommunicationObject.TryParse(cds, out var read));
                Assert.Equal((short)InterProcessCommunicationType.BinderWindow, (short)cds.DwData);
                Assert.Equal((sent.Action, sent.FileAction, sent.SendersHandle, sent.VersionNumber, sent.Reference), (read.Action, read.FileAction, read.SendersHandle, read.VersionNumber, read.Reference));
                Assert.Equal(@"C:\sag\Bilag 1.pdf", Assert.Single(read.Files).FullFilePath);
                Assert.Equal("Bilag 1.pdf", read.Files[0].FileDescription);

                // Setting the type tag to another value must make TryParse return false.
                cds.dwData = (IntPtr)3;
                Assert.False(InterProcessCommunicationObject.TryParse(cds, out _));
            }
            finally
            {
                CopyDataMessage.Free(cds);
            }
        }
    }
}
