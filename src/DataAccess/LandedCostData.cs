/*
 * Bridges managed callers to landed-cost functions exported by FeaturesBridge.DLL. FEATURESBRIDGE
 * holds the P/Invoke declarations, and LandedCostData wraps most of them in methods that catch
 * exceptions, log through TraceMessage and return a fallback such as "", -1, 0, false or
 * "EXCEPTION". Overloads taking a string convert it with Convert.ToUInt64 and delegate to the
 * UInt64 overload. Bill locks are taken per record number, with the text "LOCKED" meaning granted,
 * and a batch acquire releases earlier locks when a later one is refused. Applied landed-cost
 * state is stored natively by setting a flag and then the updated JSON.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using ManagedCommon;
using ManagedCommon.Utils.Tracing;
using Newtonsoft.Json;

namespace QBNativeBridge.DataAccess
{
    /// <summary>
    /// Only the values 1 and 2 are defined. The wrappers check a target type with Enum.IsDefined
    /// before passing it on as an int, so 3 (both bits) is rejected rather than treated as a
    /// combination.
    /// </summary>
    public enum LandedCostTargetTypes { Only_Shipping_Targets = 1, Only_Inventory_Targets = 2 };

    /// <summary>
    /// Holds no state; each member forwards to the native export of the same name. Strings without
    /// a MarshalAs attribute use the default platform string marshalling, both as arguments and as
    /// returns.
    /// </summary>
    internal class FEATURESBRIDGE
    {
        #region bills
        /// <summary>
        /// The defaults apply when a caller omits arguments. Null dates and -1 for vendorRecnum or
        /// status are passed to the native side unchanged.
        /// </summary>
        [DllImport("FeaturesBridge.DLL")]
        public static extern string GetBillTransactionsAsJson(int targetType, string startDate = null,
                string endDate = null, int vendorRecnum = -1, int status = -1);

        [DllImport("FeaturesBridge.DLL")]
        public static extern string GetAccountsAsJson(string accountTypes);

        [DllImport("FeaturesBridge.DLL")]
        public static extern string GetVendorList();

        [DllImport("FeaturesBridge.DLL")]
        public static extern string GetBillItemsInBillAsJSON(int billRecNum, int targetType);
        #endregion

        #region landedCostConfig

        [DllImport("FeaturesBridge.DLL")]
        public static extern bool SaveAccountToPrefAsPreferredLandedCost(UInt64 acntID);

        /// <summary>
        /// The account name is sent as an ANSI string and the description as a BSTR.
        /// </summary>
        [DllImport("FeaturesBridge.DLL")]
        public static extern int CreateLandedCostAccount([MarshalAs(UnmanagedType.LPStr)]string pAcntName,
                        int accountType, [MarshalAs(UnmanagedType.BStr)]string accountDescription);

        #endregion

        #region LandedCostOperations

        [DllImport("FeaturesBridge.DLL")]
        public static extern int GetCurrentLCBillId();

        [DllImport("FeaturesBridge.DLL")]
        public static extern string GetLandedCostItemsAsJSON();

        [DllImport("FeaturesBridge.DLL")]
        public static extern bool UpdateItemDetails(string itemRecNumsString);

        [DllImport("FeaturesBridge.DLL")]
        public static extern int BatchUpdateItemsPrice(string itemvsPriceJson);

        [DllImport("FeaturesBridge.DLL")]
        public static extern int ReleaseLandedCostLock();

        [DllImport("FeaturesBridge.DLL")]
        public static extern int ReleaseLockAndRemoveFromCache(UInt64 recNum);

        /// <summary>
        /// Returns a status string; acquireLandedCostLockMultiple treats exactly "LOCKED" as a
        /// granted lock.
        /// </summary>
        [DllImport("FeaturesBridge.DLL")]
        public static extern string AcquireLandedCostLock(UInt64 recNum);

        [DllImport("FeaturesBridge.DLL")]
        public static extern int IsLandedCostAccountConfigured();

        [DllImport("FeaturesBridge.DLL")]
        public static extern string GetLandedCostAccountName();

        [DllImport("FeaturesBridge.DLL")]
        public static extern int GetLandedCostAccountType();

        /// <summary>
        /// The native call writes a count back through itemsCount.
        /// </summary>
        [DllImport("FeaturesBridge.DLL")]
        public static extern string GetMappedExpenseItemsToAccount(int accntRecNum, ref int itemsCount);

        [DllImport("FeaturesBridge.DLL")]
        public static extern int getPreferredLandedCostAccountRecNum();

        /// <summary>
        /// saveInventoryItems sets this flag before it calls SetUpdatedlandedCostJSON.
        /// </summary>
        [DllImport("FeaturesBridge.DLL")]
        public static extern void SetAppliedLandedCost(bool landedCostApplied);

        [DllImport("FeaturesBridge.DLL")]
        public static extern bool IsAppliedLandedCost();

        [DllImport("FeaturesBridge.DLL")]
        public static extern string GetUpdatedlandedCostJSON();

		[DllImport("FeaturesBridge.DLL")]
        public static extern void SetUpdatedlandedCostJSON(string landedCostJson);

		[DllImport("FeaturesBridge.DLL")]
        public static extern bool IsMultiCurrencyEnabled();

		[DllImport("FeaturesBridge.DLL")]
        public static extern string GetHomeCurrency();


        #endregion

        #region Tracing to QB log
        [DllImport("FeaturesBridge.DLL")]
        public static extern void TrackLandedCostRelatedActivities([MarshalAs(UnmanagedType.LPStr)] string strLog);
        #endregion

        #region QBVersion
        [DllImport("FeaturesBridge.DLL")]
        public static extern string GetQBVersionAsJSON();
        #endregion

        #region Capital Project bill
        [DllImport("FeaturesBridge.DLL")]
        public static extern bool IsCAPBill(int recNum);
        #endregion

        #region Import configuration
        /// <summary>
        /// inSize and outSize go by reference so the native side can write both; bHeight is
        /// forwarded as given.
        /// </summary>
        [DllImport("FeaturesBridge.DLL")]
        public static extern void GetWindowSize(ref int inSize, ref int outSize, bool bHeight);
        #endregion
    }

	/// <summary>
	/// LandedCostData implements this interface. Default parameter values declared here take effect
	/// only when the call goes through an ILandedCostProxy reference.
	/// </summary>
	internal interface ILandedCostProxy
    {
        string getBillTransactionsAsJson(int targetType, string startDate = null, string endDate = null, int vendorRecnum = -1, int status = -1);

        string getAccountsAsJson(string accountTypes);

        string getVendorListAsJson();

        string getLineItemsInBillAsJSON(int billRecNum, int targetType = (int)LandedCostTargetTypes.Only_Inventory_Targets);

        bool saveAccountToPrefAsPreferredLandedCost(UInt64 acntID);

        int createLandedCostAccount(string pAcntName, int accountType, string accountDescription);

        int isLandedCostAccountConfigured();

        string getLandedCostAccountName();

        int getLandedCostAccountType();

        string getLandedCostItemsAsJSON();

        bool updateItemDetails(string itemRecNums);

        int batchUpdateItemPrice(string itemvsPriceJson);

        string getLandedCostItemsMappedToAccountAsJSON(int landedCostAccountRecNum);

        int getPreferredLandedCostAccount();

        void trackLandedCostRelatedActivities(string strlog);
    }

    [ComVisible(true), PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class LandedCostData : ILandedCostProxy
    {
        /// <summary>
        /// Returns a new LandedCostData on every call rather than a shared one. The class has no
        /// fields, so any instance behaves the same.
        /// </summary>
        public LandedCostData getInstance()
        {
            return new LandedCostData();
        }

        #region landedCostFlow
        #region pickBillView
        /// <summary>
        /// Returns the native JSON only when targetType is 1 or 2. Any other value, or any
        /// exception, gives "". For example, targetType 3 skips the native call and yields "".
        /// </summary>
        public string getBillTransactionsAsJson(int targetType = (int)LandedCostTargetTypes.Only_Inventory_Targets, string startDate = null, string endDate = null, int vendorRecnum = -1, int status = -1)
        {
            try
            {
                // The exact text "NULL" becomes a real null. String.Compare is case-sensitive, so
                // a lower-case "null" is passed on as text, and an actual null argument compares
                // unequal and stays null.
                if (String.Compare(startDate, "NULL") == 0)
                {
                    startDate = null;
                }
                if (String.Compare(endDate, "NULL") == 0)
                {
                    endDate = null;
                }

                if (Enum.IsDefined(typeof(LandedCostTargetTypes), targetType))
                {
                    return FEATURESBRIDGE.GetBillTransactionsAsJson(targetType, startDate, endDate, vendorRecnum, status);
                }
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::GetBillTransactionsAsJson some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }
            return "";
        }

        public string getAccountsAsJson(string accountTypes)
        {
            string strAccountsJson = "";

            try
            {
                // accountTypes goes to the native side as written; an exception leaves the result
                // "".
                strAccountsJson = FEATURESBRIDGE.GetAccountsAsJson(accountTypes);
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::GetAccountsAsJson some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }

            return strAccountsJson;
        }

        public string getVendorListAsJson()
        {
            string strVendorsJson = "";
            try
            {
                strVendorsJson = FEATURESBRIDGE.GetVendorList();
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::getVendorListAsJson some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }

            return strVendorsJson;
        }

        public string getLineItemsInBillAsJSON(int billRecNum, int targetType = (int)LandedCostTargetTypes.Only_Inventory_Targets)
        {
            string strLineItemsJson = "";
            try
            {
                // This is the same target-type check as in getBillTransactionsAsJson: an undefined
                // value leaves the result "" without a native call.
                if (Enum.IsDefined(typeof(LandedCostTargetTypes), targetType))
                {
                    strLineItemsJson = FEATURESBRIDGE.GetBillItemsInBillAsJSON(billRecNum, targetType);
                }
            }
            catch (Exception ex)
            {
                string strErrMsg = "LandedCostData::GetBillItemsInBillAsJSON some problem occured :" + ex.Message;
                TraceMessage.Error(strErrMsg);
            }
            return strLineItemsJson;
        }
        #endregion pickBillView
        #region landedCostConfig

        /// <summary>
        /// Convert.ToUInt64 turns null into 0 and throws for non-numeric or negative text. For
        /// example, "-5" raises an OverflowException, which is caught here and gives false.
        /// </summary>
        public bool saveAccountToPrefAsPreferredLandedCost(string acntID)
        {
            try
            {
                return saveAccountToPrefAsPreferredLandedCost(Convert.ToUInt64(acntID));
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::saveAccountToPrefAsPreferredLandedCost some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return false;
            }
        }

        public bool saveAccountToPrefAsPreferredLandedCost(UInt64 acntID)
        {
            try
            {
                return FEATURESBRIDGE.SaveAccountToPrefAsPreferredLandedCost(acntID);
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::SaveAccountToPrefAsPreferredLandedCost some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return false;
            }
        }

        /// <summary>
        /// A throw gives -1; any other value comes straight from the native side.
        /// </summary>
        public int createLandedCostAccount(string pAcntName, int accountType, string accountDescription)
        {
            try
            {
                return FEATURESBRIDGE.CreateLandedCostAccount(pAcntName, accountType, accountDescription);
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::CreateLandedCostAccount some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return -1;
            }
        }

        /// <summary>
        /// A throw yields 0, the same value the native side itself may return.
        /// </summary>
        public int isLandedCostAccountConfigured()
        {
            try
            {
                return FEATURESBRIDGE.IsLandedCostAccountConfigured();
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::isLandedCostAccountConfigured() some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return 0;
            }
        }

        public string getLandedCostAccountName()
        {
            try
            {
                return FEATURESBRIDGE.GetLandedCostAccountName();
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::getLandedCostAccountName some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return "";
            }
        }

        public int getLandedCostAccountType()
        {
            try
            {
                return FEATURESBRIDGE.GetLandedCostAccountType();
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::getLandedCostAccountType some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return -1;
            }
		}
		#endregion landedCostConfig
		#region LandedCostOperations
		/// <summary>
		/// A throw gives -1; otherwise the native record number is returned as is.
		/// </summary>
		public int getCurrentLCBillId()
        {
            try
            {
                return FEATURESBRIDGE.GetCurrentLCBillId();
            }
            catch (Exception ex)
            {
                string strErrMsg = "LandedCostData::getCurrentLCBillId, some problem occured :" + ex.Message;
                TraceMessage.Error(strErrMsg);
                return -1;
            }
        }

        public string getLandedCostItemsAsJSON()
        {
            string strlandedCostItemsAsJson = "";
            try
            {
                strlandedCostItemsAsJson = FEATURESBRIDGE.GetLandedCostItemsAsJSON();
            }
            catch (Exception ex)
            {
                string strErrMsg = "LandedCostData::getLandedCostItemsAsJSON some problem occured :" + ex.Message;
                TraceMessage.Error(strErrMsg);
            }

            return strlandedCostItemsAsJson;
        }

        public bool updateItemDetails(string itemRecNumsString)
        {
            try
            {
                // A null list returns false without a native call, but an empty string is still
                // passed to the native side.
                if (null != itemRecNumsString)
                    return FEATURESBRIDGE.UpdateItemDetails(itemRecNumsString);

                return false;
            }
            catch (Exception ex)
            {
                string strErrMsg = "LandedCostData::updateItemDetails some problem occured :" + ex.Message;
                TraceMessage.Error(strErrMsg);
                return false;
            }
        }

        public int batchUpdateItemPrice(string itemvsPriceJson)
        {
            try
            {
                // Null or empty JSON returns 0 without a native call; 0 is also the result when
                // the call throws.
                if (!String.IsNullOrEmpty(itemvsPriceJson))
                    return FEATURESBRIDGE.BatchUpdateItemsPrice(itemvsPriceJson);

                return 0;
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::BatchUpdateItemPrice some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return 0;
            }
        }

        /// <summary>
        /// Sets the applied flag before storing the JSON. Neither call is wrapped, so a native
        /// exception reaches the caller, and if the second call fails the flag stays set.
        /// </summary>
        public void saveInventoryItems(string updatedLandedCostJson)
        {
            FEATURESBRIDGE.SetAppliedLandedCost (true);
            FEATURESBRIDGE.SetUpdatedlandedCostJSON (updatedLandedCostJson);
        }

		/// <summary>
		/// There is no catch here, so a native failure reaches the caller instead of becoming a
		/// fallback value.
		/// </summary>
		public bool isMultiCurrencyEnabled()
        {
			return FEATURESBRIDGE.IsMultiCurrencyEnabled ();
        }

		public string getHomeCurrency()
        {
            try
            {
				return FEATURESBRIDGE.GetHomeCurrency ();
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::getHomeCurrency some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
				return "";
            }
        }
        #endregion LandedCostOperations

        #region landedCost
        #region LandedCostOperations
        /// <summary>
        /// The int that the native release returns is discarded.
        /// </summary>
        public void ReleaseLandedCostLock()
        {
            try
            {
                FEATURESBRIDGE.ReleaseLandedCostLock();
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::ReleaseLandedCostLock some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }
        }

        /// <summary>
        /// Text that does not convert, such as "abc", is logged and no release is attempted. Null
        /// converts to 0 and is released as record 0.
        /// </summary>
        public void releaseLockAndRemoveFromCache(string recNum)
        {
            try
            {
                releaseLockAndRemoveFromCache(Convert.ToUInt64(recNum));
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::releaseLockAndRemoveFromCache some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }
        }

        public void releaseLockAndRemoveFromCache(UInt64 recNum)
        {
            try
            {
                FEATURESBRIDGE.ReleaseLockAndRemoveFromCache(recNum);
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::ReleaseLockAndRemoveFromCache some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }
        }

        /// <summary>
        /// Expects a JSON array of record numbers; for example, "[101,205]" releases 101, then 205.
        /// Each release catches its own exceptions, so one failure does not stop the rest. A
        /// malformed array is logged and nothing is released.
        /// </summary>
        public void releaseMultipleLockAndRemoveFromCache(string jsonBillRecNums)
        {
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer Jserializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                UInt64[] billRecNums = Jserializer.Deserialize<UInt64[]>(jsonBillRecNums);

                foreach (UInt64 recNum in billRecNums)
                {
                    releaseLockAndRemoveFromCache(recNum);
                }
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::releaseLandedCostLockMultiple some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }
        }

        /// <summary>
        /// "EXCEPTION" is returned both when the text fails to convert and when the native call
        /// throws.
        /// </summary>
        public string acquireLandedCostLock(string recNum)
        {
            try
            {
                return acquireLandedCostLock(Convert.ToUInt64(recNum));
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::acquireLandedCostLock some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return "EXCEPTION";
            }
        }

        public string acquireLandedCostLock(UInt64 recNum)
        {
            try
            {
                return FEATURESBRIDGE.AcquireLandedCostLock(recNum);
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::AcquireLandedCostLock some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return "EXCEPTION";
            }
        }

        /// <summary>
        /// An empty array "[]" skips the loop and returns 1. Trace for "[10,20,30]": 10 is locked,
        /// 20 comes back as something other than "LOCKED", so 10 is released and 0 is returned
        /// without trying 30.
        /// </summary>
        public int acquireLandedCostLockMultiple(string jsonBillRecNums)
        {
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer Jserializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                UInt64[] billRecNums = Jserializer.Deserialize<UInt64[]>(jsonBillRecNums);

                // This calls the native export directly rather than the acquireLandedCostLock
                // wrapper, so a native throw reaches the outer catch instead of becoming
                // "EXCEPTION".
                for (int i = 0; i < billRecNums.Length; i++)
                {
                    // A bill that is not granted releases the locks taken before it and returns 0;
                    // a throw part way leaves the earlier locks held while 0 is returned.
                    if (FEATURESBRIDGE.AcquireLandedCostLock(billRecNums[i]) != "LOCKED")
                    {
                        for (int j = 0; j < i; j++)
                        {
                            // The rollback uses the wrapper, which logs and swallows its own
                            // failures, so it continues past a release that fails.
                            releaseLockAndRemoveFromCache(billRecNums[j]);
                        }
                        return 0;
                    }
                }

                // 1 means every lock was granted.
                return 1;
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::acquireLandedCostLockMultiple some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return 0;
            }
        }

        public string getLandedCostItemsMappedToAccountAsJSON(int landedCostRecNum)
        {
            try
            {
                // The count written into itemsCount is dropped; only the JSON string is returned.
                int itemsCount = 0;
                return FEATURESBRIDGE.GetMappedExpenseItemsToAccount(landedCostRecNum, ref itemsCount);
            }
            catch (Exception ex)
            {
                string strErrMsg = "LandedCostData::getLandedCostItemsMappedToAccountAsJSON some problem occured :" + ex.Message;
                TraceMessage.Error(strErrMsg);
                return "";
            }
        }

        public int getPreferredLandedCostAccount()
        {
            try
            {
                // A throw gives -1; otherwise the native record number is returned unchanged.
                return FEATURESBRIDGE.getPreferredLandedCostAccountRecNum();
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::getPreferredLandedCostAccount some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
                return -1;
            }
        }
        #endregion LandedCostOperations
        #endregion landedCost
        #endregion landedCostFlow

        #region Tracing
        public void trackLandedCostRelatedActivities(string strlog)
        {
            try
            {
                // Failures are written only to the managed trace; the caller gets no result either
                // way.
                FEATURESBRIDGE.TrackLandedCostRelatedActivities(strlog);
            }
            catch (Exception e)
            {
                TraceMessage.Error(" Exception in TrackLandedCostRelatedActivities: " + e.Message);
                return;
            }
        }
        #endregion Tracing

        #region QBVersion
        public string getQBVersionAsJson()
        {
            string qbVersionAsJson = "";

            try
            {
                // A throw leaves the result "".
                qbVersionAsJson = FEATURESBRIDGE.GetQBVersionAsJSON();
            }

            catch (Exception ex)
            {
                string errMsg = "LandedCostData::getQBVersionAsJson some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }

            return qbVersionAsJson;
        }

        #endregion QBVersion

        #region Capital Project Bill
        public bool isCAPBill(int recNum)
        {
            // Starts as false, so a throw from the native call reads as not a CAP bill.
            bool isCAP = false;

            try
            {
                isCAP = FEATURESBRIDGE.IsCAPBill(recNum);
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::isCAPBill some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }
            return isCAP;
        }
#endregion Capital project bill

#region import configuration
        public void GetWindowSize(ref int inSize, ref int outSize, bool bHeight)
        {
            try
            {
                // Both sizes are written through the caller's ref variables. A throw is logged and
                // not reported in any other way.
                FEATURESBRIDGE.GetWindowSize(ref inSize, ref outSize, bHeight);
            }
            catch (Exception ex)
            {
                string errMsg = "LandedCostData::GetWindowSize some problem occured :" + ex.Message;
                TraceMessage.Error(errMsg);
            }
        }
#endregion import configuration
    }
}
