namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// One directory user as written to the CSV file, with the directory fields the extract reads.
    /// </summary>
    public class UnifyUser
    {
        public string PersonID { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public UnifyRole Role { get; set; }
        public string YearOfEntry { get; set; }
        public string HomeEmailAddress { get; set; }
        public string MisId { get; set; }
        public string ProfilePath { get; set; }
        public string DistinguishedName { get; set; }
        public int UserAccountControl { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// The password is left out, as this goes to the log.
        /// </summary>
        public override string ToString()
        {
            return string.Format("PersonID: {0}, UserName: {1}, DisplayName: {2}, Role: {3}, ProfilePath: {4}, DistinguishedName: {5}",
                PersonID, UserName, DisplayName, Role, ProfilePath, DistinguishedName);
        }
    }
}
