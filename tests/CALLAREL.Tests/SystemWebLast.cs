using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("CALLAREL.Tests.SystemWebLast", "CALLAREL.Tests")]

namespace CALLAREL.Tests
{
    /// <summary>
    /// Under Mono, the first use of System.Web's runtime swaps the process's configuration system
    /// for the web one, which no longer reads this assembly's .config. Tests that touch System.Web
    /// go into the "SystemWeb" collection, which runs after all others.
    /// </summary>
    public class SystemWebLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
            => collections.OrderBy(c => c.DisplayName == "SystemWeb" ? 1 : 0);
    }
}
