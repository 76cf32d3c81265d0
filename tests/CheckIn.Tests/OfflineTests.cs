/*
 * Tests the offline check-in and OfflineLogger's rules. The constructor sets the service up with
 * one reader in the test folder and a network check host that does not answer, under the German
 * culture the record's dates use. CardRecordDecidesCheckInThenCheckOut encodes a record with
 * EncryptOfflineData, lays it on a card file with Card and presents that card twice. It then
 * checks the desk's answers and the month's OfflineData file. The other tests call OfflineLogger
 * directly, setting LastAuthorization by hand before each rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PelbeLia;
using Xunit;
using ZALDETOR_Service;
using ZALDETOR_Service.Logging;

namespace CheckIn.Tests
{
    /// <summary>
    /// The offline check-in: the network check's host does not answer, so the card's own record
    /// (written as the service writes it) decides, through ZaldetorLogic as CService joins it and the
    /// reader stand-in; the test is the desk at the other end of the pipe. Then OfflineLogger's rules.
    /// </summary>
    [Collection("CardReaderStandIn")]
    public class OfflineTests : ServiceJobTest
    {
        /// <summary>
        /// The test's own OfflineLogger, built after the settings are in place and used to encode
        /// records and to check the rules.
        /// </summary>
        private readonly OfflineLogger offline;

        public OfflineTests()
        {
            // the record uses the German date format
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Set("CSPath", folder);
            // No answer from this host puts the service offline, as the first pipe message in
            // CardRecordDecidesCheckInThenCheckOut shows.
            Set("networkCheckHost", "198.51.100.1");
            Set("cardReaderIn", ReaderIn);
            Set("studio", "12");
            // Studio 12 offers packages 3 and 5, separated by ';'.
            Set("studioPackages", "3;5");
            offline = new OfflineLogger();
        }

        public override void Dispose()
        {
            // The default thread culture is reset before the base cleanup runs.
            CultureInfo.DefaultThreadCurrentCulture = null;
            base.Dispose();
        }

        /// <summary>The record as WriteOfflineDataToCard builds it.</summary>
        private static string Record(string packages, DateTime expire, string studio, DateTime lastCheckIn, DateTime lastCheckOut)
        {
            // Seven fields joined by þ (U+00FE), with the first name second and the expiry as
            // month.two-digit year, e.g. 5.25 for May 2025; the two DateTimes use the current
            // culture's format.
            return string.Join("\u00fe", "Müller", "Anna", packages, expire.Month + "." + (expire.Year - 2000), studio, lastCheckIn, lastCheckOut);
        }

        /// <summary>A card carrying the encoded record from block 1 on, the trailers 3, 7, .. of a new card between.</summary>
        private static string Card(byte[] record)
        {
            // The header line gives the card type and UID; the next line is block 0, left as
            // zeros.
            var lines = new List<string> { "MIFARE1K 04A1B2C3", new string('0', 32) };
            for (int i = 0; i < record.Length; i += 16)
            {
                // The list index of the next line is the block number plus one, so the count is 4
                // before block 3, 8 before block 7 and so on; a trailer line goes in there first.
                if (lines.Count % 4 == 0)
                    lines.Add("FFFFFFFFFFFFFF078069FFFFFFFFFFFF");
                // Each 16-byte slice is padded with zeros to a full block and written as uppercase
                // hex without separators.
                lines.Add(BitConverter.ToString(record.Skip(i).Concat(new byte[16]).Take(16).ToArray()).Replace("-", ""));
            }
            return string.Join("\n", lines);
        }

        private List<OfflineAuthorization> OfflineData()
        {
            // Offline entries for the current month are read from OfflineData under CSPath, in a
            // file named by the month and four-digit year.
            return serializer.DeserializeAuthorizes(File.ReadAllText(Path.Combine(folder, "OfflineData", DateTime.Now.ToString("MM.yyyy") + ".xml")));
        }

        [Fact]
        public void CardRecordDecidesCheckInThenCheckOut()
        {
            // the member came from studio 7, checked in there an hour ago
            byte[] record = offline.EncryptOfflineData(Record("1;3", DateTime.Now.AddYears(1), "7", DateTime.Now.AddHours(-1), default(DateTime)));
            Start();
            // The first pipe message is the offline notice, so the service is known to be offline
            // before the card is shown.
            Assert.Equal("Keine bestehende Internetverbindung.", Wait(PipeCodes.networkConnection));

            Authorize checkIn = Present(Card(record));

            // Studio 12 differs from the record's studio 7, so this is a check-in; package 3 is
            // offered here and the expiry lies a year ahead.
            Assert.Equal(new[] { "granted", "checkIn", "Anna" }, new[] { checkIn.State, checkIn.Type, checkIn.User.Firstname });
            Assert.Equal("checkIn", OfflineData().Single().Authorize.Type);
            // the card now says: checked in here just now
            string card = File.ReadAllText(Reader(ReaderIn));
            File.WriteAllText(Reader(ReaderIn), "");
            Thread.Sleep(1000);

            Authorize checkOut = Present(card);

            // About a second later at the same studio: a check-out, and a visit under five minutes
            // is not counted.
            Assert.Equal(new[] { "granted", "checkOut" }, new[] { checkOut.State, checkOut.Type });
            Assert.EndsWith("kürzer als 5 Minuten und wird daher nicht gewertet.", checkOut.Message);
            OfflineAuthorization visit = OfflineData().Single();
            // The month still holds a single entry, with ID 1 and a check-out in the current year.
            Assert.Equal(new[] { 1, DateTime.Now.Year }, new[] { visit.ID, visit.LastCheckOut.Year });
        }

        [Fact]
        public void RecordIsEncodedWithItsLengthAndDecodedFromTheBlocksRead()
        {
            string full = Record("3", DateTime.Now, "12", DateTime.Now, default(DateTime));
            // an even and an odd number of characters
            foreach (string record in new[] { full, full + "x" })
            {
                byte[] encoded = offline.EncryptOfflineData(record);
                // The first two bytes hold the total encoded length, high byte first: e.g. 300
                // bytes gives 1 and 44.
                Assert.Equal(encoded.Length, encoded[0] * 256 + encoded[1]);
                // as ReadBytesFromCardWithOverflow returns it: up to the end of the last block
                byte[] read = encoded.Concat(new byte[16 - encoded.Length % 16]).ToArray();
                Assert.Equal(record, offline.DecryptOfflineData(read));
            }
            // a character outside the set is left out
            Assert.Equal(full.Replace("Anna", "Anas"), offline.DecryptOfflineData(offline.EncryptOfflineData(full.Replace("Anna", "Anaïs"))));
        }

        [Fact]
        public void OfflineDataIsWrittenUnderACultureWithSlashes()
        {
            // en-US writes dates with slashes, so the month's file has to be written and read back
            // under that culture too.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            try
            {
                offline.RefreshOfflineCheckins();
            }
            finally
            {
                // Restored in finally, so the asserts below and later tests run under de-DE.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            }
            // With no entries, the refresh still leaves a file that deserializes to an empty list.
            Assert.Empty(OfflineData());
        }

        [Fact]
        public void CheckInOrOutByStudioAndTime()
        {
            DateTime now = DateTime.Now;
            offline.LastAuthorization = new OfflineAuthorization { CheckedInStudio = "7", LastCheckIn = now.AddHours(-1) };
            // Checked in at studio 7 an hour ago without a check-out: another studio gives a
            // check-in, the same studio a check-out.
            Assert.True(offline.IsCheckIn("12"));
            Assert.False(offline.IsCheckIn("7"));
            // A check-out after the last check-in makes the next visit at studio 7 a check-in.
            offline.LastAuthorization.LastCheckOut = now.AddMinutes(-30);
            Assert.True(offline.IsCheckIn("7"));
            // Five hours after a check-in without a check-out, the same studio counts as a new
            // check-in.
            offline.LastAuthorization = new OfflineAuthorization { CheckedInStudio = "7", LastCheckIn = now.AddHours(-5) };
            Assert.True(offline.IsCheckIn("7"));
        }

        [Fact]
        public void NextCheckInOnlyAfterTenHoursUnlessTheVisitWasUnderFiveMinutes()
        {
            DateTime now = DateTime.Now;
            // The check-in was 11 hours ago, past ten, so a new one is allowed.
            offline.LastAuthorization = new OfflineAuthorization { LastCheckIn = now.AddHours(-11), LastCheckOut = now.AddHours(-9) };
            Assert.True(offline.IsCheckInAllowed());
            // The visit lasted 3 minutes, under five, so a check-in is allowed again after 2
            // hours.
            offline.LastAuthorization = new OfflineAuthorization { LastCheckIn = now.AddHours(-2), LastCheckOut = now.AddHours(-2).AddMinutes(3) };
            Assert.True(offline.IsCheckInAllowed());
            // 2 h 03 min is a whole visit
            offline.LastAuthorization = new OfflineAuthorization { LastCheckIn = now.AddHours(-9), LastCheckOut = now.AddHours(-7).AddMinutes(3) };
            // The check-in was 9 hours ago, under ten, and the visit was not short, so it is
            // refused.
            Assert.False(offline.IsCheckInAllowed());

            offline.LastAuthorization = new OfflineAuthorization { LastCheckIn = now.AddMinutes(-2) };
            // A check-in 2 minutes old is not yet valid; one 6 minutes old is.
            Assert.False(offline.IsCheckinValid());
            offline.LastAuthorization.LastCheckIn = now.AddMinutes(-6);
            Assert.True(offline.IsCheckinValid());
        }

        [Fact]
        public void PackagesCountOnlyIfTheStudioOffersThemAndTheyHaveNotExpired()
        {
            string[] studio = { "3", "5" };
            offline.LastAuthorization = new OfflineAuthorization { Packages = new[] { "1", "5" }, ExpireDate = DateTime.Now.AddMonths(1) };
            // Package 5 is offered by the studio and has not expired, so the check passes.
            Assert.True(offline.CheckPackagesFromUser(studio));
            offline.LastAuthorization.ExpireDate = DateTime.Now.AddDays(-1);
            // The same packages one day after expiry fail.
            Assert.False(offline.CheckPackagesFromUser(studio));
            offline.LastAuthorization = new OfflineAuthorization { Packages = new[] { "1" }, ExpireDate = DateTime.Now.AddMonths(1) };
            // Package 1 alone is not offered by the studio.
            Assert.False(offline.CheckPackagesFromUser(studio));
        }
    }
}
