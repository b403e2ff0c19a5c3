/*
 * Maps UPCs to tobacco product details by trying sources in a fixed order. The order is: the
 * TalrizoPricingCache table, the local catalog cache, the catalog client, the POS item's
 * department default, and finally manually entered products. Each tier adds to one shared resolved
 * dictionary, keyed by the UPC as the caller gave it, and the next tier receives only the UPCs
 * still missing. UPCs the POS tier cannot place go into the unresolved list with a reason. The
 * manual tier then removes any entry it resolves from that list.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Data.Pos;
using Dormetor.Data.ScanData;
using Dormetor.Domain;

namespace Dormetor.Data.TobaccoCatalog;

public sealed class TobaccoProductResolver
{
  private readonly string _connectionString;
  private readonly ITobaccoCatalogClient _catalogClient;

  public TobaccoProductResolver(string connectionString, ITobaccoCatalogClient? catalogClient = null)
  {
    _connectionString = connectionString;
    _catalogClient = catalogClient ?? new TobaccoCatalogClient();
  }

  public async Task<TobaccoProductResolution> ResolveAsync(IReadOnlyList<string> upcs, string? licenseServerBaseUrl, string itemTableName, string departmentTableName, string categoryTableName)
  {
    var resolved = new Dictionary<string, ResolvedTobaccoProduct>();
    // Duplicate input UPCs are dropped here, so each UPC is looked up and reported at most once.
    var remaining = upcs.Distinct().ToList();

    ResolveTalrizoTier(remaining, resolved);
    remaining = remaining.Where(u => !resolved.ContainsKey(u)).ToList();

    var localCacheRepository = new TobaccoCatalogCacheRepository(_connectionString);
    ResolveLocalCacheTier(remaining, localCacheRepository, resolved);
    remaining = remaining.Where(u => !resolved.ContainsKey(u)).ToList();

    // The catalog client is not called when the two cache tiers have already resolved everything.
    if (remaining.Count > 0)
    {
      await ResolveVendorCatalogTierAsync(remaining, licenseServerBaseUrl, localCacheRepository, resolved);
      remaining = remaining.Where(u => !resolved.ContainsKey(u)).ToList();
    }

    var unresolved = new List<(string Upc, string Reason)>();
    // Only the POS tier fills unresolved, so with no remaining UPCs it stays empty and the manual
    // tier is skipped.
    if (remaining.Count > 0)
    {
      ResolvePosDepartmentDefaultTier(remaining, itemTableName, departmentTableName, categoryTableName, resolved, unresolved);
    }

    if (unresolved.Count > 0)
    {
      ResolveManualCatalogTier(unresolved, departmentTableName, categoryTableName, resolved);
    }

    return new TobaccoProductResolution(resolved, unresolved);
  }

  private sealed class TalrizoCacheRow
  {
    public string Upc { get; set; } = string.Empty;
    public string? SkuGuid { get; set; }
    public string? SkuName { get; set; }
    public string? Uom { get; set; }
    public decimal? ConversionFactor { get; set; }
    public string? OperatingCompany { get; set; }
    public string? LoyaltyPromotionCode { get; set; }
  }

  private void ResolveTalrizoTier(IReadOnlyList<string> upcs, Dictionary<string, ResolvedTobaccoProduct> resolved)
  {
    if (upcs.Count == 0)
    {
      return;
    }

    // Each requested UPC is queried both as given and in its padded 12-digit form, in batches for
    // the IN list.
    var byLookupKey = BuildLookupKeyMap(upcs);
    using (var connection = new SqlConnection(_connectionString))
    {
      foreach (var batch in SqlParameterBatch.Batches(byLookupKey.Keys))
      {
        var matches = connection.Query<TalrizoCacheRow>(
          "SELECT Upc, SkuGuid, SkuName, Uom, ConversionFactor, OperatingCompany, LoyaltyPromotionCode FROM TalrizoPricingCache WHERE Upc IN @upcs",
          new { upcs = batch });

        foreach (var match in matches)
        {
          // Each row maps back to the UPC the caller asked for. For example, "12345" requested and
          // stored as "000000012345" is resolved under "12345".
          if (!byLookupKey.TryGetValue(match.Upc, out var requestedUpc))
          {
            continue;
          }

          var manufacturerName = TalrizoOperatingCompanyInfo.GetManufacturerName(match.OperatingCompany);
          // A row whose operating company has no known manufacturer name is skipped, which leaves
          // that UPC for the later tiers.
          if (manufacturerName is null)
          {
            continue;
          }

          // Missing fields fall back as follows: SKU code and name to the requested UPC, unit to
          // "Each", a null or non-positive conversion factor to 1, and category to "TOBACCO".
          resolved[requestedUpc] = new ResolvedTobaccoProduct(
            match.SkuGuid ?? requestedUpc,
            string.IsNullOrWhiteSpace(match.SkuName) ? requestedUpc : match.SkuName!,
            string.IsNullOrWhiteSpace(match.Uom) ? "Each" : match.Uom!,
            (match.ConversionFactor is { } factor && factor > 0m) ? factor : 1m,
            manufacturerName,
            TalrizoOperatingCompanyInfo.GetCategoryCode(match.OperatingCompany) ?? "TOBACCO",
            TobaccoResolutionTier.TalrizoCache,
            match.LoyaltyPromotionCode);
        }
      }
    }
  }

  private static void ResolveLocalCacheTier(IReadOnlyList<string> upcs, TobaccoCatalogCacheRepository localCacheRepository, Dictionary<string, ResolvedTobaccoProduct> resolved)
  {
    if (upcs.Count == 0)
    {
      return;
    }

    var byLookupKey = BuildLookupKeyMap(upcs);
    var cachedEntries = localCacheRepository.GetByUpcs(byLookupKey.Keys.ToList());
    foreach (var entry in cachedEntries.Values)
    {
      if (byLookupKey.TryGetValue(entry.Upc, out var requestedUpc))
      {
        resolved[requestedUpc] = ToResolvedProduct(entry, TobaccoResolutionTier.LocalCache);
      }
    }
  }

  private async Task ResolveVendorCatalogTierAsync(IReadOnlyList<string> upcs, string? licenseServerBaseUrl, TobaccoCatalogCacheRepository localCacheRepository, Dictionary<string, ResolvedTobaccoProduct> resolved)
  {
    if (upcs.Count == 0)
    {
      return;
    }

    var byLookupKey = BuildLookupKeyMap(upcs);
    var matches = new List<TobaccoCatalogCacheEntry>();
    // Keys go to the catalog client batch by batch, and the results of all batches are collected
    // before anything is stored.
    foreach (var batch in SqlParameterBatch.Batches(byLookupKey.Keys))
    {
      matches.AddRange(await _catalogClient.LookupAsync(licenseServerBaseUrl, batch));
    }

    // Every match is written to the local cache before mapping, so on a later call the same UPCs
    // resolve in ResolveLocalCacheTier without a client lookup.
    localCacheRepository.UpsertMany(matches);

    foreach (var entry in matches)
    {
      if (byLookupKey.TryGetValue(entry.Upc, out var requestedUpc))
      {
        resolved[requestedUpc] = ToResolvedProduct(entry, TobaccoResolutionTier.VendorCatalog);
      }
    }
  }

  private void ResolvePosDepartmentDefaultTier(IReadOnlyList<string> upcs, string itemTableName, string departmentTableName, string categoryTableName, Dictionary<string, ResolvedTobaccoProduct> resolved, List<(string Upc, string Reason)> unresolved)
  {
    var posAdapter = new PosCatalogAdapter();
    // ToDictionary throws if two configured departments share a DepartmentId.
    var manufacturerByDepartmentId = new ScanDataTobaccoDepartmentRepository(_connectionString)
      .GetAll()
      .ToDictionary(d => d.DepartmentId, d => d.DefaultManufacturer);

    Dictionary<int, string>? departmentNamesById = null;
    Dictionary<int, string>? categoryNamesById = null;

    var itemsByLookupKey = posAdapter.GetItemsByLookupCodes(_connectionString, itemTableName, upcs);

    foreach (var upc in upcs)
    {
      if (!itemsByLookupKey.TryGetValue(upc, out var item))
      {
        unresolved.Add((upc, "Not found in Talrizo's pricing data, the vendor tobacco catalog, or RMH's Item table."));
        continue;
      }

      // A UPC is reported as unresolved rather than given a guessed manufacturer in any of three
      // cases: its item has no department, the department is not configured, or the default
      // manufacturer is blank.
      if (!item.DepartmentID.HasValue || !manufacturerByDepartmentId.TryGetValue(item.DepartmentID.Value, out var manufacturer) || string.IsNullOrWhiteSpace(manufacturer))
      {
        unresolved.Add((upc, "No default Manufacturer configured for this item's tobacco Department (Scan Data tab > Tobacco Departments)."));
        continue;
      }

      // Name tables load only once, when the first item passes the manufacturer check; a run where
      // no item passes issues no name queries.
      if (departmentNamesById is null)
      {
        departmentNamesById = posAdapter.GetDepartments(_connectionString, departmentTableName).ToDictionary(d => d.Id, d => d.Name);
      }

      if (categoryNamesById is null)
      {
        categoryNamesById = posAdapter.GetCategories(_connectionString, categoryTableName).ToDictionary(c => c.Id, c => c.Name);
      }

      // Category falls back from the item's category name, to its department name, to "TOBACCO".
      // For example, CategoryID 7 missing from the category table with DepartmentID 3 named
      // "Cigarettes" gives "Cigarettes".
      string category;
      if (item.CategoryID.HasValue && categoryNamesById.TryGetValue(item.CategoryID.Value, out var categoryName))
      {
        category = categoryName;
      }
      else
      {
        category = departmentNamesById.TryGetValue(item.DepartmentID.Value, out var departmentName) ? departmentName : "TOBACCO";
      }

      // The POS item Id becomes the SKU code, and every product from this tier counts as one
      // consumer unit in the unit "Each".
      resolved[upc] = new ResolvedTobaccoProduct(
        item.Id.ToString(),
        string.IsNullOrWhiteSpace(item.Description) ? upc : item.Description!,
        UnitOfMeasure: "Each",
        ConsumerUnitsPerUnit: 1m,
        Manufacturer: manufacturer,
        Category: category,
        Tier: TobaccoResolutionTier.PosDepartmentDefault,
        LoyaltyPromotionCode: null);
    }
  }

  private void ResolveManualCatalogTier(List<(string Upc, string Reason)> unresolved, string departmentTableName, string categoryTableName, Dictionary<string, ResolvedTobaccoProduct> resolved)
  {
    var manualProductRepository = new ScanDataManualProductRepository(_connectionString);
    // Only the UPCs the POS tier gave up on are checked, all in one lookup.
    var manualProducts = manualProductRepository.GetByUpcs(unresolved.Select(u => u.Upc).ToList());
    if (manualProducts.Count == 0)
    {
      return;
    }

    var posAdapter = new PosCatalogAdapter();
    Dictionary<int, string>? departmentNames = null;
    Dictionary<int, string>? categoryNames = null;

    // The predicate both resolves and removes. It returns true after adding the manual product to
    // resolved, so that UPC leaves the unresolved list. UPCs without a manual entry keep their
    // reason.
    unresolved.RemoveAll(entry =>
    {
      if (!manualProducts.TryGetValue(entry.Upc, out var manual))
      {
        return false;
      }

      // Name tables load at most once, on the first UPC that has a manual entry.
      departmentNames ??= posAdapter.GetDepartments(_connectionString, departmentTableName).ToDictionary(d => d.Id, d => d.Name);
      categoryNames ??= posAdapter.GetCategories(_connectionString, categoryTableName).ToDictionary(c => c.Id, c => c.Name);
      string category;
      if (manual.CategoryId.HasValue && categoryNames.TryGetValue(manual.CategoryId.Value, out var categoryName))
      {
        category = categoryName;
      }
      else
      {
        // Uses the same fallback order as the POS tier: category name, then department name, then
        // "TOBACCO".
        category = departmentNames.TryGetValue(manual.DepartmentId, out var departmentName) ? departmentName : "TOBACCO";
      }

      resolved[entry.Upc] = new ResolvedTobaccoProduct(
        manual.Upc,
        manual.Description,
        manual.UnitOfMeasure,
        manual.ConsumerUnitsPerUnit,
        manual.Manufacturer,
        Category: category,
        Tier: TobaccoResolutionTier.ManualCatalog,
        LoyaltyPromotionCode: null);
      return true;
    });
  }

  /// <summary>
  /// Shared by both cache-backed tiers. The description falls back to the UPC, and no loyalty
  /// promotion code is carried.
  /// </summary>
  private static ResolvedTobaccoProduct ToResolvedProduct(TobaccoCatalogCacheEntry entry, TobaccoResolutionTier tier)
  {
    return new ResolvedTobaccoProduct(
      entry.Upc,
      entry.Description ?? entry.Upc,
      entry.UnitOfMeasure,
      ConsumerUnitsPerUnitForUom(entry.UnitOfMeasure),
      entry.Manufacturer,
      entry.Category,
      tier,
      LoyaltyPromotionCode: null);
  }

  /// <summary>
  /// Matches are exact and case-sensitive: "Carton" gives 10, "Roll" gives 5, and any other or null
  /// unit gives 1.
  /// </summary>
  private static decimal ConsumerUnitsPerUnitForUom(string? unitOfMeasure)
  {
    return unitOfMeasure switch
    {
      "Carton" => 10m,
      "Roll" => 5m,
      _ => 1m
    };
  }

  /// <summary>
  /// Both the raw and the normalized form point to the original UPC, so a database match on either
  /// maps back to what was requested. When two inputs share a key, such as "12345" and "012345",
  /// the one listed later wins.
  /// </summary>
  private static Dictionary<string, string> BuildLookupKeyMap(IReadOnlyList<string> upcs)
  {
    var map = new Dictionary<string, string>(System.StringComparer.Ordinal);
    foreach (var upc in upcs)
    {
      map[upc] = upc;
      map[NormalizeUpc(upc)] = upc;
    }

    return map;
  }

  /// <summary>
  /// Only all-digit strings shorter than 12 are left-padded with zeros. "12345" becomes
  /// "000000012345", while "ABC123" and 12-digit strings pass unchanged.
  /// </summary>
  private static string NormalizeUpc(string upc)
  {
    return upc.Length < 12 && upc.All(char.IsDigit) ? upc.PadLeft(12, '0') : upc;
  }
}
