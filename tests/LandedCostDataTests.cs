/*
 * Tests the landed-cost wrapper against a fresh copy of the sample company file: bill and line
 * queries, creating and preferring the landed-cost account, bill locks, item price updates, and
 * host-log output. Each test gets its own wrapper over its own copy, so records created or locks
 * taken in one test do not carry into another.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using QBNativeBridge.DataAccess;
using Xunit;

namespace QBNativeBridge.Tests
{
    public class LandedCostDataTests
    {
        /// <summary>
        /// Assert.IsType fails the test when the bridge returns null or another type, so later
        /// steps can use the wrapper directly.
        /// </summary>
        private static LandedCostData SampleLandedCost()
        {
            Host.OpenSampleCompany();
            return Assert.IsType<LandedCostData>(Host.GetWrapperObject("LandedCost"));
        }

        /// <summary>
        /// Reads one integer field from each object of a JSON array; an empty string makes
        /// JArray.Parse throw, so it is not used where "" is expected.
        /// </summary>
        private static int[] RecNums(string json, string key = "recNum")
        {
            return JArray.Parse(json).Select(o => (int)o[key]).ToArray();
        }

        [Fact]
        public void PicksBillsAndTheirLines()
        {
            LandedCostData landedCost = SampleLandedCost();
            Assert.Equal(new[] { 300 }, RecNums(landedCost.getBillTransactionsAsJson(1, "NULL", "2026-02-28")));
            Assert.Equal(new[] { 302 }, RecNums(landedCost.getBillTransactionsAsJson(1, "NULL", "NULL", 11)));
            // For 3 the expected result is an empty string, not an empty JSON array.
            Assert.Equal("", landedCost.getBillTransactionsAsJson(3));

            JArray lines = JArray.Parse(landedCost.getLineItemsInBillAsJSON(301));
            Assert.Equal(new[] { 501, 502 }, lines.Select(l => (int)l["itemRecNum"]));
            Assert.Equal(75.5, (double)lines[0]["amount"]);
            Assert.Equal("Harbor Freight Lines", (string)JArray.Parse(landedCost.getVendorListAsJson())[0]["name"]);
            Assert.Equal(new[] { 200, 201 }, RecNums(landedCost.getAccountsAsJson("14")));
        }

        [Fact]
        public void CreatesAndKeepsTheLandedCostAccount()
        {
            LandedCostData landedCost = SampleLandedCost();
            Assert.Equal(0, landedCost.isLandedCostAccountConfigured());
            int recNum = landedCost.createLandedCostAccount("Landed Cost", 14, "Freight and duty");
            // Creating a second account with the same name returns -1, and the first one's
            // description is kept.
            Assert.Equal(203, recNum);
            Assert.Equal(-1, landedCost.createLandedCostAccount("Landed Cost", 14, "again"));
            Assert.Equal("Freight and duty", (string)JArray.Parse(landedCost.getAccountsAsJson("14")).Last["description"]);

            // The record number goes in as a string; once saved, the configured flag turns from 0
            // to 1 and the name, type and record number read back.
            Assert.True(landedCost.saveAccountToPrefAsPreferredLandedCost(recNum.ToString()));
            Assert.Equal(1, landedCost.isLandedCostAccountConfigured());
            Assert.Equal("Landed Cost", landedCost.getLandedCostAccountName());
            Assert.Equal(14, landedCost.getLandedCostAccountType());
            Assert.Equal(recNum, landedCost.getPreferredLandedCostAccount());
            Assert.Equal(new[] { 500, 502 }, RecNums(landedCost.getLandedCostItemsMappedToAccountAsJSON(200)));
        }

        [Fact]
        public void LocksAndReleasesBills()
        {
            LandedCostData landedCost = SampleLandedCost();
            // A second acquire on a held bill reports ALREADY_LOCKED, and the current bill id
            // reads -1 after release. ReleaseLandedCostLock also frees the bill.
            Assert.Equal("LOCKED", landedCost.acquireLandedCostLock("300"));
            Assert.Equal("ALREADY_LOCKED", landedCost.acquireLandedCostLock("300"));
            Assert.Equal(300, landedCost.getCurrentLCBillId());
            landedCost.releaseLockAndRemoveFromCache("300");
            Assert.Equal(-1, landedCost.getCurrentLCBillId());
            Assert.Equal("LOCKED", landedCost.acquireLandedCostLock("300"));
            landedCost.ReleaseLandedCostLock();
            Assert.Equal("LOCKED", landedCost.acquireLandedCostLock("300"));

            // A multiple lock of 301 and 302 returns 1 and blocks single locks on its members.
            // With 302 held singly it returns 0, and 301 can still be locked alone afterwards.
            Assert.Equal(1, landedCost.acquireLandedCostLockMultiple("[301,302]"));
            Assert.Equal("ALREADY_LOCKED", landedCost.acquireLandedCostLock("302"));
            landedCost.releaseMultipleLockAndRemoveFromCache("[301,302]");
            Assert.Equal("LOCKED", landedCost.acquireLandedCostLock("302"));
            Assert.Equal(0, landedCost.acquireLandedCostLockMultiple("[301,302]"));
            Assert.Equal("LOCKED", landedCost.acquireLandedCostLock("301"));

            // A non-numeric id gives "EXCEPTION" instead of throwing, and a JSON object instead of
            // an array gives 0.
            Assert.Equal("EXCEPTION", landedCost.acquireLandedCostLock("abc"));
            Assert.Equal(0, landedCost.acquireLandedCostLockMultiple("{\"301\":1}"));
        }

        [Fact]
        public void UpdatesItemPricesAndSavesInventoryItems()
        {
            LandedCostData landedCost = SampleLandedCost();
            // Two entries give 2; prices read back in listed order, the third item unchanged at 8.
            // Empty input gives 0 and null gives false, neither throwing.
            Assert.Equal(2, landedCost.batchUpdateItemPrice("{\"500\":12.5,\"501\":3}"));
            Assert.Equal(new[] { 12.5, 3, 8 }, JArray.Parse(landedCost.getLandedCostItemsAsJSON()).Select(i => (double)i["price"]));
            Assert.Equal(0, landedCost.batchUpdateItemPrice(""));
            Assert.True(landedCost.updateItemDetails("500,502"));
            Assert.False(landedCost.updateItemDetails(null));

            // The new log is started just before the call, so it holds only what
            // saveInventoryItems writes, including its JSON argument as given.
            string hostLog = Host.NewHostLog();
            landedCost.saveInventoryItems("{\"500\":14}");
            Assert.Contains("{\"500\":14}", File.ReadAllText(hostLog));
            Assert.True(landedCost.isMultiCurrencyEnabled());
            Assert.Equal("USD", landedCost.getHomeCurrency());
        }

        [Fact]
        public void TracksActivityAndReadsVersionCapitalBillsAndWindowSize()
        {
            LandedCostData landedCost = SampleLandedCost();
            string hostLog = Host.NewHostLog();
            landedCost.trackLandedCostRelatedActivities("landed cost opened");
            Assert.Contains("landed cost opened", File.ReadAllText(hostLog));
            Assert.Equal(7, (int)JObject.Parse(landedCost.getQBVersionAsJson())["build"]);
            Assert.True(landedCost.isCAPBill(302));
            Assert.False(landedCost.isCAPBill(300));

            // With 2000 passed in and true, the out value is expected to be 720.
            int inSize = 2000, outSize = 0;
            landedCost.GetWindowSize(ref inSize, ref outSize, true);
            Assert.Equal(720, outSize);
        }
    }
}
