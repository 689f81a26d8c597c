// Stand-in for System.Management (WMI), which Mono leaves unimplemented: what UserNameExists calls.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName] => Properties[propertyName];
    }

    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementBaseObject[] Get()
        {
            // Answers only this one query and throws for any other, unlike WMI, which runs any WQL
            // query.
            if (query != "SELECT UserName FROM Win32_ComputerSystem")
                throw new NotSupportedException(query);

            var computerSystem = new ManagementBaseObject();
            computerSystem.Properties["UserName"] = Environment.UserDomainName + "\\" + Environment.UserName;
            return new[] { computerSystem };
        }
    }
}
