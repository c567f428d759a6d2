/*
 * Tests the CC4 user-manager wrapper against CC4Site.xml in the program's folder. One test checks
 * that a connection is reported only while that file exists, moving it aside and back. The other
 * reads users by profile category and checks their attribute names and values. The Process
 * collection keeps these tests from running alongside ExtractionTests, which read the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZenroLix.CC4UserManager.Wrapper;

namespace ZenroLix.Tests
{
    [Collection("Process")]
    public class CC4WrapperTests
    {
        private static readonly string Store = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CC4Site.xml");

        [Fact]
        public void CanConnectToCC4_OnlyWithAStoreBesideTheProgram()
        {
            using (CC4UserManagerWrapper wrapper = new CC4UserManagerWrapper())
            {
                Assert.True(wrapper.CanConnectToCC4());
            }

            // The finally block moves the file back even when an assertion fails, so later tests
            // still find it.
            File.Move(Store, Store + ".away");
            try
            {
                using (CC4UserManagerWrapper wrapper = new CC4UserManagerWrapper())
                {
                    Assert.False(wrapper.CanConnectToCC4());
                    // Without the file, CanConnectToCC4 just reports false, but GetUsers throws
                    // FileNotFoundException instead of giving an empty result.
                    Assert.Throws<FileNotFoundException>(() => wrapper.GetUsers("RMSTUDENTPROFILES"));
                }
            }
            finally
            {
                File.Move(Store + ".away", Store);
            }
        }

        [Fact]
        public void GetUsers_GivesEachUserOfTheCategoryOnceWithAllAttributes()
        {
            using (CC4UserManagerWrapper wrapper = new CC4UserManagerWrapper())
            {
                IDictionary<string, IDictionary<string, string>> students = wrapper.GetUsers("RMSTUDENTPROFILES");
                Assert.Equal(new[] { "apupil", "bpupil" }, students.Keys.OrderBy(k => k));
                // Every user carries all nine attribute names in this order, even where the file
                // holds no value for one.
                Assert.Equal(new[] { "User.Name", "User.Server", "User.YearOfEntry", "User.ProvisioningNumber", "User.UniqueLearnerNumber",
                    "User.ProfilePath", "User.ParentOU", "User.GUID", "User.DXGUID" }, students["apupil"].Keys);
                Assert.Equal("2019", students["apupil"]["User.YearOfEntry"]);
                Assert.Equal("A123456789012", students["apupil"]["User.ProvisioningNumber"]);
                Assert.Equal("9876543210", students["apupil"]["User.UniqueLearnerNumber"]);
                Assert.Equal(9, students["bpupil"].Count);
                Assert.Equal("2021", students["bpupil"]["User.YearOfEntry"]);
                // An attribute the file lacks comes back as a null value, not as a missing key.
                Assert.Null(students["bpupil"]["User.ProvisioningNumber"]);

                IDictionary<string, IDictionary<string, string>> teachers = wrapper.GetUsers("RMTEACHERPROFILES");
                Assert.Equal("cteacher", teachers.Keys.Single());
                Assert.Equal("T100", teachers["cteacher"]["User.ProvisioningNumber"]);

                // The category is matched case-sensitively, so the lower-case form finds no users.
                Assert.Empty(wrapper.GetUsers("rmstudentprofiles"));
            }
        }
    }
}
