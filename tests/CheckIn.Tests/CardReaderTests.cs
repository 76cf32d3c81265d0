using System;
using System.IO;
using System.Linq;
using System.Threading;
using CardReaderLib;
using CardReaderLib.Cards;
using CardReaderLib.ReaderExceptions;
using Microsoft.Win32;
using Xunit;
using KeyType = CardReaderLib.Cards.MifareClassic.KeyType;

namespace CheckIn.Tests
{
    /// <summary>
    /// The card library's reader, card and MIFARE Classic jobs through the reader stand-in
    /// (stubs/winscard): readers are files in the folder WINSCARD_READERS names, a file's content
    /// is the card on that reader.
    /// </summary>
    [Collection("CardReaderStandIn")]
    public class CardReaderTests : IDisposable
    {
        /// <summary>
        /// A reader file of this name stands for the plugged reader, and the registry test expects
        /// this name back as the reader's friendly name.
        /// </summary>
        private const string ReaderName = "ACS ACR122U PICC Interface 0";
        private static readonly byte[] DefaultKey = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        /// <summary>
        /// Each test instance gets a fresh folder, so no test sees readers left by another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "winscard-" + Guid.NewGuid().ToString("N"));
        private CardReaderManager manager;

        public CardReaderTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("WINSCARD_READERS", folder);
        }

        public void Dispose()
        {
            // The null-conditional calls cover tests that end before a manager or a selected
            // reader exists, and the listeners stop before their folder is deleted.
            manager?.StopReaderListener();
            manager?.SelectedCardReader?.StopCardListener();
            Directory.Delete(folder, true);
        }

        private string Plug(string name = ReaderName)
        {
            string path = Path.Combine(folder, name);
            // An empty file is a reader with no card on it.
            File.WriteAllText(path, "");
            return path;
        }

        /// <summary>Puts a card on the reader: the file is swapped in whole.</summary>
        private void Present(string card, string name = ReaderName)
        {
            // File.Replace throws if the reader file does not exist yet, so Plug must come before
            // Present.
            string temp = Path.Combine(folder, ".card");
            File.WriteAllText(temp, card + "\n");
            File.Replace(temp, Path.Combine(folder, name), null);
        }

        private static void Wait(ManualResetEventSlim happened)
        {
            // The listener thread has five seconds to notice the file change, and Reset lets the
            // same event be awaited again for the next change.
            Assert.True(happened.Wait(5000), "Das Ereignis kam nicht.");
            happened.Reset();
        }

        /// <summary>Selects the stand-in reader and puts the card on it; returns the reader once inserted.</summary>
        private ICardReader SelectWithCard(string card)
        {
            Plug();
            manager = new CardReaderManager();
            // SelectDevice(0) picks the first listed reader, and the insert handler is attached
            // before the card is presented so the insertion cannot be missed.
            ICardReader reader = manager.SelectDevice(0);
            var inserted = new ManualResetEventSlim();
            reader.CardInserted += (s, e) => inserted.Set();
            Present(card);
            Wait(inserted);
            return reader;
        }

        [Fact]
        public void ReadersAreFoundOnAFirstRunAndOneIsSelected()
        {
            // Deleting the saved reader configuration next to the library makes the manager start
            // as on a first run.
            string config = Path.Combine(Path.GetDirectoryName(typeof(CardReaderManager).Assembly.Location), "Configuration", "ReaderConfig.xml");
            File.Delete(config);
            Plug();
            Plug("Generic Smart Card Reader 0");

            manager = new CardReaderManager();

            ICardReader reader = manager.SelectDevice(0);
            Assert.NotNull(reader);
            Assert.Same(reader, manager.SelectedCardReader);
            // Two reader files exist, but only the named one is in the list; the generic reader is
            // not.
            Assert.Equal(new[] { ReaderName }, manager.GetReaderList.Select(r => r.Name));
            Assert.NotNull(reader.APDUCommand);
        }

