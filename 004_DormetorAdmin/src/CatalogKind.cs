namespace Dormetor.Admin
{
    /// <summary>
    /// The three catalog shapes the catalog picker operates on.
    /// </summary>
    public enum CatalogKind
    {
        /// <summary>A POS item.</summary>
        Item,

        /// <summary>A POS department.</summary>
        Department,

        /// <summary>A POS category.</summary>
        Category
    }
}
