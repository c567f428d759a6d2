/*
 * Runs the AD user extract end to end against the directory at localhost:10389 and the CC4 file,
 * using four role maps: two by profile path, one by organisational unit and one by group
 * membership. Run builds the extract and gives it a fresh temporary folder for the CSV. It then
 * calls IdentifyADUsers with a new BackgroundWorker and hands back the DoWorkEventArgs whose
 * Result holds the outcome. The tests check the written rows and per-role counts, random passwords
 * without CC4 data, a path with no users, and the directory tree built from ADContainer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZenroLix.UnifyCSVExtractionTool;

namespace ZenroLix.Tests
{
    /// <summary>
    /// Runs against the directory stand-in (stubs/ActiveDirectory/start.sh) and the sample CC4
    /// store beside the tests.
    /// </summary>
    [Collection("Process")]
    public class ExtractionTests
    {
        private const string Domain = "localhost:10389/DC=school,DC=local";

        private static ADUserExtract Run(string adSearchPath, Password policy, bool isCC4Installed, out DoWorkEventArgs e)
        {
            // A new folder per run, so each test reads only the file its own extract wrote.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            ADUserExtract extract = new ADUserExtract
            {
                Roles = new List<UnifyRoleMap>
                {
                    new UnifyRoleMap { Id = 1, Role = UnifyRole.Student, Mapping = MappingType.ProfilePath, SearchString = "RMStudentProfiles" },
                    new UnifyRoleMap { Id = 2, Role = UnifyRole.TeachingStaff, Mapping = MappingType.ProfilePath, SearchString = "RMTeacherProfiles" },
                    new UnifyRoleMap { Id = 3, Role = UnifyRole.NonTeachingStaff, Mapping = MappingType.OrganisationalUnit, SearchString = "Office" },
                    new UnifyRoleMap { Id = 4, Role = UnifyRole.NonTeachingStaff, Mapping = MappingType.GroupMembership, SearchString = "AllStaff" }
                },
                IsCC4Installed = isCC4Installed
            };
            extract.AdSearchPath = adSearchPath;
            extract.Policy = policy;
            extract.DefaultPassword = "Welcome1";
            extract.CSVSavePath = folder;
            e = new DoWorkEventArgs(null);
            // Called on the test thread instead of through RunWorkerAsync, so the extract has run
            // when the call returns and e can be read at once.
            extract.IdentifyADUsers(new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true }, e);
            return extract;
        }

        [Fact]
        public void Extraction_WritesEnabledUsersWithARoleSortedWithCC4Data()
        {
            DoWorkEventArgs e;
            ADUserExtract extract = Run(Domain, Password.Default, true, out e);

            Assert.Equal(ADResultFlags.Completed, e.Result);
            // Rows are grouped by role in the order Student, NonTeachingStaff, TeachingStaff, and
            // each group is in user-name order here. MisId joins the CC4 numbers as UPN:x|ULN:y
            // and drops a missing part, giving an empty field when both are missing. YearOfEntry
            // is filled only for students. Gus Visitor, who is in the Users container, gets no
            // row.
            Assert.Equal(new[]
            {
                "PersonID,Username,Password,DisplayName,FirstName,LastName,Role,YearOfEntry,HomeEmailAddress,MisId",
                "6f1c2b0a-4d3e-4a5b-9c8d-000000000001,apupil,Welcome1,Amy Pupil,Amy,Pupil,Student,2019,apupil@school.local,UPN:A123456789012|ULN:9876543210",
                "6f1c2b0a-4d3e-4a5b-9c8d-000000000002,bpupil,Welcome1,Benoît Pupil,Benoît,Pupil,Student,2021,bpupil@school.local,",
                "6f1c2b0a-4d3e-4a5b-9c8d-000000000005,doffice,Welcome1,Dan Office,Dan,Office,NonTeachingStaff,,doffice@school.local,",
                "6f1c2b0a-4d3e-4a5b-9c8d-000000000006,eadmin,Welcome1,Eve Admin,Eve,Admin,NonTeachingStaff,,eadmin@school.local,",
                "6f1c2b0a-4d3e-4a5b-9c8d-000000000007,fsupport,Welcome1,Fay Support,Fay,Support,NonTeachingStaff,,fsupport@school.local,",
                "6f1c2b0a-4d3e-4a5b-9c8d-000000000004,cteacher,Welcome1,Cara Teacher,Cara,Teacher,TeachingStaff,,cteacher@school.local,UPN:T100"
            }, File.ReadAllLines(extract.CurrentFile));
            Assert.StartsWith("rmunify_", Path.GetFileName(extract.CurrentFile));
            // The per-role counts, 2 + 3 + 1, add up to the six data rows.
            Assert.Equal(2, extract.NumberOfUsers[UnifyRole.Student]);
            Assert.Equal(3, extract.NumberOfUsers[UnifyRole.NonTeachingStaff]);
            Assert.Equal(1, extract.NumberOfUsers[UnifyRole.TeachingStaff]);
            Assert.False(extract.FileOverSizeWarning);
            Assert.False(extract.RecordOverSizeWarning);
        }

        [Fact]
        public void Extraction_GivesRandomPasswordsAndNoCC4DataWithoutCC4()
        {
            DoWorkEventArgs e;
            ADUserExtract extract = Run(Domain, Password.Random, false, out e);

            string[][] rows = File.ReadAllLines(extract.CurrentFile).Skip(1).Select(l => l.Split(',')).ToArray();
            Assert.Equal(6, rows.Length);
            // Splitting on commas gives the right columns because no field here holds a comma, and
            // the password alphabet has none. The extract is expected to ask for 7 or 8
            // characters.
            Assert.All(rows, r => Assert.InRange(r[2].Length, 7, 8));
            // More than one distinct value shows that passwords differ from user to user, not one
            // random password for all six.
            Assert.True(rows.Select(r => r[2]).Distinct().Count() > 1);
            // Joining YearOfEntry and MisId checks both columns empty in one assertion when CC4 is
            // off.
            Assert.All(rows, r => Assert.Equal(string.Empty, r[7] + r[9]));
        }

        [Fact]
        public void Extraction_ReportsNoResultsForAPathWithoutUsers()
        {
            DoWorkEventArgs e;
            // This organisational unit holds no users, so the outcome is NoResults and no file is
            // made, leaving CurrentFile null.
            ADUserExtract extract = Run("localhost:10389/OU=Rooms,OU=School,DC=school,DC=local", Password.Default, false, out e);

            Assert.Equal(ADResultFlags.NoResults, e.Result);
            Assert.Null(extract.CurrentFile);
        }

        [Fact]
        public void DirectoryTree_ListsChildContainersAndUsersOnce()
        {
            Assert.Equal("school.local", ADHelper.DefaultDNSDomain);
            Assert.Equal("LDAP://" + Domain, ADHelper.RootDirectoryEntry.Path);

            // The Users path is the one in the last list, and its node's tag is later expected to
            // report InUse.
            ADContainer domain = new ADContainer(Domain, "school.local", "school.local/", new List<string> { "localhost:10389/CN=Users,DC=school,DC=local" });
            TreeNode node = domain.CreateTreeNode();
            // Populate runs twice to show that a second call adds no duplicate child nodes.
            domain.Populate();
            domain.Populate();
            Assert.Equal("school.local", node.Text);
            Assert.Equal(new[] { "School", "Users" }, node.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(t => t));
            TreeNode usersNode = node.Nodes.Cast<TreeNode>().Single(n => n.Text == "Users");
            Assert.True(((ADBase)usersNode.Tag).InUse);

            ((ADBase)usersNode.Tag).Populate();
            Assert.Equal(new[] { "Eve Admin", "Fay Support", "Gus Visitor" }, usersNode.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(t => t));
            Assert.All(usersNode.Nodes.Cast<TreeNode>(), n => Assert.IsType<ADUser>(n.Tag));
            // By text, Eve Admin sorts before School. The positive result therefore shows that
            // containers are placed ahead of users whatever their names.
            Assert.True(new ADTreeNodeComparer().Compare(usersNode.Nodes[0], node.Nodes.Cast<TreeNode>().Single(n => n.Text == "School")) > 0);
            Assert.Equal("localhost:10389/CN=Eve Admin,CN=Users,DC=school,DC=local", usersNode.Nodes.Cast<TreeNode>().Select(n => ((ADBase)n.Tag).DN).Min());
        }
    }
}