        [Fact]
        public void ReaderPluggedInAndPulledOutWhileListening()
        {
            manager = new CardReaderManager();
            var connected = new ManualResetEventSlim();
            var removed = new ManualResetEventSlim();
            CardReader connectedReader = null, removedReader = null;
            manager.ReaderConnected += (s, r) => { connectedReader = r; connected.Set(); };
            manager.ReaderRemoved += (s, r) => { removedReader = r; removed.Set(); };
            Assert.True(manager.StartReaderListener());

            // The file is created after the listener has started, and that raises ReaderConnected.
            string path = Plug();
            Wait(connected);
            Assert.Equal(ReaderName, connectedReader.Name);
            Assert.Single(manager.GetReaderList);

            // the list handed out stays whole while the listener takes the pulled reader out
            foreach (ICardReader reader in manager.GetReaderList)
            {
                File.Delete(path);
                Wait(removed);
            }
            Assert.Equal(ReaderName, removedReader.Name);
            // The reader handed to ReaderRemoved is itself marked as removed.
            Assert.True(removedReader.ReaderIsRemoved);
        }

        [Fact]
        public void CardPutOnAndTakenOffWithItsUid()
        {
            ICardReader reader = SelectWithCard("MIFARE1K 04A1B2C3");
            var removed = new ManualResetEventSlim();
            reader.CardRemoved += (s, e) => removed.Set();
            Assert.True(reader.CardIsInserted);
            // The UID comes back as the lowercase hex of the second word of the card line.
            Assert.Equal("04a1b2c3", reader.UID);

            // Emptying the file takes the card off while the reader stays plugged.
            File.WriteAllText(Path.Combine(folder, ReaderName), "");
            Wait(removed);
            Assert.True(reader.CardIsRemoved);
            // After removal the card's UID is empty rather than the old value.
            Assert.Equal("", reader.Card.CardUid);
        }

        [Fact]
        public void EveryKindOfCardIsReportedOnceInsertedThenRemoved()
        {
            // The first insertion comes from SelectWithCard, before these handlers exist, so only
            // later changes are counted.
            ICardReader reader = SelectWithCard("MIFARE4K 11223344");
            string events = "";
            var happened = new ManualResetEventSlim();
            reader.CardInserted += (s, e) => { events += "+"; happened.Set(); };
            reader.CardRemoved += (s, e) => { events += "-"; happened.Set(); };
            // A MIFARE4K card line makes the reader offer the 4K variant of the MIFARE Classic
            // card.
            Assert.IsType<MifareClassic4k>(reader.MifareClassic);

            // Each round takes the card off and puts the next one on, waiting for each event in
            // turn, so the handlers never run at once and the string grows in order.
            foreach (string card in new[] { "DESFIRE 04112233445566", "NTAG215 04AABBCCDDEEFF" })
            {
                File.WriteAllText(Path.Combine(folder, ReaderName), "");
                Wait(happened);
                Present(card);
                Wait(happened);
                Assert.Equal(card.Split(' ')[1].ToLower(), reader.UID);
                // A DESFire card gets its own type, while an NTAG215 stays a plain Card.
                Assert.Equal(card.StartsWith("DESFIRE") ? typeof(MifareDesfire) : typeof(Card), reader.Card.GetType());
            }
            // The string shows two removals and two insertions, alternating, with none repeated.
            Assert.Equal("-+-+", events);
        }

