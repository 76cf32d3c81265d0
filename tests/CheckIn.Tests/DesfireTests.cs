/*
 * Runs MifareDesfire commands end to end against a DESFire card described by files in a temporary
 * reader folder. Each test gets its own folder, manager and card. The constructor points
 * WINSCARD_READERS at the folder, creates an empty reader file and selects device 0. It attaches
 * the CardInserted handler before it writes the card line, so the insertion is not missed. Tests
 * call the card's commands directly and compare the hex strings, counts and booleans they return,
 * and most begin with SelectNewApplication. Dispose stops both listeners and then deletes the
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CardReaderLib;
using CardReaderLib.Cards;
using Xunit;

namespace CheckIn.Tests
{
    /// <summary>
    /// MifareDesfire's jobs against a DESFire EV2 card on the reader stand-in (stubs/winscard):
    /// the card file "DESFIRE uid" is a new card with the all-zero DES PICC master key.
    /// </summary>
    [Collection("CardReaderStandIn")]
    public class DesfireTests : IDisposable
    {
        /// <summary>
        /// Name of the only reader file the constructor creates, so SelectDevice(0) picks it; the
        /// file's text is the card lying on that reader.
        /// </summary>
        private const string ReaderName = "ACS ACR122U PICC Interface 0";
        /// <summary>
        /// The 8-byte DES key used to authenticate, delete applications and format while the card
        /// still has its initial PICC master key.
        /// </summary>
        private static readonly byte[] DefaultKey = new byte[8];
        /// <summary>
        /// Written here as 12 34 56; GetApplicationsIDs lists it byte-reversed as "56 34 12", while
        /// GetApplicationsInformation reports DesfireId "12 34 56".
        /// </summary>
        private static readonly byte[] AppId = { 0x12, 0x34, 0x56 };
        /// <summary>
        /// A new folder for each test instance, so no test sees another's reader files; Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "winscard-" + Guid.NewGuid().ToString("N"));
        private readonly CardReaderManager manager;
        private readonly MifareDesfire card;

        /// <summary>Puts a new DESFire card on the stand-in reader and takes it as the service does.</summary>
        public DesfireTests()
        {
            Directory.CreateDirectory(folder);
            // The variable is process-wide and is set before the manager below is built; the
            // Collection attribute keeps the test classes that set it from running in parallel.
            Environment.SetEnvironmentVariable("WINSCARD_READERS", folder);
            // An empty reader file is a reader without a card, so the card written below arrives
            // as an insertion.
            File.WriteAllText(Path.Combine(folder, ReaderName), "");
            manager = new CardReaderManager();
            ICardReader reader = manager.SelectDevice(0);
            var inserted = new ManualResetEventSlim();
            // The handler is attached before the card line exists; attached later, the insertion
            // could pass unseen and the wait would time out.
            reader.CardInserted += (s, e) => inserted.Set();
            // The card line goes to a side file first and File.Replace swaps it in, so the reader
            // file changes in one step instead of being read half written.
            File.WriteAllText(Path.Combine(folder, ".card"), "DESFIRE 04112233445566\n");
            File.Replace(Path.Combine(folder, ".card"), Path.Combine(folder, ReaderName), null);
            // Waits at most 5000 ms, and the message is shown if the card is not detected in that
            // time.
            Assert.True(inserted.Wait(5000), "Die Karte wurde nicht erkannt.");
            card = reader.MifareDesfire;
        }

        /// <summary>
        /// Both listeners are stopped before the folder is removed; SelectedCardReader may be null,
        /// hence the null-conditional call.
        /// </summary>
        public void Dispose()
        {
            manager.StopReaderListener();
            manager.SelectedCardReader?.StopCardListener();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Renders text the way ReadData and ReadRecord return data: ASCII bytes as lowercase hex
        /// pairs separated by single spaces, e.g. "Ab" gives "41 62" and "\0\0" gives "00 00".
        /// </summary>
        private static string Hex(string text)
        {
            return BitConverter.ToString(Encoding.ASCII.GetBytes(text)).Replace("-", " ").ToLower();
        }

        /// <summary>An application with an ISO file ID, selected.</summary>
        private void SelectNewApplication()
        {
            // The last argument is the DF name, null here; if creation or selection is refused the
            // test fails at once instead of running against the PICC level.
            Assert.True(card.CreateApplication(AppId, 0x0F, 0x21, new byte[] { 0x00, 0xE1 }, null));
            Assert.True(card.SelectApplication(AppId));
        }

        [Fact]
        public void VersionOfTheCard()
        {
            // Called first, because the version properties asserted below are only read after it.
            card.GetVersion();

            Assert.Equal("12.00", card.HardwareVersion);
            Assert.Equal("01.04", card.SoftwareVersion);
            Assert.Equal(MifareDesfire.DesfireType.EV2, card.TypeOfDesfire);
            Assert.Equal(4096, card.Size);
            Assert.Equal("0f01", card.GetKeySettings());
            Assert.Equal("00", card.GetKeyVersion(0));
        }

        [Fact]
        public void ApplicationsCreatedSelectedListedAndDeleted()
        {
            // more than the 19 IDs of the first answer frame
            for (byte i = 1; i <= 20; i++)
                Assert.True(card.CreateApplication(new byte[] { 0, 0, i }, 0x0F, 0x21, new byte[] { i, 0xE1 }, null));
            // The last argument's bytes become the application's DF name, read back through both
            // GetApplicationsInformation and GetDFNames.
            Assert.True(card.CreateApplication(AppId, 0x0F, 0x21, new byte[] { 0x00, 0xE2 }, Encoding.ASCII.GetBytes("Belleto")));
            // The same AID with a different file ID is refused, so a duplicate is detected by its
            // AID.
            Assert.False(card.CreateApplication(AppId, 0x0F, 0x21, new byte[] { 0x00, 0xE3 }, null));

            var ids = card.GetApplicationsIDs();
            // All 21 IDs come back in creation order, so AppId, created last, is at index 20.
            Assert.Equal(21, ids.Count);
            Assert.Equal("56 34 12", ids[20]);
            Assert.Equal("Belleto", card.GetApplicationsInformation().Single(a => a.DesfireId == "12 34 56").DFName);
            // Each entry is the AID as listed, the two file ID bytes and the name in ASCII:
            // 563412, then 00e2, then the seven name bytes.
            Assert.EndsWith("56341200e242656c6c65746f", card.GetDFNames());
            // The expected free memory is the 4096 of the version data less 32 bytes for each
            // application: 4096 - 21 * 32 = 3424.
            Assert.Equal(4096 - 21 * 32, card.FreeMemory());

            Assert.True(card.SelectApplication(AppId));
            Assert.False(card.SelectApplication(new byte[] { 0x65, 0x43, 0x21 }));
            // Deletion takes the PICC master key together with its key number 0.
            Assert.True(card.DeleteApplication(AppId, DefaultKey, 0));
            Assert.Equal(20, card.GetApplicationsIDs().Count);
        }

        [Fact]
        public void DataFilesWrittenAndReadBack()
        {
            SelectNewApplication();
            // 94 characters, too many for one frame, so both WriteData and ReadData take the
            // continuation path.
            string text = "Mitglied 4711 eingecheckt am Empfang, Tuer 1".PadLeft(94, 'x');
            Assert.True(card.CreateStdDataFile(1, 0x00, 0xEE, 0xEE, 100));
            Assert.True(card.CreateBackupDataFile(2, 0x00, 0xEE, 0xEE, 32));
            // The size is shown as three spaced hex bytes: 100 = 0x64 gives "00 00 64".
            Assert.Equal("00 00 64", card.GetFileSettings(1).FileSize);
            // The IDs of the selected application are joined into one hex string: files 1 and 2
            // give "0102".
            Assert.Equal("0102", card.GetFileIDs());
            // GetFileIds selects the application it lists
            Assert.True(card.SelectPiccApplication());
            // At the PICC level the call returns the text "permission denied!" instead of IDs.
            Assert.Equal("permission denied!", card.GetFileIDs());
            Assert.Equal(new[] { "01", "02" }, card.GetFileIds(AppId).Select(f => f.ID));

            // 47 bytes in the first frame, the other 47 in one AF frame
            Assert.True(card.WriteData(1, 0, text));
            // The length is cast to byte, so one read asks for at most 255 bytes; the result must
            // equal the spaced lowercase form built by Hex.
            Assert.Equal(Hex(text), card.ReadData(1, 0, (byte)text.Length, true));

            // a backup file shows its new data once committed
            Assert.True(card.WriteData(2, 0, "Sicherung"));
            // Before the commit, the backup file still reads as four zero bytes.
            Assert.Equal(Hex("\0\0\0\0"), card.ReadData(2, 0, 4, true));
            Assert.True(card.CommitTransaction());
            Assert.Equal(Hex("Sicherung"), card.ReadData(2, 0, 9, true));

            Assert.True(card.ChangeFileSettings(1, 0x00, 0xE0, 0x0E));
            // The new access bytes read back in the order they were passed.
            Assert.Equal("e0 0e", card.GetFileSettings(1).AccessBits);
            Assert.True(card.DeleteFile(1));
            // Deleting the same file a second time is refused.
            Assert.False(card.DeleteFile(1));
            Assert.Equal("02", card.GetFileIDs());
        }

        [Fact]
        public void ValueFileCreditedAndDebitedThenCommitted()
        {
            SelectNewApplication();
            // The initial value is 10, as GetValue shows before the first commit.
            Assert.True(card.CreateValueFile(3, 0x00, 0xEE, 0xE0, 0, 1000, 10, 0x01));
            Assert.Equal("ee e0", card.GetFileSettings(3).AccessBits);

            Assert.True(card.Credit(3, 100));
            Assert.True(card.Debit(3, 30));
            // The credit and debit are pending until the commit, so the value still reads 10.
            Assert.Equal(10, card.GetValue(3));
            Assert.True(card.CommitTransaction());
            // 10 + 100 - 30 = 80 after the commit.
            Assert.Equal(80, card.GetValue(3));

            // at most what the last transaction debited comes back as limited credit
            Assert.False(card.Debit(3, 81));
            // The last committed debit was 30, so 31 is refused and 30 is accepted.
            Assert.False(card.LimitedCredit(3, 31));
            Assert.True(card.LimitedCredit(3, 30));
            // The abort drops the pending limited credit, so the value stays 80.
            Assert.True(card.AbortTransaction());
            Assert.Equal(80, card.GetValue(3));
        }

        [Fact]
        public void RecordFileWrittenAndRead()
        {
            SelectNewApplication();
            // 94 characters written into a record that is 100 bytes long.
            string text = "Check-in 2024-05-01 08:15".PadLeft(94, 'r');
            Assert.True(card.CreateRecordFile(4, 0x00, 0xEE, 0xEE, 100, 3));

            Assert.True(card.WriteRecord(4, 0, text));
            // The record is not yet committed, so ReadRecord returns the string "null".
            Assert.Equal("null", card.ReadRecord(4, 0, 1, true));
            Assert.True(card.CommitTransaction());

            // A record reads back as its full 100 bytes, the 6 unwritten bytes as zeros, hence
            // PadRight with '\0'.
            Assert.Equal(Hex(text.PadRight(100, '\0')), card.ReadRecord(4, 0, 1, true));

            // Clearing also takes effect only on commit; afterwards no record is left and "null"
            // comes back again.
            Assert.True(card.ClearRecordFile(4));
            Assert.True(card.CommitTransaction());
            Assert.Equal("null", card.ReadRecord(4, 0, 1, true));
        }

        [Fact]
        public void AuthenticationWithTheDefaultKeyAndAWrongKeyFails()
        {
            Assert.True(card.Authentication(DefaultKey, 0));
            // The same key number with another 8-byte key is refused.
            Assert.False(card.Authentication(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0));

            // a card whose PICC master key is a 2K3DES key (the all-zero key deciphers as it enciphers)
            byte[] key = card.StringToByte("00112233445566778899AABBCCDDEEFF");
            // Appending this line to the reader file gives the card on it the 16-byte key; from
            // then on DefaultKey is refused.
            File.AppendAllText(Path.Combine(folder, ReaderName), "key 000000 0 00112233445566778899AABBCCDDEEFF\n");
            Assert.False(card.Authentication(DefaultKey, 0));
            Assert.True(card.Authentication(key, 0));

            SelectNewApplication();
            // Formatting with the current master key removes the application just created, and
            // GetApplicationsIDs then returns null rather than an empty list.
            Assert.True(card.FormatPicc(key));
            Assert.Null(card.GetApplicationsIDs());
        }

        [Fact]
        public void ChangedKeysAuthenticateAndKeySettingsHold()
        {
            const string zero = "00000000000000000000000000000000", key0 = "00112233445566778899AABBCCDDEEFF", key1 = "0123456789ABCDEF0123456789ABCDEF";
            Assert.True(card.CreateApplication(AppId, 0x0F, 0x22, new byte[] { 0x00, 0xE1 }, null));
            Assert.True(card.SelectApplication(AppId));
            Assert.True(card.Authentication(DefaultKey, 0));
            // Key 0 of the application is changed from the 16-character-pair zero string to key0,
            // after which DefaultKey no longer authenticates.
            Assert.True(card.ChangeKey(0, zero, key0, true));
            Assert.False(card.Authentication(DefaultKey, 0));

            // a 2K3DES session changes a DES key, then freezes the keys
            Assert.True(card.Authentication(card.StringToByte(key0), 0));
            // Key 1 is set while authenticated with key 0.
            Assert.True(card.ChangeKey(1, zero, key1));
            Assert.True(card.ChangeKeySettings(0xFF));
            // After ChangeKeySettings(0xFF) changing key 1 back is refused, yet authenticating
            // with key 1 still succeeds: the settings block changes, not use.
            Assert.False(card.ChangeKey(1, key1, zero));
            Assert.True(card.Authentication(card.StringToByte(key1), 1));
        }

        [Fact]
        public void FormatDisabledByTheConfigurationIsRefused()
        {
            Assert.True(card.Authentication(DefaultKey, 0));
            // Sent after authenticating with the master key; FormatPicc is refused once it is
            // applied.
            Assert.True(card.SetConfiguration(0x00, new byte[] { 0x01 }));
            Assert.False(card.FormatPicc(DefaultKey));
        }
    }
}
