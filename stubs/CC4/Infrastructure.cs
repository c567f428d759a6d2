// Stand-in for the CC4 service's client library: the user manager's interface.
using System;
using System.Collections.Generic;
using ZenroLix.UserManager.Data;

namespace ZenroLix.UserManager.Infrastructure
{
    public interface IUserManagerProxy : IDisposable
    {
        IList<IUserProperties> GetContainer(List<string> netPaths);
        IEnumerable<IUserProperties> Search(SearchSpecification searchSpec);
        IEnumerable<ObjectDetails> SearchObjects(SearchSpecification searchSpec);
    }
}
