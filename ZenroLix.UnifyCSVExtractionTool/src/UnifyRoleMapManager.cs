/*
 * Stores role mappings as Records elements in an XML file beside the program and offers read,
 * count, add, update, remove and reseed operations on them. Every method reads the file again: all
 * but the reseed go through LoadUnifyRoleXML, which creates an empty UnifyRoles file if none
 * exists. Each write saves the whole document back. Errors are caught inside each method and
 * returned as text in errorMessage (empty on success), alongside a null, zero or false result.
 * Record Ids need to be unique, because the Id lookups use SingleOrDefault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using System.IO;

using ZenroLix.Logging;

namespace ZenroLix.UnifyCSVExtractionTool
{
    class UnifyRoleMapManager
    {
        /// <summary>
        /// The role maps file in the Data folder beside the program, whatever the working directory.
        /// </summary>
        private static readonly string DataFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "UnifyRoleManager.xml");

        /// <summary>
        /// Creates the Data folder first so the Save in the catch has somewhere to write. A missing
        /// file is replaced by a saved empty UnifyRoles root, while other errors, such as malformed
        /// XML, propagate to the calling method's catch.
        /// </summary>
        private static XDocument LoadUnifyRoleXML()
        {
            XDocument doc = null;
            try
            {
                //Check if the data path exists, if not create it.
                if (!Directory.Exists(Path.GetDirectoryName(DataFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(DataFile));
                }
                doc = XDocument.Load(DataFile);
            }
            catch (FileNotFoundException)
            {
                doc = new XDocument(new XElement("UnifyRoles"));
                doc.Save(DataFile);
            }
            return doc;
        }

        /// <summary>
        /// Builds one UnifyRoleMap per Records element, at any depth, and returns them sorted by
        /// role; returns null with the exception text if the file or any record cannot be read.
        /// </summary>
        internal static List<UnifyRoleMap> GetUnifyRoleMap(out String errorMessage)
        {
            try
            {
                errorMessage = "";
                XDocument unifyRoleManager = LoadUnifyRoleXML();
                if (unifyRoleManager != null)
                {
                    // The query is deferred and runs at ToList inside the try, so a record missing
                    // a child element or Id, or holding a name Enum.Parse cannot match (case is
                    // ignored), fails the whole call rather than being skipped.
                    var records = from member in unifyRoleManager.Descendants("Records")
                                  select new UnifyRoleMap
                                  {
                                      Role = (UnifyRole)Enum.Parse(typeof(UnifyRole), member.Descendants("UnifyRole").First().Value, true),
                                      Mapping = (MappingType)Enum.Parse(typeof(MappingType), member.Descendants("MappingType").First().Value, true),
                                      SearchString = member.Descendants("SearchString").First().Value,
                                      Id = Convert.ToInt32(member.Attribute("Id").Value),
                                  };
                    // Sorting on the enum uses its numeric value, Student, NonTeachingStaff,
                    // TeachingStaff, then Unknown, and records with the same role keep file order
                    // because LINQ orderby is stable.
                    return (from member in records orderby member.Role select member).ToList();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Counts Records elements at any depth; a result of 0 means either an empty file or an
        /// error, told apart only by errorMessage.
        /// </summary>
        internal static int GetUnifyRoleCount(out String errorMessage)
        {

            try
            {
                errorMessage = "";
                XDocument unifyRoleManager = LoadUnifyRoleXML();
                if (unifyRoleManager != null)
                {
                    return unifyRoleManager.Descendants("Records").Count();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return 0;
        }

        /// <summary>
        /// Returns null with an empty errorMessage when no record has this Id, and null with the
        /// exception text when more than one does, since SingleOrDefault throws on duplicates.
        /// </summary>
        internal static UnifyRoleMap GetSelectedUnifyRole(int id, out String errorMessage)
        {
            try
            {
                errorMessage = "";
                XDocument unifyRoleManager = LoadUnifyRoleXML();
                if (unifyRoleManager != null)
                {
                    // The explicit int conversion throws when a record has no Id attribute, which
                    // also ends in the catch.
                    return (from member in unifyRoleManager.Descendants("Records")
                                   where (int)member.Attribute("Id") == id
                                  select new UnifyRoleMap
                                  {
                                      Role = (UnifyRole)Enum.Parse(typeof(UnifyRole), member.Descendants("UnifyRole").First().Value, true),
                                      Mapping = (MappingType)Enum.Parse(typeof(MappingType), member.Descendants("MappingType").First().Value, true),
                                      SearchString = member.Descendants("SearchString").First().Value,
                                      Id = Convert.ToInt32(member.Attribute("Id").Value),
                                  }).SingleOrDefault();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Looks only at Records elements directly under the UnifyRoles root, overwrites the three
        /// child values of the one matching role.Id, then saves; the Id itself is never changed.
        /// </summary>
        internal static bool UpdateUnifyRole(UnifyRoleMap role, out String errorMessage)
        {
            bool boolReturn = false;
            errorMessage = "";
            XDocument unifyRoleManager = null;
            IEnumerable<XElement> records = null;
            try
            {
                unifyRoleManager = LoadUnifyRoleXML();
                records = unifyRoleManager.Element("UnifyRoles").Elements("Records");
                XElement record = records.Where(member => Convert.ToInt32(member.Attribute("Id").Value) == role.Id).SingleOrDefault();
                if (record != null)
                {
                    // SetElementValue stores the enum's name as text, the same form Enum.Parse
                    // reads back, and adds the child element if it is missing.
                    record.SetElementValue("UnifyRole", role.Role);
                    record.SetElementValue("MappingType", role.Mapping);
                    record.SetElementValue("SearchString", role.SearchString);
                    unifyRoleManager.Save(DataFile);
                    boolReturn = true;
                }
                else
                {
                    boolReturn = false;
                    errorMessage = "No records found for edit.";
                }
            }
            catch (Exception ex)
            {
                boolReturn = false;
                errorMessage = ex.Message;
            }
            return boolReturn;
        }

        /// <summary>
        /// Deletes the record with this Id and saves; an Id that is not found returns false with an
        /// empty errorMessage, whereas UpdateUnifyRole sets a message.
        /// </summary>
        internal static bool RemoveUnifyRole(int id, out String errorMessage)
        {
            bool boolReturn = false;
            errorMessage = "";
            XDocument unifyRoleManager = null;
            try
            {
                unifyRoleManager = LoadUnifyRoleXML();
                if (unifyRoleManager!=null)
                {
                    XElement record = unifyRoleManager.Descendants("Records").Where(member => Convert.ToInt32(member.Attribute("Id").Value) == id).SingleOrDefault();
                    if (record != null)
                    {
                         record.Remove();
                        unifyRoleManager.Save(DataFile);
                        boolReturn = true;
                    }
                }
            }
            catch (Exception ex)
            {
                boolReturn = false;
                errorMessage = ex.Message;
            }
            return boolReturn;
        }

        /// <summary>
        /// Appends a new Records element and saves; role.Id is written as given, without checking
        /// it against existing Ids.
        /// </summary>
        internal static bool AddUnifyRole(UnifyRoleMap role, out String errorMessage)
        {
            bool boolReturn = false;
            errorMessage = "";
            try
            {
                XDocument unifyRoleManager = LoadUnifyRoleXML();
                IEnumerable<XElement> roots = unifyRoleManager.Descendants("UnifyRoles");
                if (roots != null)
                {
                    XElement record = new XElement("Records",
                        new XAttribute("Id", role.Id),
                        new XElement("UnifyRole", role.Role.ToString()),
                        new XElement("MappingType", role.Mapping),
                        new XElement("SearchString", role.SearchString));

                    // Adds under the last UnifyRoles element; Last() throws when the document has
                    // none, and the catch reports that as the error.
                    roots.Last().Add(record);
                    unifyRoleManager.Save(DataFile);
                    boolReturn = true;
                }
                else
                {
                    boolReturn = false;
                    errorMessage = "No records added.";
                }
            }
            catch (Exception ex)
            {
                boolReturn = false;
                errorMessage = ex.Message;
            }
            return boolReturn;
        }

        /// <summary>
        /// Returns one more than the largest Id, so Ids 1, 2 and 5 give 6. With no records, Max
        /// throws, the empty catch leaves id at 0 and the result is 1; a read error also gives 1.
        /// </summary>
        internal static int UnifyRoleGetHighestId()
        {
            int id = 0;
            try
            {
                XDocument unifyRoleManager = LoadUnifyRoleXML();
                if (unifyRoleManager != null)
                {
                    id = (from member in unifyRoleManager.Descendants("Records") select Convert.ToInt32(member.Attribute("Id").Value)).Max();
                }
            }
            catch (Exception)
            {
            }
            return id + 1;
        }

        /// <summary>
        /// Builds a fresh document with three fixed ProfilePath mappings, Ids 1 to 3, without
        /// reading the existing file.
        /// </summary>
        internal static void PopulatePredefinedCC4Roles(out String errorMessage)
        {
            errorMessage = "";
            try
            {
                XDocument unifyRoleManager = new XDocument(new XElement("UnifyRoles"));
                unifyRoleManager.Element("UnifyRoles").Add(new XElement("Records",
                        new XAttribute("Id", 1),
                        new XElement("UnifyRole", "NonTeachingStaff"),
                        new XElement("MappingType", "ProfilePath"),
                        new XElement("SearchString", "RMNonTeacherProfiles")));

                unifyRoleManager.Element("UnifyRoles").Add(new XElement("Records",
                        new XAttribute("Id", 2),
                        new XElement("UnifyRole", "Student"),
                        new XElement("MappingType", "ProfilePath"),
                        new XElement("SearchString", "RMStudentProfiles")));

                unifyRoleManager.Element("UnifyRoles").Add(new XElement("Records",
                        new XAttribute("Id", 3),
                        new XElement("UnifyRole", "TeachingStaff"),
                        new XElement("MappingType", "ProfilePath"),
                        new XElement("SearchString", "RMTeacherProfiles")));

                // Save replaces DataFile in full, discarding earlier records, so a later
                // UnifyRoleGetHighestId returns 4.
                unifyRoleManager.Save(DataFile);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
        }



    }
}
