/*
 * Saves and reads the reward catalog in the Reward table. The four id lists are stored as JSON
 * string arrays through JsonStringList. CreatedAt and ModifiedAt are taken from the database
 * clock, and on read the expiration and active dates are normalised by AsStoreLocalDay before
 * Reward.Restore rebuilds the domain object. GetAllEnabled filters on IsEnabled in SQL and checks
 * the active window in memory, after normalisation.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

/// <summary>Dapper-based SQL Server adapter for the Reward catalog.</summary>
public sealed class RewardRepository : IRewardRepository
{
    private readonly string _connectionString;
    public RewardRepository(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// A single MERGE runs without an explicit transaction. A matching Id overwrites every column
    /// and sets ModifiedAt, but it never touches CreatedAt. A new Id sets both timestamps from
    /// SYSDATETIMEOFFSET(). Each id list is written as a JSON array, for example ["A1","B2"], and
    /// an empty list is written as [].
    /// </summary>
    public void Save(Reward reward)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Execute(
            @"MERGE Reward AS target
              USING (SELECT @Id AS Id) AS source
              ON target.Id = source.Id
              WHEN MATCHED THEN UPDATE SET
                  Name = @Name, RewardType = @RewardType, PointsRequired = @PointsRequired, IsEnabled = @IsEnabled,
                  PercentValue = @PercentValue, DollarValue = @DollarValue, ExpirationDate = @ExpirationDate,
                  ActiveFrom = @ActiveFrom, ActiveTo = @ActiveTo, IsStackable = @IsStackable, StackingGroup = @StackingGroup,
                  EligibleProductIdsJson = @EligibleProductIdsJson, EligibleDepartmentIdsJson = @EligibleDepartmentIdsJson,
                  EligibleCategoryIdsJson = @EligibleCategoryIdsJson, RewardProductIdsJson = @RewardProductIdsJson,
                  MaximumDiscountValue = @MaximumDiscountValue, BuyQuantity = @BuyQuantity, GetQuantity = @GetQuantity,
                  MinimumPurchaseAmount = @MinimumPurchaseAmount, UsageLimitPerMember = @UsageLimitPerMember,
                  UsageLimitGlobal = @UsageLimitGlobal, UsageLimitPerDay = @UsageLimitPerDay, ModifiedAt = SYSDATETIMEOFFSET()
              WHEN NOT MATCHED THEN INSERT
                  (Id, Name, RewardType, PointsRequired, IsEnabled, PercentValue, DollarValue, ExpirationDate,
                   ActiveFrom, ActiveTo, IsStackable, StackingGroup, EligibleProductIdsJson, EligibleDepartmentIdsJson,
                   EligibleCategoryIdsJson, RewardProductIdsJson, MaximumDiscountValue, BuyQuantity, GetQuantity,
                   MinimumPurchaseAmount, UsageLimitPerMember, UsageLimitGlobal, UsageLimitPerDay, CreatedAt, ModifiedAt)
              VALUES
                  (@Id, @Name, @RewardType, @PointsRequired, @IsEnabled, @PercentValue, @DollarValue, @ExpirationDate,
                   @ActiveFrom, @ActiveTo, @IsStackable, @StackingGroup, @EligibleProductIdsJson, @EligibleDepartmentIdsJson,
                   @EligibleCategoryIdsJson, @RewardProductIdsJson, @MaximumDiscountValue, @BuyQuantity, @GetQuantity,
                   @MinimumPurchaseAmount, @UsageLimitPerMember, @UsageLimitGlobal, @UsageLimitPerDay, SYSDATETIMEOFFSET(), SYSDATETIMEOFFSET());",
            new
            {
                reward.Id, reward.Name, reward.RewardType, reward.PointsRequired, reward.IsEnabled,
                reward.PercentValue, reward.DollarValue, reward.ExpirationDate, reward.ActiveFrom, reward.ActiveTo,
                reward.IsStackable, reward.StackingGroup,
                EligibleProductIdsJson = JsonStringList.Serialize(reward.EligibleProductIds),
                EligibleDepartmentIdsJson = JsonStringList.Serialize(reward.EligibleDepartmentIds),
                EligibleCategoryIdsJson = JsonStringList.Serialize(reward.EligibleCategoryIds),
                RewardProductIdsJson = JsonStringList.Serialize(reward.RewardProductIds),
                reward.MaximumDiscountValue, reward.BuyQuantity, reward.GetQuantity, reward.MinimumPurchaseAmount,
                reward.UsageLimitPerMember, reward.UsageLimitGlobal, reward.UsageLimitPerDay
            });
    }

    /// <summary>
    /// Returns null when no row matches, and Dapper throws if several rows match.
    /// </summary>
    public Reward? FindById(Guid id)
    {
        using var connection = new SqlConnection(_connectionString);
        var row = connection.QuerySingleOrDefault<RewardRow>(
            "SELECT * FROM Reward WHERE Id = @id", new { id });
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// There is no ORDER BY. IsActiveAsOf sees dates already passed through AsStoreLocalDay, so a
    /// UTC-midnight boundary is judged at local midnight.
    /// </summary>
    public IReadOnlyList<Reward> GetAllEnabled(DateTimeOffset asOf)
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<RewardRow>("SELECT * FROM Reward WHERE IsEnabled = 1")
                         .Select(Map)
                         .Where(r => r.IsActiveAsOf(asOf))
                         .ToList();
    }

    /// <summary>
    /// Includes disabled and inactive rewards, ordered by Name.
    /// </summary>
    public IReadOnlyList<Reward> GetAll()
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<RewardRow>("SELECT * FROM Reward ORDER BY Name")
                         .Select(Map)
                         .ToList();
    }

    // Normalises a UTC date-only (midnight) or end-of-day-sentinel (23:59:59.9999999) value to the local
    // zone at that wall-clock, so a date picked in the admin UI keeps its calendar day on a UTC host.
    private static DateTimeOffset? AsStoreLocalDay(DateTimeOffset? value)
    {
        // A null value, or any value whose offset is not zero, is returned untouched.
        if (value is not { } d || d.Offset != TimeSpan.Zero) return value;
        var wall = d.TimeOfDay;
        // Only exact midnight or 23:59:59.9999999 is shifted; a UTC value of 14:30 is returned as
        // it is.
        if (wall != TimeSpan.Zero && wall != TimeSpan.FromDays(1) - TimeSpan.FromTicks(1)) return value;
        // Keeps the wall-clock time and swaps in the local offset in effect on that date. For
        // example, on a host at -05:00, midnight +00:00 becomes midnight -05:00: the same calendar
        // day, but an instant five hours later. On a UTC host the value is effectively unchanged.
        return new DateTimeOffset(d.DateTime, TimeZoneInfo.Local.GetUtcOffset(d.DateTime));
    }

    /// <summary>
    /// The three date fields pass through AsStoreLocalDay. Each JSON column is deserialized, and a
    /// JSON null gives an empty array while malformed JSON throws JsonException.
    /// </summary>
    private static Reward Map(RewardRow row) => Reward.Restore(
        row.Id, row.Name, row.RewardType, row.PointsRequired, row.IsEnabled,
        row.PercentValue, row.DollarValue, AsStoreLocalDay(row.ExpirationDate),
        AsStoreLocalDay(row.ActiveFrom), AsStoreLocalDay(row.ActiveTo),
        row.IsStackable, row.StackingGroup,
        JsonStringList.Deserialize(row.EligibleProductIdsJson),
        JsonStringList.Deserialize(row.EligibleDepartmentIdsJson),
        JsonStringList.Deserialize(row.EligibleCategoryIdsJson),
        JsonStringList.Deserialize(row.RewardProductIdsJson),
        row.MaximumDiscountValue, row.BuyQuantity, row.GetQuantity, row.MinimumPurchaseAmount,
        row.UsageLimitPerMember, row.UsageLimitGlobal, row.UsageLimitPerDay);

    /// <summary>
    /// The JSON properties default to "[]" so that a row lacking a column still deserializes to an
    /// empty list.
    /// </summary>
    private sealed class RewardRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string RewardType { get; set; } = string.Empty;
        public int PointsRequired { get; set; }
        public bool IsEnabled { get; set; }
        public decimal? PercentValue { get; set; }
        public decimal? DollarValue { get; set; }
        public DateTimeOffset? ExpirationDate { get; set; }
        public DateTimeOffset? ActiveFrom { get; set; }
        public DateTimeOffset? ActiveTo { get; set; }
        public bool IsStackable { get; set; }
        public string? StackingGroup { get; set; }
        public string EligibleProductIdsJson { get; set; } = "[]";
        public string EligibleDepartmentIdsJson { get; set; } = "[]";
        public string EligibleCategoryIdsJson { get; set; } = "[]";
        public string RewardProductIdsJson { get; set; } = "[]";
        public decimal? MaximumDiscountValue { get; set; }
        public int? BuyQuantity { get; set; }
        public int? GetQuantity { get; set; }
        public decimal? MinimumPurchaseAmount { get; set; }
        public int? UsageLimitPerMember { get; set; }
        public int? UsageLimitGlobal { get; set; }
        public int? UsageLimitPerDay { get; set; }
    }
}
