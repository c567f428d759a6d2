/*
 * Reads enabled user accounts from Active Directory, gives each one a role from the ordered Roles
 * mappings, and writes them to a CSV file with a unique name, reporting progress and honouring
 * cancellation through a BackgroundWorker. IdentifyADUsers runs the steps in order. When
 * IsCC4Installed is set, it first loads CC4 attribute sets for each profile path into five
 * dictionaries. GetADUsers then builds UnifyUser records, SortChanges orders them, and GenerateCSV
 * writes the header and rows. GenerateCSV fills YearOfEntry and MisId from the CC4 dictionaries,
 * so they must be loaded before it runs. The progress fields and highestPercentageReached are
 * shared by every step and reset at the start of each, and e.Result carries the outcome flag back
 * to the worker's caller.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.DirectoryServices;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using ZenroLix.UnifyCSVExtractionTool.Common;

namespace ZenroLix.UnifyCSVExtractionTool
{
    public class ADUserExtract
    {
        /// <summary>
        /// Bit in userAccountControl that marks a disabled account. For example, 514 (512 | 2)
        /// gives 514 &amp; 2 = 2, so the account is skipped, while 512 &amp; 2 = 0 keeps it.
        /// </summary>
        const Int32 UF_ACCOUNTDISABLE = 0x0002;
        /// <summary>
        /// Timestamp pattern placed after FILE_NAME_PREFIX, so each file is named by the local time
        /// writing began; GetUniqueFile separates two runs in the same second.
        /// </summary>
        private static readonly string FILE_NAME_FORMAT = @"dd-MM-yyyy_HH.mm.ss";
        private static readonly string FILE_NAME_PREFIX = @"rmunify_";
        /// <summary>
        /// Going past this size (2 MiB) while writing only sets FileOverSizeWarning; the file is
        /// still written in full.
        /// </summary>
        private const int FileSizeinBytes = 2 * 1024 * 1024; // 2Mb
        /// <summary>
        /// More rows than this only sets RecordOverSizeWarning before writing; no rows are dropped.
        /// </summary>
        private const int CSVRecordLimit = 5000;
        public List<UnifyRoleMap> Roles { get; set; }
        /// <summary>
        /// Cache of resolved group distinguished names keyed by role, filled by IsGroupMember. Each
        /// role's group is looked up in the directory once per instance, and an empty result for a
        /// group that was not found is cached too.
        /// </summary>
        private Dictionary<UnifyRole, string> roleGroupDN = new Dictionary<UnifyRole, string>();
        public bool IsCC4Installed { get; set; }
        public string AdSearchPath;
        public Password Policy;
        public string DefaultPassword;
        public string CSVSavePath;
        /// <summary>
        /// Highest whole percentage already reported in the current step. Progress is reported only
        /// when this rises, so each value reaches the worker once.
        /// </summary>
        private int highestPercentageReached;
        public string CurrentFile;
        /// <summary>
        /// Column order must match the argument order in WriteBody's format string.
        /// </summary>
        private string[] csvHeader = new string[] { "PersonID", "Username", "Password", "DisplayName", "FirstName", "LastName", "Role", "YearOfEntry", "HomeEmailAddress", "MisId" };
        private string fileExtn = ".csv";
        private PasswordGenerator pass;
        /// <summary>
        /// progressCount holds the step's total and progressPercentage the running count of items
        /// handled; GetADUsers and GenerateCSV both reuse them.
        /// </summary>
        private double progressCount;
        private int progressPercentage;

        /// <summary>
        /// CC4 attributes per user, keyed by user name, with one dictionary per CC4 profile path;
        /// null means that profile path has not been loaded yet.
        /// </summary>
        private IDictionary<string, IDictionary<string, string>> userAssociate;
        private IDictionary<string, IDictionary<string, string>> userNonTeacher;
        private IDictionary<string, IDictionary<string, string>> userStudent;
        private IDictionary<string, IDictionary<string, string>> userSysAdmin;
        private IDictionary<string, IDictionary<string, string>> userTeacher;
        /// <summary>
        /// Per-role row counts for the last written file, replaced as a whole by
        /// SetNumberOfRecordsExtracted.
        /// </summary>
        public IDictionary<UnifyRole, Int32> NumberOfUsers;
        public bool FileOverSizeWarning;
        public bool RecordOverSizeWarning { get; set; }


        /// <summary>
        /// NumberOfUsers starts empty so callers can read it before any run, and one password
        /// generator is set up here and reused for every random password.
        /// </summary>
        public ADUserExtract()
        {
            NumberOfUsers = new Dictionary<UnifyRole, int>();
            pass = new PasswordGenerator();
            pass.Minimum = 7;
            pass.Maximum = 8;
        }

        /// <summary>
        /// Loads CC4 attributes for every role mapped by profile path, checking for cancellation
        /// before each role. Progress counts only profile-path roles but divides by the total Roles
        /// count, so with 4 roles of which 2 use profile paths, this step ends at 50%.
        /// </summary>
        private void SetCC4UsersbyUserRole(BackgroundWorker worker, DoWorkEventArgs e)
        {
            int progressCounter = 0;
            highestPercentageReached = 0;
            foreach (UnifyRoleMap role in Roles)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    e.Result = ADResultFlags.CancelOperation;
                    break;
                }
                else
                {
                    //check what mapping type is  it
                    //Profile Path?
                    // Group ?
                    //Organisational Unit ?
                    MappingType searchType = role.Mapping;
                    switch (searchType)
                    {
                        // Profile Path
                        case MappingType.ProfilePath:
                            progressCounter++;
                            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(10));
                            GetCC4User(role.SearchString.ToUpper());
                            // The float cast avoids integer division. For the 3rd of 4 roles this
                            // gives (3 / 4f) * 100 = 75, where integer division would give 0.
                            int currentPercentage = (int)(((float)progressCounter / Roles.Count) * 100);
                            if (currentPercentage > highestPercentageReached)
                            {
                                highestPercentageReached = currentPercentage;
                                worker.ReportProgress(currentPercentage, "Reading CC4 Roles.");
                                e.Result = ADResultFlags.Completed;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Loads each of the five known profile sets at most once per instance. The field is
        /// created before loading, so even a failed load leaves it non-null and it is not retried.
        /// Any other search string is ignored.
        /// </summary>
        private void GetCC4User(string cc4Role)
        {
            switch (cc4Role)
            {
                case "RMASSOCIATEPROFILES":
                    if (userAssociate == null)
                    {
                        userAssociate = new Dictionary<string, IDictionary<string, string>>();
                        SetCC4Users("RMASSOCIATEPROFILES", ref userAssociate);
                    }
                    break;
                case "RMNONTEACHERPROFILES":
                    if (userNonTeacher == null)
                    {
                        userNonTeacher = new Dictionary<string, IDictionary<string, string>>();
                        SetCC4Users("RMNONTEACHERPROFILES", ref userNonTeacher);
                    }
                    break;
                case "RMSTUDENTPROFILES":
                    if (userStudent == null)
                    {
                        userStudent = new Dictionary<string, IDictionary<string, string>>();
                        SetCC4Users("RMSTUDENTPROFILES", ref userStudent);
                    }
                    break;
                case "RMSYSADMINPROFILES":
                    if (userSysAdmin == null)
                    {
                        userSysAdmin = new Dictionary<string, IDictionary<string, string>>();
                        SetCC4Users("RMSYSADMINPROFILES", ref userSysAdmin);
                    }
                    break;
                case "RMTEACHERPROFILES":
                    if (userTeacher == null)
                    {
                        userTeacher = new Dictionary<string, IDictionary<string, string>>();
                        SetCC4Users("RMTEACHERPROFILES", ref userTeacher);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// On success the ref argument is replaced by the dictionary CC4User returns. If that call
        /// throws, the caller's newly created empty dictionary stays in place and the error is only
        /// logged.
        /// </summary>
        private void SetCC4Users(string profilePath, ref IDictionary<string, IDictionary<string, string>> userList)
        {
            try
            {
                CC4User cc4User = new CC4User();
                userList = cc4User.GetUsers(profilePath);
            }
            catch (Exception ex)
            {
                LogUtility.Logger.Error(string.Format("Set CC4 users failed. profile path : {0}", profilePath), ex);
            }

        }

        /// <summary>
        /// Entry point run on the worker thread. The order matters: CC4 data loads first because
        /// GenerateCSV reads it, and sorting waits until all directory results are collected.
        /// </summary>
        public void IdentifyADUsers(BackgroundWorker worker, DoWorkEventArgs e)
        {

            List<UnifyUser> changes = new List<UnifyUser>();

            if (IsCC4Installed)
            {
                worker.ReportProgress(0, "Reading users from CC4");
                highestPercentageReached = 0;
                SetCC4UsersbyUserRole(worker, e);
            }

            //Read active directory
            string errorMessage;
            // GetADUsers fills errorMessage, but the outcome reaches the caller through e.Result.
            GetADUsers(ref changes, worker, e, out errorMessage);
            // A cancel while reading writes no file.
            if (e.Cancel)
            {
                return;
            }
            // With no users kept, progress is set to 100% and the outcome is NoResults, so no CSV
            // file is created.
            if (changes.Count == 0)
            {
                worker.ReportProgress(100, "No results found.");
                e.Result = ADResultFlags.NoResults;
                return;
            }
            //Sort results
            SortChanges(ref changes);
            //Write to file
            GenerateCSV(ref changes, worker, e);
        }

        /// <summary>
        /// Writes the header and one row per user, adding CC4 attributes to each row as it goes.
        /// Cancellation stops at the next row and leaves the rows already written in the file.
        /// </summary>
        private void GenerateCSV(ref List<UnifyUser> changes, BackgroundWorker worker, DoWorkEventArgs e)
        {
            progressPercentage = 0;

            worker.ReportProgress(0, "Writing CSV file.");
            highestPercentageReached = 0;
            progressCount = changes.Count;

            if (changes.Count > CSVRecordLimit)
                RecordOverSizeWarning = true;

            // Counts are taken before writing, so they cover every sorted user even if writing is
            // cancelled.
            SetNumberOfRecordsExtracted(ref changes);

            // The name joins CSVSavePath with rmunify_, the formatted local time and .csv.
            CurrentFile = Path.Combine(CSVSavePath, FILE_NAME_PREFIX + DateTime.Now.ToString(FILE_NAME_FORMAT) + fileExtn);
            // If that name is already taken, GetUniqueFile returns the first free variant ending
            // in _1, _2 and so on.
            CurrentFile = GetUniqueFile(CurrentFile);

            // CreateNew throws instead of overwriting if the file appears between the existence
            // check and this open. FileShare.Read lets other processes read the file while it is
            // written.
            using (FileStream fs = new FileStream(CurrentFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                // UTF8Encoding(false) writes UTF-8 without a byte order mark, so the first header
                // cell is exactly PersonID.
                using (StreamWriter writer = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    WriteHeader(writer);

                    foreach (UnifyUser change in changes)
                    {
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            e.Result = ADResultFlags.CancelOperation;
                            break;
                        }

                        progressPercentage++;

                        //Get cc4 Attributes
                        if (IsCC4Installed)
                        {
                            // Finds the user's CC4 attributes by the profile path recorded during
                            // role mapping. Users mapped by OU or group have an empty profile path
                            // and get an empty dictionary, so their YearOfEntry and MisId stay
                            // null.
                            IDictionary<string, string> userAttributes = InstantiateFromSearchResultFromCC4(change.ProfilePath, change.UserName);
                            if (userAttributes.Count > 0)
                            {
                                //Get YearOfEntry
                                if (userAttributes.ContainsKey("User.YearOfEntry"))
                                {
                                    Int32 year;
                                    // A year that does not parse leaves YearOfEntry null, a parsed
                                    // year below 1900 is written as an empty string, and any other
                                    // year keeps its original text.
                                    if (Int32.TryParse(userAttributes["User.YearOfEntry"], out year))
                                    {
                                        change.YearOfEntry = year >= 1900 ? userAttributes["User.YearOfEntry"] : "";
                                    }
                                }

                                //Get MisId
                                string uniqueProvisionNumber = string.Empty;
                                string uniqueLearnerNumber = string.Empty;
                                if (userAttributes.ContainsKey("User.ProvisioningNumber"))
                                {
                                    uniqueProvisionNumber = String.IsNullOrEmpty(userAttributes["User.ProvisioningNumber"]) ?
                                        "" : "UPN:" + userAttributes["User.ProvisioningNumber"] + "|";
                                }
                                if (userAttributes.ContainsKey("User.UniqueLearnerNumber"))
                                {
                                    uniqueLearnerNumber = String.IsNullOrEmpty(userAttributes["User.UniqueLearnerNumber"]) ?
                                        "" : "ULN:" + userAttributes["User.UniqueLearnerNumber"] + "|";
                                }

                                // Each number that is present adds a prefixed part ending in a
                                // pipe. Example: ProvisioningNumber 123 and UniqueLearnerNumber
                                // 456 give UPN:123|ULN:456|. The last pipe is at index 15, so the
                                // Substring leaves UPN:123|ULN:456. With neither number, MisId is
                                // empty, LastIndexOf returns -1 and nothing is cut.
                                change.MisId = uniqueProvisionNumber + uniqueLearnerNumber;
                                if (change.MisId.LastIndexOf('|') > 0)
                                {
                                    change.MisId = change.MisId.Substring(0, change.MisId.LastIndexOf('|'));
                                }
                            }
                        }

                        WriteBody(change, writer);

                        // Checked after every row, so the flag is set by the first row that takes
                        // the file past 2 MiB.
                        if (fs.Length > FileSizeinBytes)
                            FileOverSizeWarning = true;

                        // Example: with 200 users, the 3rd row gives (3 / 200f) * 100 = 1.5. That
                        // truncates to 1 and is reported if it is above the last value reached.
                        int currentPercentage = (int)((progressPercentage / (float)progressCount) * 100);
                        if (currentPercentage > highestPercentageReached)
                        {
                            highestPercentageReached = currentPercentage;
                            worker.ReportProgress(currentPercentage, "Writing CSV file.");
                            // An error while reading the directory stays the result.
                            if (!ADResultFlags.ErrorOccured.Equals(e.Result))
                            {
                                e.Result = ADResultFlags.Completed;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Builds NumberOfUsers as a count of users per role, turning each role's name back into a
        /// UnifyRole without regard to case. Any failure leaves an empty dictionary and is logged.
        /// </summary>
        private void SetNumberOfRecordsExtracted(ref List<UnifyUser> changes)
        {
            try
            {
                NumberOfUsers = changes
                    .GroupBy(c => c.Role)
                    .Select(g => new { Role = (UnifyRole)Enum.Parse(typeof(UnifyRole), g.Key.ToString(), true), Count = g.Count() })
                    .ToDictionary(x => x.Role, x => x.Count);
            }
            catch (Exception ex)
            {
                NumberOfUsers = new Dictionary<UnifyRole, Int32>();
                LogUtility.Logger.Error(string.Format("Setting number of users extracted failed."), ex);
            }
        }

        private void SortChanges(ref List<UnifyUser> adChanges)
        {
            // The order comes entirely from ADChangeComparer.
            adChanges.Sort(new ADChangeComparer());
        }

        /// <summary>
        /// Returns the stored attribute dictionary for the user under the given profile path. It
        /// returns a new empty dictionary when the path is not one of the five, that path was never
        /// loaded, or the user is absent. A hit is the same dictionary instance held in the field.
        /// </summary>
        private IDictionary<string, string> InstantiateFromSearchResultFromCC4(string profilePath, string userName)
        {
            IDictionary<string, string> profileDefinition = new Dictionary<string, string>();
            IDictionary<string, string> attributeValues;
            try
            {
                switch (profilePath)
                {
                    case "RMASSOCIATEPROFILES":
                        if (userAssociate != null && userAssociate.ContainsKey(userName))
                        {
                            attributeValues = userAssociate[userName];
                            break;
                        }
                        return profileDefinition;
                    case "RMNONTEACHERPROFILES":
                        if (userNonTeacher != null && userNonTeacher.ContainsKey(userName))
                        {
                            attributeValues = userNonTeacher[userName];
                            break;
                        }
                        return profileDefinition;
                    case "RMSTUDENTPROFILES":
                        if (userStudent != null && userStudent.ContainsKey(userName))
                        {
                            attributeValues = userStudent[userName];
                            break;
                        }
                        return profileDefinition;
                    case "RMSYSADMINPROFILES":
                        if (userSysAdmin != null && userSysAdmin.ContainsKey(userName))
                        {
                            attributeValues = userSysAdmin[userName];
                            break;
                        }
                        return profileDefinition;
                    case "RMTEACHERPROFILES":
                        if (userTeacher != null && userTeacher.ContainsKey(userName))
                        {
                            attributeValues = userTeacher[userName];
                            break;
                        }
                        return profileDefinition;
                    default:
                        return profileDefinition;
                }
            }
            catch (Exception ex)
            {
                LogUtility.Logger.Error(string.Format("Find CC4 Attributes profile path: {0} , user : {1}", profilePath, userName), ex);
                return profileDefinition;
            }
            return attributeValues;
        }

        /// <summary>
        /// Runs a paged search for user objects under AdSearchPath and adds each enabled user that
        /// maps to a role. Each entry has its own catch, so later entries are still read after one
        /// fails.
        /// </summary>
        private void GetADUsers(ref List<UnifyUser> changes, BackgroundWorker worker, DoWorkEventArgs e, out string errorMessage)
        {
            string objectQuery = "(objectCategory=user)";
            errorMessage = string.Empty;
            //AD Path
            progressCount = 0;
            progressPercentage = 0;
            worker.ReportProgress(0, "Reading users from AD");
            highestPercentageReached = 0;
            // FastBind with null credentials binds as the current process identity and skips the
            // object-class lookup on the base entry.
            using (DirectoryEntry entry = new DirectoryEntry(string.Format("LDAP://{0}", AdSearchPath),
                                                             null,
                                                             null,
                                                             AuthenticationTypes.FastBind))
            {
                using (DirectorySearcher mySearcher = new DirectorySearcher(entry, objectQuery))
                {
                    // A non-zero PageSize makes the search paged, so result sets larger than the
                    // server's limit for a single query are still returned in full.
                    mySearcher.PageSize = 500;
                    // Only these attributes are fetched, so every ADHelper read below and in the
                    // role checks must use one of them.
                    mySearcher.PropertiesToLoad.AddRange(new string[] { "userAccountControl", "distinguishedName", "sAMAccountName", "displayName", "givenName", "sn", "userPrincipalName", "objectGUID", "profilePath", "memberOf", "mail" });
                    using (SearchResultCollection results = mySearcher.FindAll())
                    {
                        try
                        {
                            // When the count is zero, NoResults is reported and the loop below has
                            // nothing to do.
                            progressCount = results.Count;
                            if (progressCount == 0)
                            {
                                worker.ReportProgress(100, "No results found.");
                                e.Result = ADResultFlags.NoResults;
                            }

                            foreach (SearchResult sr in results)
                            {
                                progressPercentage++;

                                if (worker.CancellationPending)
                                {
                                    e.Cancel = true;
                                    e.Result = ADResultFlags.CancelOperation;
                                    break;
                                }

                                UnifyUser change = new UnifyUser();
                                try
                                {
                                    // Only users that parse, are enabled and map to a role are
                                    // added; InstantiateFromSearchResult already returns false for
                                    // disabled accounts.
                                    if (InstantiateFromSearchResult(sr, ref change))
                                    {
                                        LogUtility.Logger.Log(string.Format("user details :  {0} ", change.ToString()));
                                        if (change.Enabled)
                                            changes.Add(change);
                                    }

                                    // Progress counts every entry, kept or skipped, so it reaches
                                    // 100 only at the last search result; with 3 entries it
                                    // reports 33, 66 and 100.
                                    int currentPercentage = (int)((progressPercentage / (float)progressCount) * 100);
                                    if (currentPercentage > highestPercentageReached)
                                    {
                                        highestPercentageReached = currentPercentage;
                                        worker.ReportProgress(currentPercentage, "Reading users from AD");
                                    }
                                }
                                catch (Exception exception)
                                {
                                    // A failure on one entry reports its message at 0% and sets
                                    // the outcome to ErrorOccured. The loop then moves on, and
                                    // GenerateCSV keeps that flag as the result.
                                    errorMessage = exception.Message;
                                    worker.ReportProgress(0, exception.Message);
                                    e.Result = ADResultFlags.ErrorOccured;
                                }
                            }
                        }
                        finally { results.Dispose(); }
                    }
                }
            }

        }

        /// <summary>
        /// Adds _1, _2 and so on before the extension until no file with that name exists. Example:
        /// if rmunify_X.csv and rmunify_X_1.csv both exist, the result is rmunify_X_2.csv.
        /// </summary>
        private string GetUniqueFile(string defaultFile)
        {
            int i = 0;

            string result = defaultFile;

            string folder = Path.GetDirectoryName(defaultFile);
            string fname = Path.GetFileNameWithoutExtension(defaultFile);
            string ext = Path.GetExtension(defaultFile);

            while (File.Exists(result))
            {
                result = Path.Combine(folder, fname + "_" + (++i) + ext);
            }
            return result;
        }

        /// <summary>
        /// Writes one row in csvHeader order. Only the name, year and MisId fields pass through
        /// ValidateUserProperties; PersonID, UserName, Password, Role and HomeEmailAddress are
        /// written as they are.
        /// </summary>
        private void WriteBody(UnifyUser change, StreamWriter writer)
        {
            StringBuilder builder = null;

            if (writer != null)
            {
                builder = new StringBuilder();
                builder.AppendFormat("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                    change.PersonID,
                    change.UserName,
                    change.Password,
                    ValidateUserProperties(change.DisplayName),
                    ValidateUserProperties(change.FirstName),
                    ValidateUserProperties(change.LastName),
                    change.Role.ToString(),
                    ValidateUserProperties(change.YearOfEntry),
                    change.HomeEmailAddress,
                    ValidateUserProperties(change.MisId));

                if (builder.Length > 0)
                {
                    writer.WriteLine(builder.ToString());
                    // Flushing after each row passes it to the FileStream, so the size check in
                    // GenerateCSV includes it.
                    writer.Flush();
                }

            }

        }

        /// <summary>
        /// Commas are replaced with spaces; a value that still holds a quote or a line break is
        /// then quoted.
        /// </summary>
        private string ValidateUserProperties(string s)
        {
            // Null and empty values are returned unchanged, and the format call writes a null
            // argument as an empty cell.
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            if (s.IndexOf(",") > -1)
            {
                s = s.Replace(",", " ");
            }

            // After commas are replaced, only a quote, line feed or carriage return can trigger
            // quoting. Example: O"Neil, A becomes O"Neil  A and is written as "O""Neil  A".
            if (s.IndexOfAny("\",\n,\r".ToCharArray()) > -1)
            {
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }

            return s;

        }

        /// <summary>
        /// Joins the column names with commas; the loop leaves a trailing comma, which ToString(0,
        /// Length - 1) drops.
        /// </summary>
        private void WriteHeader(StreamWriter writer)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string column in csvHeader)
            {
                builder.AppendFormat("{0},", column);
            }
            if (builder.Length > 0)
            {
                writer.WriteLine(builder.ToString(0, builder.Length - 1));
            }
        }

        /// <summary>
        /// Fills change from one search result. It returns true only for an enabled account that
        /// has a user name and a mapped role. Enabled is set before the early return, so the caller
        /// can still read it. Any exception is logged with the entry's path and gives false.
        /// </summary>
        private bool InstantiateFromSearchResult(SearchResult sr, ref UnifyUser change)
        {
            bool result = false;
            string profilePath = string.Empty;
            try
            {
                change.PersonID = ADHelper.GetGUIDAttribute(sr, "objectGUID");
                change.UserName = ADHelper.GetStringAttribute(sr, "sAMAccountName");
                change.UserAccountControl = ADHelper.GetIntAttribute(sr, "userAccountControl");
                change.Enabled = (change.UserAccountControl & UF_ACCOUNTDISABLE) == 0;

                if (!change.Enabled)
                {
                    return false;
                }

                LogUtility.Logger.Info(string.Format("Found user : {0} and guid : {1}", change.UserName, change.PersonID));

                // profilePath comes back upper-cased and is set only by profile-path mappings;
                // GenerateCSV later uses it to choose the CC4 dictionary.
                change.Role = GetUnifyRole(change.UserName, sr, out profilePath);

                change.ProfilePath = profilePath;
                if (change.Role == UnifyRole.Unknown
                    || string.IsNullOrEmpty(change.UserName))
                {
                    LogUtility.Logger.Info(string.Format("Role not found.Ignoring change : {0}  ", change.UserName));
                    return false;
                }

                change.DistinguishedName = ADHelper.GetStringAttribute(sr, "distinguishedName");
                change.DisplayName = ADHelper.GetStringAttribute(sr, "displayName");
                change.FirstName = ADHelper.GetStringAttribute(sr, "givenName");
                change.LastName = ADHelper.GetStringAttribute(sr, "sn");
                change.HomeEmailAddress = ADHelper.GetStringAttribute(sr, "mail");

                // Every user gets DefaultPassword unless the policy is Random, in which case each
                // user gets a separately generated password.
                change.Password = DefaultPassword;
                if (Policy == Password.Random)
                {
                    change.Password = pass.Generate();
                }

                // Cleared here; when CC4 data exists, they are filled in while the CSV is written.
                change.MisId = null;
                change.YearOfEntry = null;

                result = true;
            }
            catch (Exception exception)
            {
                LogUtility.Logger.Error("An error occurred whilst parsing an AD object change. The object path is " + sr.Path, exception);
            }
            return result;
        }

        /// <summary>
        /// Tries the Roles mappings in list order and returns the first that matches, so a user who
        /// fits several mappings gets the earliest one. Returns Unknown when none match or a check
        /// throws.
        /// </summary>
        private UnifyRole GetUnifyRole(string username, SearchResult sr, out string profilePath)
        {
            profilePath = string.Empty;
            try
            {

                foreach (UnifyRoleMap role in Roles)
                {
                    switch (role.Mapping)
                    {
                        case MappingType.ProfilePath:
                            LogUtility.Logger.Info(string.Format("Find Role by ProfilePath : {0} : {1}  ", username, role.SearchString));
                            if (MatchesProfileShareName(username, sr, role.SearchString))
                            {
                                profilePath = role.SearchString.ToUpper();
                                LogUtility.Logger.Info(string.Format("User {0} matches Profile Share for RM Unify role {1}.", username, role.Role.ToString()));
                                return role.Role;
                            }
                            break;
                        case MappingType.OrganisationalUnit:
                            LogUtility.Logger.Info(string.Format("Find Role by OrganisationalUnit : {0} : {1}  ", username, role.SearchString));
                            if (IsInOU(username, sr, role.SearchString))
                            {
                                LogUtility.Logger.Info(string.Format("User {0} matches Organisational Unit for RM Unify role {1}.", username, role.Role.ToString()));
                                return role.Role;
                            }
                            break;
                        case MappingType.GroupMembership:
                            LogUtility.Logger.Info(string.Format("Find Role by GroupMembership : {0} : {1}  ", username, role.SearchString));
                            if (IsGroupMember(username, sr, role.Role, role.SearchString))
                            {
                                LogUtility.Logger.Info(string.Format("User {0} matches the Group for RM Unify role {1}.", username, role.Role.ToString()));
                                return role.Role;
                            }
                            break;
                    }

                }


            }
            catch (Exception ex)
            {
                LogUtility.Logger.Error(string.Format("Failed to map role for user {0}.", username), ex);
            }

            return UnifyRole.Unknown;
        }

        private bool MatchesProfileShareName(string username, SearchResult sr, string shareName)
        {
            string profilePath = ADHelper.GetStringAttribute(sr, "profilePath");
            if (!string.IsNullOrEmpty(profilePath))
            {
                string[] pathParts = profilePath.Split('\\');
                if (pathParts.Length > 3)
                {
                    string profileShare = pathParts[3];
                    if (profileShare.ToUpper() == shareName.ToUpper())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool IsInOU(string username, SearchResult sr, string ou)
        {
            string distinguishedName = ADHelper.GetStringAttribute(sr, "distinguishedName");
            // A substring test on the upper-cased distinguished name, so the OU can be at any
            // depth. The trailing comma stops partial matches: Staff matches ...OU=STAFF,... but
            // not ...OU=STAFFARCHIVE,...
            if (!string.IsNullOrEmpty(distinguishedName) && distinguishedName.ToUpper().Contains("OU=" + ou.ToUpper()+","))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// First checks the user's memberOf against the resolved group DN, and only if that fails
        /// calls ADHelper.IsMemberOfRecursive with the search path, user name and group name. The
        /// DN is cached per role, so a later group mapped to the same role reuses the first group's
        /// DN.
        /// </summary>
        private bool IsGroupMember(string username, SearchResult sr, UnifyRole role, string group)
        {
            string groupDN = string.Empty;
            if (roleGroupDN.ContainsKey(role))
            {
                groupDN = roleGroupDN[role];
            }
            else
            {
                groupDN = ResolveGroupDN(group);
                roleGroupDN.Add(role, groupDN);
            }
            // A group that could not be resolved (empty DN) means no membership, and the recursive
            // check is skipped.
            if (!string.IsNullOrEmpty(groupDN))
            {
                if (ADHelper.IsMemberOf(sr, groupDN))
                    return true;
                else
                    return ADHelper.IsMemberOfRecursive(AdSearchPath, username, group);
            }
            return false;
        }

        /// <summary>
        /// Finds the first group anywhere below AdSearchPath whose name equals controlGroup and
        /// returns its distinguished name in lower case, or an empty string when there is none.
        /// </summary>
        private string ResolveGroupDN(string controlGroup)
        {
            using (DirectoryEntry entry = new DirectoryEntry(string.Format("LDAP://{0}", AdSearchPath),
                                                             null,
                                                             null,
                                                             AuthenticationTypes.FastBind))
            {
                // The name is escaped before it goes into the filter, so special characters match
                // literally instead of changing the filter's structure.
                DirectorySearcher searcher = new DirectorySearcher(entry,
                    string.Format("(&(objectCategory=group)(name={0}))", EscapeLdapFilterValue(controlGroup)),
                    new string[] { "distinguishedName" },
                    SearchScope.Subtree);

                try
                {
                    LogUtility.Logger.Info(string.Format("Filtering distinguishedName (&(objectCategory=group)(name={0}))", controlGroup));
                    SearchResult results = searcher.FindOne();
                    if (results != null)
                    {
                        LogUtility.Logger.Info(string.Format("Control group present in the DC {0}", controlGroup));
                        // Lower-cased; ADHelper.IsMemberOf compares without regard to case.
                        return ADHelper.GetStringAttribute(results, "distinguishedName").ToLower();
                    }
                }
                finally { searcher.Dispose(); }
            }
            return string.Empty;
        }

        /// <summary>
        /// Replaces the LDAP filter special characters (backslash, asterisk, both parentheses and
        /// NUL) with a backslash and their two-digit hex code, as RFC 4515 defines. Example: Year
        /// (7) becomes Year \287\29.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Each input character is handled once, so the backslashes added by escaping are never
            // escaped again.
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        escaped.Append(@"\5c");
                        break;
                    case '*':
                        escaped.Append(@"\2a");
                        break;
                    case '(':
                        escaped.Append(@"\28");
                        break;
                    case ')':
                        escaped.Append(@"\29");
                        break;
                    case '\0':
                        escaped.Append(@"\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }
    }
}