        [Fact]
        public void MifareClassic1kBlocksAndSectorsAreReadAndWritten()
        {
            // On a 1K card each sector holds four blocks, so block 4 is the first data block of
            // sector 1.
            MifareClassic card = SelectWithCard("MIFARE1K 04A1B2C3").MifareClassic;

            Assert.True(card.WriteToCard("Mitglied 4711 OK", 4, KeyType.KeyA, DefaultKey));
            Assert.Equal("Mitglied 4711 OK", card.ReadBlockFromCard(4, KeyType.KeyA, DefaultKey));
            // Sector 2 has blocks 8 to 10 for data and block 11 as its trailer, so three strings
            // fill it.
            Assert.True(card.WriteSectorToCard(new[] { "Block acht", "Block neun", "Block zehn" }, 2, KeyType.KeyA, DefaultKey));
            // Under the transport access bits, key B opens the data blocks as well.
            string[] sector = card.ReadSectorFromCard(2, KeyType.KeyB, DefaultKey, 1);
            Assert.Equal("Block neun", sector[1].TrimEnd('\0'));
            // Read with key A, the trailer shows key A as zeros, then the access bytes FF 07 80
            // 69, then key B, all in spaced hex.
            Assert.Equal("00 00 00 00 00 00 FF 07 80 69 FF FF FF FF FF FF ", card.ReadSectorFromCard(2, KeyType.KeyA, DefaultKey)[3]);
            // the card file holds what was written
            string[] lines = File.ReadAllLines(Path.Combine(folder, ReaderName));
            Assert.Equal("426C6F636B206E65756E000000000000", lines[1 + 9]);
        }

        [Fact]
        public void MifareClassic4kUsesItsLargeSectors()
        {
            MifareClassic card = SelectWithCard("MIFARE4K 11223344").MifareClassic;

            // 131 is a data block of sector 32 (blocks 128 to 143), not a trailer
            Assert.True(card.WriteToCard("Block 131", 131, KeyType.KeyA, DefaultKey));
            var text = Enumerable.Range(0, 15).Select(i => "Zeile " + i).ToArray();
            // Sector 33 spans blocks 144 to 159, so fifteen strings fill its data blocks and the
            // last block is the trailer.
            Assert.True(card.WriteSectorToCard(text, 33, KeyType.KeyA, DefaultKey));

            string[] sector = card.ReadSectorFromCard(33, KeyType.KeyA, DefaultKey, 1);
            // The read returns all 16 blocks, the trailer included.
            Assert.Equal(16, sector.Length);
            // From block 128 on, sectors are 16 blocks long: 128 + (33 − 32) × 16 = 144, and block
            // 146 lies in 144 to 159.
            Assert.Equal(33, card.GetSectorIndexFromBlock(146));
            Assert.Equal("Zeile 14", sector[14].TrimEnd('\0'));
            Assert.Equal("Block 131", card.ReadBlockFromCard(131, KeyType.KeyA, DefaultKey).TrimEnd('\0'));
            // the overflow write stops before block 0x3F on every block, here before block 64
            Assert.False(card.WriteToCardWithOverflow(Enumerable.Repeat((byte)1, 64).ToArray(), 0x3C, KeyType.KeyA, DefaultKey));
            // The 64 bytes need four blocks from block 60; the write returns false, and block 64
            // keeps the 32 zeros of a fresh card file.
            Assert.Equal(new string('0', 32), File.ReadAllLines(Path.Combine(folder, ReaderName))[1 + 64]);
        }

        [Fact]
        public void ChangedKeyLocksTheSectorUntilItIsReset()
        {
            MifareClassic card = SelectWithCard("MIFARE1K 04A1B2C3").MifareClassic;
            byte[] newKeyA = { 1, 2, 3, 4, 5, 6 };
            byte[] newKeyB = { 7, 8, 9, 10, 11, 12 };
            // Block 5 is a data block of sector 1 (blocks 4 to 7), the sector whose keys change
            // next.
            card.WriteToCard("geheim", 5, KeyType.KeyA, DefaultKey);

            // Sector 1 gets new keys A and B but keeps the transport access bits, under which key
            // B still opens its data blocks.
            Assert.True(card.ChangeCardKey(DefaultKey, KeyType.KeyA, 1, newKeyA, new byte[] { 0xFF, 0x07, 0x80 }, newKeyB));
            // With the old key A each call fails its own way: the plain write throws, the block
            // read returns an error text and the overflow read returns null.
            Assert.Throws<ReaderException>(() => card.WriteToCard("x", 5, KeyType.KeyA, DefaultKey));
            Assert.StartsWith("Failed to read block.", card.ReadBlockFromCard(5, KeyType.KeyA, DefaultKey));
            Assert.Null(card.ReadBytesFromCardWithOverflow(5, KeyType.KeyA, DefaultKey));
            // The data survives the key change and opens with the new key B.
            Assert.Equal("geheim", card.ReadBlockFromCard(5, KeyType.KeyB, newKeyB).TrimEnd('\0'));

            // ResetSector, authenticated with the new key A, brings back the default key, so the
            // old data reads with it again.
            Assert.True(card.ResetSector(1, KeyType.KeyA, newKeyA));
            Assert.Equal("geheim", card.ReadBlockFromCard(5, KeyType.KeyA, DefaultKey).TrimEnd('\0'));
        }

