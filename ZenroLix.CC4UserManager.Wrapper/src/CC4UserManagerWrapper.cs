/*
 * Reads the user accounts of one category from a user-management service and returns them as
 * nested string dictionaries keyed by user name. GetUsers maps a profile-type string to a
 * category, and the category to a container path. It asks the proxy for the matching containers,
 * searches each for users with a fixed attribute set, and copies those attributes for each user.
 * The proxy is fetched on first use and cached in one field shared by every call. Dispose releases
 * it, and a later call fetches a new one.
 */
using ZenroLix.Comms.ServiceManager;
using ZenroLix.UserManager.Data;
using ZenroLix.UserManager.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;

namespace ZenroLix.CC4UserManager.Wrapper
{
	/// <summary>
	/// None is the result for any unrecognised type string and has no container path.
	/// </summary>
	public enum UserCategory { Associate, NonTeacher, Student, SysAdmin, Teacher, None }

	public class CC4UserManagerWrapper : IDisposable
	{
		private IUserManagerProxy proxy;

		/// <summary>
		/// The first access fetches the local-site proxy and caches it; later accesses reuse it
		/// until Dispose clears the field.
		/// </summary>
		private IUserManagerProxy Proxy
		{
			get
			{
				if (proxy == null) 
				{
					proxy = ServiceProxy<IUserManagerProxy>.LocalSite;
				}
				return proxy;
			}
		}

		/// <summary>
		/// Builds a new property set on each access, naming the nine attributes the user search
		/// should return; GetUsers reads the same nine back, so the two lists must change together.
		/// </summary>
		private IUserProperties DefaultUserProps
		{
			get
			{
				IUserProperties userProps = new UserProperties();

				userProps.Attributes.Create(PropertyNames.User.Name);
				userProps.Attributes.Create(PropertyNames.User.Server);
				userProps.Attributes.Create(PropertyNames.User.YearOfEntry);
				userProps.Attributes.Create(PropertyNames.User.ProvisioningNumber);
				userProps.Attributes.Create(PropertyNames.User.UniqueLearnerNumber);
				userProps.Attributes.Create(PropertyNames.User.ProfilePath);
				userProps.Attributes.Create(PropertyNames.User.ParentOU);
				userProps.Attributes.Create(PropertyNames.User.GUID);
				userProps.Attributes.Create(PropertyNames.User.DXGUID);

				return userProps;
			}
		}

		public CC4UserManagerWrapper()
		{
			proxy = null;
		}

		/// <summary>
		/// Returns true once a proxy is obtained; a FileNotFoundException while obtaining it gives
		/// false, and any other exception propagates.
		/// </summary>
		public bool CanConnectToCC4()
		{
			try
			{
				if (Proxy != null)
				{
					return true;
				}
			}
			catch (FileNotFoundException)
			{
				// Can't open CC or there is no proxy.
			}

			return false;
		}

		/// <summary>
		/// Searches the tree below the given container, including subfolders, for container
		/// objects, requesting an empty property set.
		/// </summary>
		private IEnumerable<IUserProperties> GetSubContainers(IUserProperties container)
		{
			SearchSpecification searchSpec = null;
			try
			{
				searchSpec = new SearchSpecification();
				searchSpec.LookupSubfolders = true;
				searchSpec.RequiredProps = new UserProperties();
				searchSpec.Type = ObjectClass.Container;
				searchSpec.LookupBase = container;
			}
			catch (Exception)
			{ }

			return Proxy.Search(searchSpec);
		}

		/// <summary>
		/// Maps each category to its container path; None, or any other value, gives an empty
		/// string.
		/// </summary>
		private string GetNetPath(UserCategory userCategory)
		{
			string netpath = "";

			switch (userCategory)
			{
				case UserCategory.Associate:
					netpath = @"\5";
					break;
				case UserCategory.NonTeacher:
					netpath = @"\3";
					break;
				case UserCategory.Student:
					netpath = @"\1";
					break;
				case UserCategory.SysAdmin:
					netpath = @"\4";
					break;
				case UserCategory.Teacher:
					netpath = @"\2";
					break;
			}

			return netpath;
		}

