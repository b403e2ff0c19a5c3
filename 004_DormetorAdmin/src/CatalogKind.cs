using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    /// <summary>
    /// The three catalog shapes the import dialogs operate on.
    /// </summary>
    public enum CatalogKind
    {
        /// <summary>A <see cref="PosItem"/> import.</summary>
        Item,

        /// <summary>A <see cref="PosDepartment"/> import.</summary>
        Department,

        /// <summary>A <see cref="PosCategory"/> import.</summary>
        Category
    }
}
