/*
 * Acts as a COM-visible factory in which GetWrapperObject maps a class name to an object.
 * "LandedCost" yields a LandedCostData only when the reported country is "us" or "ca".
 * "CompanyInfo" always yields a new CompanyFileInfoReader. Any other name is handed to a Locator
 * created from a fixed CLSID.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using ManagedCommon;
using ManagedCommon.Utils;
using ManagedCommon.Utils.Tracing;
using QBCoLocator;
using QBNativeBridge.DataAccess;

namespace QBNativeBridge
{
    [ComVisible(true), PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class QBNativeBridgeMain
    {
        public object GetWrapperObject(string className)
        {
            switch (className)
            {
                case "LandedCost":
                    {
                        try
                        {
                            string sCountry = new ProxyToQb().GetCountry();
                            // Lower-casing makes the check case-insensitive, so "US" matches. A
                            // null country throws here, and the catch then leads to a null return.
                            sCountry = sCountry.ToLower();

                            if (sCountry == "us" || sCountry == "ca")
                            {
                                return new LandedCostData();
                            }

                        }
                        catch (Exception)
                        {
                            TraceMessage.Error(" Failed to get the class for Landedcost in QBNativeBridgeMain");
                        }
                        return null;
                    }
                case "CompanyInfo":
                    {
                        TraceMessage.Info("Request for CompanyInfo. Returning object");
                        return new CompanyFileInfoReader();
                    }
                default:
                    // This branch has no catch, so a failure to create or cast the COM object
                    // reaches the caller.
                    Locator bridge = (Locator)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("E53C85D6-E6D9-4BCF-A623-72062A99AA7F")));
                    if (bridge == null)
                        return null;

                    return bridge.Create(className);
            }
        }
    }
}
