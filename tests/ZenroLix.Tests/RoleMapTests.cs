/*
 * Takes UnifyRoleMapManager through a full cycle on its XML data file in the program's Data
 * folder. The test deletes the file, then adds three maps, lists them, edits one, fails an edit
 * for an unknown id, removes one, and finally fills in the predefined roles. It runs from a fresh
 * temporary working directory to show that the data file is found beside the program.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZenroLix.UnifyCSVExtractionTool;

namespace ZenroLix.Tests
{
    /// <summary>
    /// Shares the Process collection, so it never runs alongside the logging tests.
    /// </summary>
    [Collection("Process")]
    public class RoleMapTests
    {
        /// <summary>
        /// UnifyRoleGetHighestId gives one more than the largest stored id: 1 for an empty file and
        /// 4 after ids 1 to 3. Each new map therefore gets the next free id.
        /// </summary>
        private static UnifyRoleMap NewRole(UnifyRole role, MappingType mapping, string searchString)
        {
            return new UnifyRoleMap { Id = UnifyRoleMapManager.UnifyRoleGetHighestId(), Role = role, Mapping = mapping, SearchString = searchString };
        }

        [Fact]
        public void RoleMaps_AreAddedListedEditedAndRemovedInTheDataFile()
        {
            // Run from another working directory: the data file stays beside the program.
            string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "UnifyRoleManager.xml");
            string workingDirectory = Environment.CurrentDirectory;
            // The GUID-named temporary folder means no data file can be found relative to the
            // working directory.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                File.Delete(dataFile);
                string errorMessage;
                // A missing data file counts as zero maps, and ids start at 1.
                Assert.Equal(0, UnifyRoleMapManager.GetUnifyRoleCount(out errorMessage));
                Assert.Equal(1, UnifyRoleMapManager.UnifyRoleGetHighestId());

                Assert.True(UnifyRoleMapManager.AddUnifyRole(NewRole(UnifyRole.TeachingStaff, MappingType.GroupMembership, "Teachers"), out errorMessage));
                Assert.True(UnifyRoleMapManager.AddUnifyRole(NewRole(UnifyRole.Student, MappingType.ProfilePath, "RMStudentProfiles"), out errorMessage));
                Assert.True(UnifyRoleMapManager.AddUnifyRole(NewRole(UnifyRole.NonTeachingStaff, MappingType.OrganisationalUnit, "Office"), out errorMessage));
                Assert.Equal(string.Empty, errorMessage);
                Assert.True(File.Exists(dataFile));
                Assert.Equal(3, UnifyRoleMapManager.GetUnifyRoleCount(out errorMessage));
                Assert.Equal(4, UnifyRoleMapManager.UnifyRoleGetHighestId());
                // Ids 1, 2 and 3 were added as TeachingStaff, Student and NonTeachingStaff. The
                // list comes back as Student, NonTeachingStaff, TeachingStaff, which is not the
                // order they were added.
                Assert.Equal(new[] { 2, 3, 1 }, UnifyRoleMapManager.GetUnifyRoleMap(out errorMessage).Select(r => r.Id));

                UnifyRoleMap teachers = UnifyRoleMapManager.GetSelectedUnifyRole(1, out errorMessage);
                Assert.Equal(MappingType.GroupMembership, teachers.Mapping);
                teachers.Mapping = MappingType.OrganisationalUnit;
                teachers.SearchString = "Teachers OU";
                Assert.True(UnifyRoleMapManager.UpdateUnifyRole(teachers, out errorMessage));
                UnifyRoleMap edited = UnifyRoleMapManager.GetSelectedUnifyRole(1, out errorMessage);
                Assert.Equal(MappingType.OrganisationalUnit, edited.Mapping);
                Assert.Equal("Teachers OU", edited.SearchString);

                // An update for an id that is not stored returns false with this message.
                Assert.False(UnifyRoleMapManager.UpdateUnifyRole(new UnifyRoleMap { Id = 99, Role = UnifyRole.Student, SearchString = "x" }, out errorMessage));
                Assert.Equal("No records found for edit.", errorMessage);

                // Removes the Student map, which has id 2.
                Assert.True(UnifyRoleMapManager.RemoveUnifyRole(2, out errorMessage));
                Assert.Equal(new[] { 3, 1 }, UnifyRoleMapManager.GetUnifyRoleMap(out errorMessage).Select(r => r.Id));

                UnifyRoleMapManager.PopulatePredefinedCC4Roles(out errorMessage);
                Assert.Equal(new[] { "RMStudentProfiles", "RMNonTeacherProfiles", "RMTeacherProfiles" },
                    UnifyRoleMapManager.GetUnifyRoleMap(out errorMessage).Select(r => r.SearchString));
                // After the predefined roles are filled in, exactly three maps remain with these
                // search strings, and the highest id stays at 3.
                Assert.Equal(4, UnifyRoleMapManager.UnifyRoleGetHighestId());
            }
            finally
            {
                // Restores the working directory even when an assertion fails, because later tests
                // run in the same process.
                Environment.CurrentDirectory = workingDirectory;
            }
        }
    }
}