        [Fact]
        public void SectorForKeyBOnlyRefusesReadsAndWritesWithKeyA()
        {
            MifareClassic card = SelectWithCard("MIFARE1K 04A1B2C3").MifareClassic;
            byte[] keyB = { 7, 8, 9, 10, 11, 12 };
            // The value is written while sector 1 still opens with the default key A.
            card.WriteToCard("Guthaben 20", 5, KeyType.KeyA, DefaultKey);
            // access bits 0F 00 FF: the data blocks are read and written with key B only
            Assert.True(card.ChangeCardKey(DefaultKey, KeyType.KeyA, 1, DefaultKey, new byte[] { 0x0F, 0x00, 0xFF }, keyB));

            Assert.Throws<ReaderException>(() => card.WriteToCard("Guthaben 99", 5, KeyType.KeyA, DefaultKey));
            // The overflow write reports the refused key as false instead of throwing; its data is
            // a four-byte record led by the length bytes 0 and 4.
            Assert.False(card.WriteToCardWithOverflow(new byte[] { 0, 4, 1, 2 }, 5, KeyType.KeyA, DefaultKey));
            Assert.StartsWith("Failed to read block.", card.ReadBlockFromCard(5, KeyType.KeyA, DefaultKey));
            Assert.Null(card.ReadBytesFromCardWithOverflow(5, KeyType.KeyA, DefaultKey));
            // Key B reads the block unchanged, so none of the refused writes reached the card.
            Assert.Equal("Guthaben 20", card.ReadBlockFromCard(5, KeyType.KeyB, keyB).TrimEnd('\0'));
        }

        [Fact]
        public void OfflineDataOverflowsAcrossSectorsAndIsReadBackByItsLength()
        {
            MifareClassic card = SelectWithCard("MIFARE1K 04A1B2C3").MifareClassic;
            byte[] data = new byte[40];
            data[0] = 0;
            // The first two bytes carry the record length of 40, high byte first, and the read
            // uses it to know where to stop.
            data[1] = 40;
            for (int i = 2; i < data.Length; i++)
                data[i] = (byte)(i + 100);

            // Written from block 1, the 40 bytes fill blocks 1 and 2, and the last 8 go to block
            // 4.
            Assert.True(card.WriteToCardWithOverflow(data, 1, KeyType.KeyA, DefaultKey));
            byte[] read = card.ReadBytesFromCardWithOverflow(1, KeyType.KeyA, DefaultKey);

            // blocks 1, 2 and 4 (trailer 3 skipped): the data and the zeros of the last block
            Assert.Equal(48, read.Length);
            // Comparing only the first 40 bytes leaves out the zero fill that comes with a whole
            // last block.
            Assert.Equal(data, read.Take(40));
        }

