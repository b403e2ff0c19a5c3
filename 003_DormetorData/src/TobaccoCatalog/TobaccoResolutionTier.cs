namespace Dormetor.Data.TobaccoCatalog;

/// <summary>
/// The tier that resolved a tobacco UPC, in the order the resolver tries them.
/// </summary>
public enum TobaccoResolutionTier
{
    TalrizoCache,
    LocalCache,
    VendorCatalog,
    PosDepartmentDefault,
    ManualCatalog
}
