// Stand-in for the maker's common library (Fenlalio.CommonLibrary): only the members that the archive's
// client and its fixture call.
namespace Fenlalio.CommonLibrary.Common
{
    public static class CommonSettings
    {
        public const string SystemUserCode = "System";
        public const string SystemCompanyCode = "Fenlalio";
    }
}

namespace Fenlalio.CommonLibrary.Collections
{
    using System.Collections.Generic;

    public class CustomList<T> : List<T>
    {
    }
}

namespace Fenlalio.CommonLibrary.SOA
{
    using Fenlalio.CommonLibrary.Collections;

    public enum ApplicationNamesEnum
    {
        ArchiveServices
    }

    public class RequestMessageInfo
    {
        public ApplicationNamesEnum ApplicationName { get; set; }
        public string UserCode { get; set; }
        public string CompanyCode { get; set; }
    }

    public abstract class RequestMessage
    {
        protected RequestMessage(RequestMessageInfo requestInfo)
        {
            RequestInfo = requestInfo;
        }

        public RequestMessageInfo RequestInfo { get; private set; }
    }

    public class CustomListDataContract<T>
    {
        public CustomList<T> Items { get; set; }
    }
}
