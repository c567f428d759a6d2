namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// A directory object without children.
    /// </summary>
    internal abstract class ADLeaf : ADBase
    {
        protected ADLeaf(string dn, string name, string cName)
            : base(dn, name, cName)
        {
        }

        public override void Populate()
        {
        }
    }
}
