/*
 * Loads a wrapper assembly from embedded resource bytes and uses reflection to fetch CC4 user
 * attributes for one profile path. GetUsers finds the wrapper type by name, creates it with its
 * parameterless constructor, calls CanConnectToCC4 and then GetUsers, and calls the wrapper's
 * Dispose whenever an instance was created. A failure at any step is logged and gives an empty
 * dictionary instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ZenroLix.UnifyCSVExtractionTool.Common;

namespace ZenroLix.UnifyCSVExtractionTool
{
    public class CC4User
    {
        const string CC4UserManager = "ZenroLix.CC4UserManager.Wrapper.CC4UserManagerWrapper";
        private Assembly cc4Assembly;
        /// <summary>
        /// Loads the assembly on first access and keeps it for this instance; a failed load leaves
        /// null, so the next access tries again.
        /// </summary>
        private Assembly CC4Assembly
        {
            get
            {
                if (cc4Assembly == null)
                    cc4Assembly = LoadCC4Assembly();
                return cc4Assembly;
            }
        }

        public CC4User()
        {
            cc4Assembly = null;
        }

        /// <summary>
        /// Only failures from invalid image bytes or null bytes are caught here; other load errors
        /// rise to the try block in GetUsers.
        /// </summary>
        private Assembly LoadCC4Assembly()
        {
            try
            {
                return Assembly.Load(Properties.Resources.CC4Wrapper);

            }
            catch (BadImageFormatException bmex)
            {
                LogUtility.Logger.Error("Load CC4Wrapper assembly exception.Assembly is not a valid assembly", bmex);
            }
            catch (ArgumentNullException ae)
            {
                LogUtility.Logger.Error("Load CC4Wrapper assembly exception.Assembly is null", ae);
            }
            return null;
        }

        /// <summary>
        /// Returns null when the assembly is unavailable or has no type with that full name; the
        /// missing-type case is logged.
        /// </summary>
        private Type GetClassObject(string typeName)
        {
            Type cc4UserManagerType = null;
            if (CC4Assembly != null)
            {
                try
                {
                    cc4UserManagerType = cc4Assembly.GetType(typeName);
                    if (cc4UserManagerType == null)
                        throw new ArgumentException(String.Format("Unable to locate type {0}", typeName));
                }
                catch (Exception ex)
                {
                    LogUtility.Logger.Error(String.Format("Unable to locate type {0}", typeName), ex);
                }
            }
            return cc4UserManagerType;
        }

        public IDictionary<string, IDictionary<string, string>> GetUsers(string profilePath)
        {
            IDictionary<string, IDictionary<string, string>> userList = new Dictionary<string, IDictionary<string, string>>();
            object cc4UserManager = null;
            try
            {
                Type cc4UserManagerType = GetClassObject(CC4UserManager);
                if (cc4UserManagerType != null)
                {
                    cc4UserManager = cc4UserManagerType.GetConstructor(new Type[] { }).Invoke(null);
                    if (cc4UserManager != null)
                    {
                        MethodInfo canConnectToCC4 = cc4UserManager.GetType().GetMethod("CanConnectToCC4");
                        if (canConnectToCC4 != null)
                        {
                            // The wrapper's GetUsers is called only after it reports a connection;
                            // otherwise the empty dictionary is returned.
                            if ((bool)canConnectToCC4.Invoke(cc4UserManager, null))
                            {
                                MethodInfo getCC4UserList = cc4UserManager.GetType().GetMethod("GetUsers");
                                if (getCC4UserList != null)
                                {
                                    // The returned object must be this nested dictionary type;
                                    // otherwise the cast throws and the catch below logs it.
                                    userList = (IDictionary<string, IDictionary<string, string>>)getCC4UserList.Invoke(cc4UserManager, new object[] { profilePath });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.Logger.Error("Unable to get user list", ex);
            }
            finally
            {
                //Dispose
                if (cc4UserManager != null)
                {
                    MethodInfo dispose = cc4UserManager.GetType().GetMethod("Dispose");
                    if (dispose != null)
                    {
                        dispose.Invoke(cc4UserManager, null);
                    }
                }
            }
            return userList;

        }
    }
}
