/*
 * Serializable holder of integer counts for directory groups and users, and for users created,
 * moved, unaccounted or deleted; each count starts at zero.
 */
using System;

namespace AldaNex.Enterprise.Models.Health
{
    [Serializable]
    public class DirectoryQueryResult
    {
        public int DirectoryGroupCount { get; set; }
        public int DirectoryUserCount { get; set; }
        public int CreatedUpdatedUserCount { get; set; }
        public int MovedOrOutOfScopeUserCount { get; set; }
        public int UnAccountedAldaNexUserCount { get; set; }
        public int DeletedDirectoryUserCount { get; set; }
        public int DeletedAldanexUserCount { get; set; }
    }
}
