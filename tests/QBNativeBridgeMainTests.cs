/*
 * Tests which wrapper the bridge hands out by class name and how the company-info reader answers.
 * Landed cost depends on the company file's country, and the reader falls back to fixed failure
 * JSON when the file lacks the data.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using QBNativeBridge.DataAccess;
using QBNativeBridge.Interfaces;
using Xunit;

namespace QBNativeBridge.Tests
{
    public class QBNativeBridgeMainTests
    {
        /// <summary>
        /// The exact text the funding and loan calls return when the open company file has no data
        /// for them.
        /// </summary>
        private const string DefaultErrorResponse = "{\"status\":\"0\",\"message\":\"Failed\"}";

        [Fact]
        public void LandedCostIsOfferedForUsAndCanadianCompanyFilesOnly()
        {
            Host.OpenCompany("country US\n");
            Assert.IsType<LandedCostData>(Host.GetWrapperObject("LandedCost"));
            // The country check ignores case. With COMPANY_FILE unset the stub's GetCountry
            // throws, yet null is expected back, not an exception.
            Host.OpenCompany("country ca\n");
            Assert.IsType<LandedCostData>(Host.GetWrapperObject("LandedCost"));
            Host.OpenCompany("country GB\n");
            Assert.Null(Host.GetWrapperObject("LandedCost"));
            Environment.SetEnvironmentVariable("COMPANY_FILE", null);
            Assert.Null(Host.GetWrapperObject("LandedCost"));
        }

        [Fact]
        public void CompanyInfoGivesTheBlankRecord()
        {
            Host.OpenCompany("country US\n");
            var reader = Assert.IsAssignableFrom<ICompanyFileInfoReader>(Host.GetWrapperObject("CompanyInfo"));
            JObject info = JObject.Parse(reader.getCompanyFileInfoJSON());
            Assert.Equal("0", (string)info["result"]["status"]);
            Assert.Equal("Failed", (string)info["result"]["message"]);
            // Even the failed result keeps the address as a JSON object.
            Assert.Equal(JTokenType.Object, info["businessInfo"]["business1Address"].Type);
        }

        [Fact]
        public void FundingFactsAndLoanEligibilityComeFromTheCompanyFile()
        {
            Host.OpenSampleCompany();
            var reader = Assert.IsType<CompanyFileInfoReader>(Host.GetWrapperObject("CompanyInfo"));
            Assert.Equal(8, (int)JObject.Parse(reader.getFactsForFundingJSON())["employees"]);
            Assert.True((bool)JObject.Parse(reader.getPaycheckProtectionDataJSON())["eligible"]);

            // The same reader then answers from the newly opened file, so it reads the company
            // file at call time.
            Host.OpenCompany("country US\n");
            Assert.Equal(DefaultErrorResponse, reader.getFactsForFundingJSON());
            Assert.Equal(DefaultErrorResponse, reader.getPaycheckProtectionDataJSON());
        }

        [Fact]
        public void ABadPreferredAccountIdIsLoggedUnderItsOwnMethod()
        {
            Host.OpenCompany("country US\n");
            // The log starts before the wrapper is made, and the error line carries a
            // class::method prefix.
            string hostLog = Host.NewHostLog();
            var landedCost = Assert.IsType<LandedCostData>(Host.GetWrapperObject("LandedCost"));
            Assert.False(landedCost.saveAccountToPrefAsPreferredLandedCost("abc"));
            Assert.Contains("ERROR LandedCostData::saveAccountToPrefAsPreferredLandedCost", File.ReadAllText(hostLog));
        }
    }
}
