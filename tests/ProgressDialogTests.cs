/*
 * Tests of the modal progress dialog: one lets collection finish and expects OK with the zip
 * written; the other clicks Cancel at the first status change and expects no zip and no leftover
 * csltmp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SC.Tools.CollectServerLog.Tests
{
    public class ProgressDialogTests : IDisposable
    {
        private readonly string _target = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own target folder and a
        /// fresh csltmp list to compare against.
        /// </summary>
        private readonly string[] _tempDirsBefore = Directory.GetDirectories(Path.GetTempPath(), "csltmp*");

        public void Dispose()
        {
            Directory.Delete(_target, true);
        }

        [Fact]
        public void DialogCollectsOnWorkerThreadAndClosesWithOk()
        {
            FrmWaitProcess form = new FrmWaitProcess(_target, "dialog.zip");

            Assert.Equal(DialogResult.OK, form.ShowDialog());
            Assert.True(File.Exists(Path.Combine(_target, "dialog.zip")));
        }

        [Fact]
        public void CancelStopsCollectionWithoutZipOrTempFolder()
        {
            FrmWaitProcess form = new FrmWaitProcess(_target, "cancelled.zip");
            Button cancel = form.Controls.OfType<Button>().Single();
            Label info = form.Controls.OfType<Label>().Single();
            Thread worker = null;
            // Reads the private worker thread at Load so the test can later wait for it to end.
            form.Load += (sender, e) => worker = (Thread)typeof(FrmWaitProcess).GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // With its handle made first, Mono marshals the worker's updates from the start, so the
            // first new text, "Compressing...", is set on the UI thread while the worker waits for it
            // with the logs and the summary in its temp folder.
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            EventHandler clickCancel = null;
            clickCancel = (sender, e) =>
            {
                // Unhooks itself so only the first text change presses Cancel.
                info.TextChanged -= clickCancel;
                cancel.PerformClick();
            };
            info.TextChanged += clickCancel;

            Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            // Waits up to 30 seconds for the worker to stop before checking that neither zip nor
            // temp folder remains.
            Assert.True(worker.Join(30000));
            Assert.Empty(Directory.GetFiles(_target));
            Assert.Equal(_tempDirsBefore, Directory.GetDirectories(Path.GetTempPath(), "csltmp*"));
        }
    }
}