        [Fact]
        public void UsbDetailsOfThePluggedReaderComeFromTheRegistry()
        {
            // the host's record of the stand-in readers and of another device, as Windows writes it; the
            // third is known by the serial its reader reports, the letters and digits of its name
            RegistryKey hklm = Registry.LocalMachine;
            // Each entry is a device instance path, with the vendor and product IDs after VID_ and
            // PID_ and the serial as its last part.
            string[] devices = { @"USB\VID_072F&PID_2200\SN0815", @"USB\VID_046A&PID_D10C\SN4711", @"USB\VID_04E6&PID_5790\IdentivuTrust3700FCLReader0" };
            using (RegistryKey enumKey = hklm.CreateSubKey(@"SYSTEM\CurrentControlSet\services\scfilter\Enum"))
            {
                // Count gives how many numbered entries follow, here named 0, 1 and 2.
                enumKey.SetValue("Count", devices.Length, RegistryValueKind.DWord);
                for (int i = 0; i < devices.Length; i++)
                    enumKey.SetValue(i.ToString(), devices[i]);
            }
            string[] names = { "ACR122U", "TC 12xx-CL", "uTrust 3700F" };
            for (int i = 0; i < devices.Length; i++)
            {
                using (RegistryKey device = hklm.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + devices[i]))
                {
                    device.SetValue("HardwareID", new[] { devices[i].Substring(0, devices[i].LastIndexOf('\\')) }, RegistryValueKind.MultiString);
                    // Mfg and DeviceDesc carry an INF reference before the ";" and the readable
                    // text after it.
                    device.SetValue("Mfg", "@oem1.inf,%mfg%;Hersteller " + i);
                    device.SetValue("DeviceDesc", "@oem1.inf,%desc%;" + names[i] + " Reader");
                    // Driver names a key under the device class, and that key is written below
                    // with the driver's version, provider, description and date.
                    device.SetValue("Driver", @"{50dd5230-ba8a-11d1-bf5d-0000f805f530}\000" + i);
                }
                using (RegistryKey parameters = hklm.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + devices[i] + @"\Device Parameters"))
                {
                    parameters.SetValue("VendorName", new[] { "ACS", "Cherry", "Identiv" }[i]);
                    // VendorName and IfdType joined by a space give the configured name checked
                    // below, "ACS ACR122U" for the first device.
                    parameters.SetValue("IfdType", names[i]);
                }
                using (RegistryKey driver = hklm.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{50dd5230-ba8a-11d1-bf5d-0000f805f530}\000" + i))
                {
                    driver.SetValue("DriverVersion", "4.2.8." + i);
                    driver.SetValue("ProviderName", "Anbieter " + i);
                    driver.SetValue("DriverDesc", names[i] + " Reader");
                    driver.SetValue("DriverDate", "1-15-2020");
                    driver.SetValue("MatchingDeviceId", devices[i]);
                }
            }
            Plug();
            // Only the first and third devices get a reader file, so the second exists in the
            // registry alone.
            Plug("Identiv uTrust 3700 F CL Reader 0");

            manager = new CardReaderManager();

            USBDeviceInfo info = manager.GetReaderList[0].DeviceInfo;
            // The first reader matches the first registry device: its serial, VID and PID come
            // from the instance path, and its driver version from the class key.
            Assert.Equal("SN0815", info.SerialNumber);
            Assert.Equal("072F", info.Vid);
            Assert.Equal("2200", info.Pid);
            Assert.Equal("ACS ACR122U", info.ConfiguredName);
            Assert.Equal("4.2.8.0", info.DriverVersion);
            Assert.Equal(ReaderName, info.SCardFriendlyName);
            Assert.Equal("ACR122U Reader", manager.GetReaderList[0].HardwareInformation.DriverName);
            // GetDevicesInfo also lists the second registry device, though no reader file stands
            // for it.
            Assert.Equal("D10C", manager.GetDevicesInfo[1].Pid);

            // no device name matches the second reader: its card brings the reader's own serial
            ICardReader identiv = manager.SelectDevice(1);
            var inserted = new ManualResetEventSlim();
            identiv.CardInserted += (s, e) => inserted.Set();
            Present("MIFARE1K 04A1B2C3", "Identiv uTrust 3700 F CL Reader 0");
            Wait(inserted);
            // The serial equals the last part of the third instance path, so the PID and vendor
            // are taken from that device.
            Assert.Equal("IdentivuTrust3700FCLReader0", identiv.DeviceInfo.SerialNumber);
            Assert.Equal("5790", identiv.DeviceInfo.Pid);
            Assert.Equal("Identiv", identiv.DeviceInfo.Vendor);
        }
    }
}