		/// <summary>
		/// The match is exact and case-sensitive: "RMSTUDENTPROFILES" gives Student, but
		/// "rmstudentprofiles" gives None.
		/// </summary>
		private UserCategory GetUserType(string userType)
		{
			UserCategory category = UserCategory.None;
			switch (userType)
			{
				case "RMASSOCIATEPROFILES":
					category = UserCategory.Associate;
					break;
				case "RMNONTEACHERPROFILES":
					category = UserCategory.NonTeacher;
					break;
				case "RMSTUDENTPROFILES":
					category = UserCategory.Student;
					break;
				case "RMSYSADMINPROFILES":
					category = UserCategory.SysAdmin;
					break;
				case "RMTEACHERPROFILES":
					category = UserCategory.Teacher;
					break;
			}
			return category;
		}

		/// <summary>
		/// Pairs the attribute name with its value's string form, or with null when the attribute
		/// is absent or has no value, so every requested key appears in the result.
		/// </summary>
		private KeyValuePair<string, string> GetKVP(ObjectDetails user, string attribute)
		{
			if (user.Props.Attributes.ContainsKey(attribute))
			{
				var value = user.Props.Attributes[attribute].Value;
				if (value != null)
				{
					return new KeyValuePair<string, string>(attribute, value.ToString());
				}
			}

			return new KeyValuePair<string, string>(attribute, null);
		}

		public IDictionary<string, IDictionary<string, string>> GetUsers(string userType)
		{
			IDictionary<string, IDictionary<string, string>> users = new Dictionary<string, IDictionary<string, string>>();

			// Any exception from the proxy or the search is passed on, so a failed read is never
			// taken for an empty or partial list.
			//first work out which category we're looking for
			UserCategory userCategory = GetUserType(userType);

			// An unknown type returns the empty dictionary without touching the proxy.
			if (userCategory == UserCategory.None)
			{
				return users;
			}

			//get the correct part of the tree to search
			IUserManagerProxy proxy = Proxy;

			//get the full DX profile path for the OUs we're looking for
			IList<IUserProperties> containers = proxy.GetContainer(new List<string>() { GetNetPath(userCategory) });
			// Each container returned for the path is searched separately, subfolders included.
			foreach (IUserProperties props in containers)
			{
				//find the users in these OUs
				SearchSpecification s = new SearchSpecification();
				s.LookupSubfolders = true;
				s.RequiredProps = DefaultUserProps;
				s.Type = ObjectClass.User;
				s.LookupBase = props;
				IEnumerable<ObjectDetails> foundUsers = Proxy.SearchObjects(s);

				if (foundUsers != null)
				{
					foreach (ObjectDetails user in foundUsers)
					{
						//get the fields we're interested in
						string userName = (string)user.Props.Attributes[PropertyNames.User.Name].Value;
						// When a user name turns up in more than one container or subfolder, the
						// first occurrence is kept and later ones are skipped.
						if (!users.ContainsKey(userName))
						{
							var values = new Dictionary<string, string>();
							// Adding through the collection interface takes the pairs from GetKVP
							// directly as dictionary entries.
							var entries = (ICollection<KeyValuePair<string, string>>)values;
							entries.Add(GetKVP(user, PropertyNames.User.Name));
							entries.Add(GetKVP(user, PropertyNames.User.Server));
							entries.Add(GetKVP(user, PropertyNames.User.YearOfEntry));
							entries.Add(GetKVP(user, PropertyNames.User.ProvisioningNumber));
							entries.Add(GetKVP(user, PropertyNames.User.UniqueLearnerNumber));
							entries.Add(GetKVP(user, PropertyNames.User.ProfilePath));
							entries.Add(GetKVP(user, PropertyNames.User.ParentOU));
							entries.Add(GetKVP(user, PropertyNames.User.GUID));
							entries.Add(GetKVP(user, PropertyNames.User.DXGUID));

							users.Add(userName, values);
						}
					}
				}
			}

			return users;
		}

		public void Dispose()
		{
			// The null check makes a repeated Dispose harmless, and clearing the field lets the
			// Proxy property fetch a fresh proxy afterwards.
			if (proxy != null)
			{
				proxy.Dispose();
				proxy = null;
			}
		}
	}
}
