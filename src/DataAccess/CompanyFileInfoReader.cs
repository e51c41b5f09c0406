/*
 * Exposes three COM-visible methods that each return a JSON string. Two of them pass a BSTR by
 * reference into a native export and hand back whatever it writes. The third builds an empty
 * company record and serializes it with Json.NET. Every method logs the request, catches any
 * exception from the native or serializer call, and falls back to DefaultErrorResponse, whose text
 * matches what a fresh Result serializes to. The Address, BusinessInfo, Result and CompanyInfo
 * classes only shape that JSON through their JsonProperty names.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Newtonsoft.Json;
using ManagedCommon.Utils.Tracing;
using ManagedCommon;
using QBNativeBridge.Interfaces;

namespace QBNativeBridge.DataAccess
{
    /// <summary>
    /// The JSON keys differ from the property names: State is written as countrySubDivision,
    /// Country as region, and Address1 and Address2 as line1 and line2.
    /// </summary>
    public class Address
    {
        [JsonProperty("line1")]
        public string Address1 { get; set; }
        [JsonProperty("line2")]
        public string Address2 { get; set; }
        [JsonProperty("city")]
        public string City { get; set; }
        [JsonProperty("countrySubDivision")]
        public string State { get; set; }
        [JsonProperty("postalCode")]
        public string Zip { get; set; }
        [JsonProperty("region")]
        public string Country { get; set; }
    }

    public class BusinessInfo
    {
        [JsonProperty("businessLegalName")]
        public string Name { get; set; }
        [JsonProperty("phone")]
        public string Phone { get; set; }
        [JsonProperty("fax")]
        public string Fax { get; set; }
        [JsonProperty("business1Address")]
        public Address BusinessAddress { get; set; }
        [JsonProperty("email")]
        public string EMail { get; set; }
        [JsonProperty("industryName")]
        public string IndustryName { get; set; }
        [JsonProperty("industryCategory")]
        public string IndustryCategory { get; set; }
        [JsonProperty("businessType")]
        public string BusinessType { get; set; }
    }

    public class Result
    {
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        /// <summary>
        /// The constructor presets the failure values, so a Result that nothing updates serializes
        /// as {"status":"0","message":"Failed"}, the same text as DefaultErrorResponse.
        /// </summary>
        public Result()
        {
            Status = "0";
            Message = "Failed";
        }
    }

    public class CompanyInfo
    {
        /// <summary>
        /// Result and businessInfo are public fields rather than properties, and Json.NET
        /// serializes both under their JsonProperty keys.
        /// </summary>
        public CompanyInfo() { }
        [JsonProperty("result")]
        public Result Result;
        [JsonProperty("businessInfo")]
        public BusinessInfo businessInfo;
    }

    [ComVisible(true), PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class CompanyFileInfoReader : ICompanyFileInfoReader
    {
        /// <summary>
        /// This is the fallback JSON, used when a native call reports false or any call throws.
        /// </summary>
        private static string DefaultErrorResponse = "{\"status\":\"0\",\"message\":\"Failed\"}";
        [DllImport("FeaturesBridge.DLL")]
        public static extern bool GetFactsForFundingSupport([MarshalAs(UnmanagedType.BStr)]ref string retFacts);

        /// <summary>
        /// The bool return is marshalled here as a one-byte value, while GetFactsForFundingSupport
        /// keeps the default bool marshalling.
        /// </summary>
        [DllImport("FeaturesBridge.DLL")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetLoanEligibilityDetails([MarshalAs(UnmanagedType.BStr)]ref string retEligibilityDetails);
        /// <summary>
        /// Get paycheck protection data
        /// </summary>
        public string getPaycheckProtectionDataJSON()
        {
            string strLoanEligiblityDetailsJSON = "";
            TraceMessage.Info("Received request to get loan eligibility details");
            try
            {
                // The native call writes the JSON into the ref BSTR. A false return discards
                // whatever it wrote and substitutes the fallback.
                if (!GetLoanEligibilityDetails(ref strLoanEligiblityDetailsJSON))
                    strLoanEligiblityDetailsJSON = DefaultErrorResponse;
            }
            catch (Exception ex)
            {
                TraceMessage.Error(string.Format("Exception occured in getLoanEligiblityDetailsJSON. Ex ={0}", ex.ToString()));
                strLoanEligiblityDetailsJSON = DefaultErrorResponse;
            }
            return strLoanEligiblityDetailsJSON;
        }
        /// <summary>
        /// Get the facts for funding support
        /// </summary>
        public string getFactsForFundingJSON()
        {
            string strFacts = "";
            TraceMessage.Info("Received request to get facts for funding");
            try
            {
                // This follows the same pattern as the loan eligibility call: a false result
                // replaces the written text with DefaultErrorResponse.
                if (!GetFactsForFundingSupport(ref strFacts))
                    strFacts = DefaultErrorResponse;
            }
            catch (Exception ex)
            {
                TraceMessage.Error(string.Format("Exception occured in getFactsForFundingJSON. Ex ={0}", ex.ToString()));
                strFacts = DefaultErrorResponse;
            }
            return strFacts;
        }

        public string getCompanyFileInfoJSON()
        {
            string strCompanyInfo = "{ }";
            TraceMessage.Info("Received request to get company info");
            // All nested objects are created empty, so the output has every key present, with null
            // strings and the default failure Result.
            CompanyInfo companyInfo = new CompanyInfo();
            companyInfo.businessInfo = new BusinessInfo();
            companyInfo.businessInfo.BusinessAddress = new Address();
            companyInfo.Result = new Result();
            try
            {
                // Formatting.None gives a single-line string. With default settings, null
                // properties are still written, so the output holds keys such as
                // "businessLegalName":null.
                strCompanyInfo = JsonConvert.SerializeObject(companyInfo, Formatting.None);
            }
            catch (Exception ex)
            {
                TraceMessage.Error(string.Format("Exception occured in getCompanyFileInfoJSON. Ex ={0}", ex.ToString()));
                strCompanyInfo = DefaultErrorResponse;
            }
            return strCompanyInfo;
        }
    }
}
