// Stand-in for the CC4 service's client library: the local site is a small XML store beside the
// program instead of the school network's user-manager service.
using System;
using System.IO;
using ZenroLix.UserManager.Infrastructure;

namespace ZenroLix.Comms.ServiceManager
{
    public static class ServiceProxy<T> where T : class
    {
        /// <summary>
        /// Name of the local site's store, looked up beside the program.
        /// </summary>
        public const string SiteFile = "CC4Site.xml";

        /// <summary>
        /// Opens the local site's store on every read; throws FileNotFoundException when there is
        /// none.
        /// </summary>
        public static T LocalSite
        {
            get
            {
                return (T)(object)new UserManagerProxy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SiteFile));
            }
        }
    }
}
