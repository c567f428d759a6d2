/*
 * Declares the shared enums and one interface used across the tool, covering selection states,
 * directory object kinds, image indexes, operation outcomes and the role, mapping and password
 * choices; it holds no logic.
 */
using System;
using System.Windows.Forms;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

namespace ZenroLix.UnifyCSVExtractionTool {
    internal enum GuiSelections {
        None,
        ComputerPolicies,
        UserPolicies,
        ComputerPolicy,
        UserPolicy
    }
    internal enum ADObjectType {
        Container,
        Computer,
        User,
        Group,
        ComputerContainer
    }
    /// <summary>
    /// Members take implicit values from 0 upward, so Blank is 0 and GroupGreyed is 13, and
    /// inserting a member shifts every later value.
    /// </summary>
    internal enum ImageIndexes {
        Blank,
        Folder,
        FolderGreyed,
        Policies,
        ComputerPolicies,
        UserPolicies,
        ComputerPolicy,
        UserPolicy,
        Computer,
        ComputerGreyed,
        User,
        UserGreyed,
        Group,
        GroupGreyed
    }
    public enum ADResultFlags {
        Completed,
        NoResults,
        ErrorOccured,
        CancelOperation
    }
    internal interface IFormBase {
        String ContainerFilter { get; set; }
        String ItemFilter { get; set; }
        ADObjectType ObjectType { get; set; }
    }
    public enum MappingType {
        ProfilePath,
        GroupMembership,
        OrganisationalUnit
    }
    public enum Password {
        Random,
        Default
    }
    /// <summary>
    /// Order matters, since GetUnifyRoleMap sorts maps by this enum's numeric value, putting
    /// Student first and Unknown last.
    /// </summary>
    public enum UnifyRole {
        Student,
        NonTeachingStaff,
        TeachingStaff,
        Unknown
    }
}
