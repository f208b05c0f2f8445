/*
 * Unit tests for the Utility checks and the config reader, each working in a fresh random temp
 * folder or on the stub server config in the test output folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using SC.Common;
using Xunit;

namespace SC.Tools.CollectServerLog.Tests
{
    public class CommonTests
    {
        [Fact]
        public void DirectoryIsValidOnlyForExistingWritableFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.False(Utility.DirectoryIsValid(folder));
            Directory.CreateDirectory(folder);
            Assert.True(Utility.DirectoryIsValid(folder));
            // The probe file opened with DeleteOnClose must be gone once the check returns.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            Directory.Delete(folder);
        }

        [Fact]
        public void GetDirectoryLengthCountsSubfolders()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Assert.Equal(0, Utility.GetDirectoryLength(folder));
            File.WriteAllBytes(Path.Combine(folder, "a.log"), new byte[3]);
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, "b.log"), new byte[4]);
            // 3 bytes in the folder plus 4 in the subfolder give 7, so nested files count.
            Assert.Equal(7, Utility.GetDirectoryLength(folder));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void IsRunningProcessFindsOthersButNotItself()
        {
            using (Process child = Process.Start("sleep", "30"))
            {
                Assert.True(Utility.IsRunningProcess("sleep", true));
                // The sleep child is killed inside the using, before Dispose, so it does not
                // outlive the test.
                child.Kill();
            }
            // With the current process excluded, its own name counts as not running; without the
            // exclusion, the same name is found.
            Assert.False(Utility.IsRunningProcess(Process.GetCurrentProcess().ProcessName, true));
            Assert.True(Utility.IsRunningProcess(Process.GetCurrentProcess().ProcessName, false));
        }

        [Fact]
        public void ServiceConfigFileHelperReadsSettingsAndNeedsTheFile()
        {
            ServiceConfigFileHelper helper = new ServiceConfigFileHelper(AppDomain.CurrentDomain.BaseDirectory);
            Assert.Equal("localhost", helper.GetClientCommAddress());
            Assert.Equal(8530, helper.GetClientCommPort());
            Assert.Equal(8531, helper.GetAdminPort());
            // The temp folder holds no server config, so construction fails before any setting is
            // read.
            Assert.Throws<FileNotFoundException>(() => new ServiceConfigFileHelper(Path.GetTempPath()));
        }
    }
}
