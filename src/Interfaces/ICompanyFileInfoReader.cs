/*
 * Contract for returning company file information as a JSON string.
 */
using System.Security.Permissions;

namespace QBNativeBridge.Interfaces
{
    public interface ICompanyFileInfoReader
    {
        string getCompanyFileInfoJSON();
    }
}
