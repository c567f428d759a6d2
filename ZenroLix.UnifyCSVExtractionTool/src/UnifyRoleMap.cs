namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// One role map: users matching SearchString by the Mapping type are given Role.
    /// </summary>
    public class UnifyRoleMap
    {
        public int Id { get; set; }
        public UnifyRole Role { get; set; }
        public MappingType Mapping { get; set; }
        public string SearchString { get; set; }
    }
}
