/*
 * Tests two parts of the updater assembly, loaded under the updater alias. Its RegistrySetter must
 * read a stored multipleReaderAllowed value back. Its private static CopyNewerFiles, called by
 * reflection, must overwrite a plain text file in the install folder with the update's copy. The
 * settings key under HKLM is cleared around each test.
 */
extern alias updater;
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace CheckIn.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The same HKLM path the service tests use, so both classes clear the same key.
        /// </summary>
        private const string Root = @"SOFTWARE\EVBETOR GmbH\ZALDETOR\Settings";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Root, false);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Root, false);
            // Only the copy test creates the folder, so it is checked before deleting.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void StoredSettingsAreReadBack()
        {
            // Stored as the string False, which GetValuesFromRegistry must turn into false.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Root))
                key.SetValue("multipleReaderAllowed", "False");

            Assert.False(new updater::ZALDETOR_Service.RegistrySetter().GetValuesFromRegistry().MultipleReaderAllowed);
        }

        [Fact]
        public void UpdateReplacesAFileWithoutVersionInfo()
        {
            // the downloaded update holds a new reader configuration; the install folder has the old one
            string update = Directory.CreateDirectory(Path.Combine(folder, "ZALDETORUpdate")).FullName;
            File.WriteAllText(Path.Combine(update, "ReaderConfig.xml"), "<readers>neu</readers>");
            File.WriteAllText(Path.Combine(folder, "ReaderConfig.xml"), "<readers>alt</readers>");

            // Found by name because it is private and static; it is given the update's file list,
            // the install folder and the update folder.
            typeof(updater::ZALDETOR_Updater.CUpdater)
                .GetMethod("CopyNewerFiles", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { Directory.GetFiles(update), folder, update });

            Assert.Equal("<readers>neu</readers>", File.ReadAllText(Path.Combine(folder, "ReaderConfig.xml")));
        }
    }
}
