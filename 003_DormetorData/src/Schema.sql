-- Dormetor product tables, created beside the POS host's own tables (Customer, Item, Department,
-- Category, ItemTax, Cashier, RMH_LoginRole, RMH_ApplicationRole, CustomButtons), which are not
-- created here. SchemaInstaller runs this whole file as one command at every start, so it holds no
-- GO separators and each statement is skipped when its table or index already exists.
-- Enum values are stored by member name; *Json columns hold JSON string arrays.

IF OBJECT_ID(N'dbo.AdminRoleAccess', N'U') IS NULL
CREATE TABLE dbo.AdminRoleAccess (
    RoleName    nvarchar(200) NOT NULL CONSTRAINT PK_AdminRoleAccess PRIMARY KEY,
    IsFullAdmin bit           NOT NULL
);

IF OBJECT_ID(N'dbo.AdminRoleFeaturePermission', N'U') IS NULL
CREATE TABLE dbo.AdminRoleFeaturePermission (
    RoleName   nvarchar(200) NOT NULL,
    FeatureKey nvarchar(100) NOT NULL,
    Level      nvarchar(50)  NOT NULL,
    CONSTRAINT PK_AdminRoleFeaturePermission PRIMARY KEY (RoleName, FeatureKey)
);

IF OBJECT_ID(N'dbo.AdminUserAuth', N'U') IS NULL
CREATE TABLE dbo.AdminUserAuth (
    CashierID      int           NOT NULL CONSTRAINT PK_AdminUserAuth PRIMARY KEY,
    PasswordHash   nvarchar(200) NOT NULL,
    Salt           nvarchar(200) NOT NULL,
    Iterations     int           NOT NULL,
    FailedAttempts int           NOT NULL,
    LockedUntil    datetime2     NULL,
    CreatedAt      datetime2     NOT NULL,
    LastLoginAt    datetime2     NULL
);

IF OBJECT_ID(N'dbo.AgeRestrictionRule', N'U') IS NULL
CREATE TABLE dbo.AgeRestrictionRule (
    Id         uniqueidentifier NOT NULL CONSTRAINT PK_AgeRestrictionRule PRIMARY KEY,
    Name       nvarchar(200)    NOT NULL,
    IsEnabled  bit              NOT NULL,
    MinimumAge int              NOT NULL,
    ScopeType  nvarchar(50)     NOT NULL,
    ScopeId    nvarchar(max)    NULL
);

IF OBJECT_ID(N'dbo.AgeVerificationAuditLog', N'U') IS NULL
CREATE TABLE dbo.AgeVerificationAuditLog (
    Id                 uniqueidentifier NOT NULL CONSTRAINT PK_AgeVerificationAuditLog PRIMARY KEY,
    CashierId          nvarchar(50)     NOT NULL,
    [Timestamp]        datetimeoffset   NOT NULL,
    TransactionNumber  nvarchar(50)     NULL,
    ItemLookupCode     nvarchar(100)    NULL,
    MinimumAgeRequired int              NOT NULL,
    ComputedAge        int              NULL,
    Result             nvarchar(50)     NOT NULL
);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_AgeVerificationAuditLog_Timestamp' AND object_id = OBJECT_ID(N'dbo.AgeVerificationAuditLog'))
CREATE INDEX IX_AgeVerificationAuditLog_Timestamp ON dbo.AgeVerificationAuditLog ([Timestamp]);

IF OBJECT_ID(N'dbo.CustomRedemption', N'U') IS NULL
CREATE TABLE dbo.CustomRedemption (
    Id                   uniqueidentifier NOT NULL CONSTRAINT PK_CustomRedemption PRIMARY KEY,
    Scope                nvarchar(50)     NOT NULL,
    ProductId            nvarchar(100)    NULL,
    ItemDescription      nvarchar(200)    NULL,
    Quantity             decimal(18, 4)   NOT NULL,
    ValueCovered         decimal(18, 4)   NOT NULL,
    PointsUsed           int              NOT NULL,
    TransactionNumber    nvarchar(50)     NOT NULL,
    MemberAccountNumber  nvarchar(50)     NOT NULL,
    AuthorizingCashierId nvarchar(50)     NULL,
    CreatedAt            datetimeoffset   NOT NULL
);

IF OBJECT_ID(N'dbo.CustomRedemptionSettings', N'U') IS NULL
CREATE TABLE dbo.CustomRedemptionSettings (
    Id                         int           NOT NULL CONSTRAINT PK_CustomRedemptionSettings PRIMARY KEY,
    AuthorizedPosUserRolesJson nvarchar(max) NULL,
    Enabled                    bit           NOT NULL
);

IF OBJECT_ID(N'dbo.EarnRule', N'U') IS NULL
CREATE TABLE dbo.EarnRule (
    Id                 uniqueidentifier NOT NULL CONSTRAINT PK_EarnRule PRIMARY KEY,
    Name               nvarchar(200)    NOT NULL,
    RuleType           nvarchar(50)     NOT NULL,
    IsEnabled          bit              NOT NULL,
    DollarsPerPoint    decimal(18, 4)   NULL,
    ExpirationMonths   int              NULL,
    BonusType          nvarchar(50)     NULL,
    BonusMultiplier    decimal(18, 4)   NULL,
    FlatPointsPerUnit  int              NULL,
    ScopeType          nvarchar(50)     NULL,
    ScopeId            nvarchar(max)    NULL,
    TimeWindowType     nvarchar(50)     NULL,
    RecurringDayOfWeek int              NULL,
    RecurringStartTime time             NULL,
    RecurringEndTime   time             NULL,
    DateRangeStart     datetimeoffset   NULL,
    DateRangeEnd       datetimeoffset   NULL
);

IF OBJECT_ID(N'dbo.LoyaltyMember', N'U') IS NULL
CREATE TABLE dbo.LoyaltyMember (
    AccountNumber  nvarchar(50)   NOT NULL CONSTRAINT PK_LoyaltyMember PRIMARY KEY,
    EnrollmentDate datetimeoffset NOT NULL
);

IF OBJECT_ID(N'dbo.PointsLedgerEntry', N'U') IS NULL
CREATE TABLE dbo.PointsLedgerEntry (
    Id                  uniqueidentifier NOT NULL CONSTRAINT PK_PointsLedgerEntry PRIMARY KEY,
    MemberAccountNumber nvarchar(50)     NOT NULL,
    EntryType           nvarchar(50)     NOT NULL,
    Points              int              NOT NULL,
    OccurredAt          datetimeoffset   NOT NULL,
    ExpiresAt           datetimeoffset   NULL,
    Reference           nvarchar(max)    NULL
);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PointsLedgerEntry_MemberAccountNumber' AND object_id = OBJECT_ID(N'dbo.PointsLedgerEntry'))
CREATE INDEX IX_PointsLedgerEntry_MemberAccountNumber ON dbo.PointsLedgerEntry (MemberAccountNumber);

IF OBJECT_ID(N'dbo.Reward', N'U') IS NULL
CREATE TABLE dbo.Reward (
    Id                        uniqueidentifier NOT NULL CONSTRAINT PK_Reward PRIMARY KEY,
    Name                      nvarchar(200)    NOT NULL,
    RewardType                nvarchar(50)     NOT NULL,
    PointsRequired            int              NOT NULL,
    IsEnabled                 bit              NOT NULL,
    PercentValue              decimal(18, 4)   NULL,
    DollarValue               decimal(18, 4)   NULL,
    ExpirationDate            datetimeoffset   NULL,
    ActiveFrom                datetimeoffset   NULL,
    ActiveTo                  datetimeoffset   NULL,
    IsStackable               bit              NOT NULL,
    StackingGroup             nvarchar(100)    NULL,
    EligibleProductIdsJson    nvarchar(max)    NOT NULL,
    EligibleDepartmentIdsJson nvarchar(max)    NOT NULL,
    EligibleCategoryIdsJson   nvarchar(max)    NOT NULL,
    RewardProductIdsJson      nvarchar(max)    NOT NULL,
    MaximumDiscountValue      decimal(18, 4)   NULL,
    BuyQuantity               int              NULL,
    GetQuantity               int              NULL,
    MinimumPurchaseAmount     decimal(18, 4)   NULL,
    UsageLimitPerMember       int              NULL,
    UsageLimitGlobal          int              NULL,
    UsageLimitPerDay          int              NULL,
    CreatedAt                 datetimeoffset   NOT NULL,
    ModifiedAt                datetimeoffset   NOT NULL
);

IF OBJECT_ID(N'dbo.ScanDataCapturedLine', N'U') IS NULL
CREATE TABLE dbo.ScanDataCapturedLine (
    Id                      uniqueidentifier NOT NULL CONSTRAINT PK_ScanDataCapturedLine PRIMARY KEY,
    TransactionNumber       int              NOT NULL,
    TransactionDate         date             NOT NULL,
    TransactionTime         time             NOT NULL,
    WeekEndingDate          date             NOT NULL,
    Upc                     nvarchar(50)     NOT NULL,
    DepartmentId            int              NULL,
    CategoryId              int              NULL,
    QuantitySold            decimal(18, 4)   NOT NULL,
    FinalSalesPrice         decimal(18, 4)   NOT NULL,
    MultipackDiscountAmount decimal(18, 4)   NULL,
    LoyaltyDiscountAmount   decimal(18, 4)   NULL,
    LoyaltyId               nvarchar(100)    NULL,
    CapturedAtUtc           datetime2        NOT NULL
);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ScanDataCapturedLine_WeekEndingDate' AND object_id = OBJECT_ID(N'dbo.ScanDataCapturedLine'))
CREATE INDEX IX_ScanDataCapturedLine_WeekEndingDate ON dbo.ScanDataCapturedLine (WeekEndingDate);

IF OBJECT_ID(N'dbo.ScanDataDiscountEvent', N'U') IS NULL
CREATE TABLE dbo.ScanDataDiscountEvent (
    Id                      uniqueidentifier NOT NULL CONSTRAINT PK_ScanDataDiscountEvent PRIMARY KEY,
    TransactionNumber       int              NOT NULL,
    TransactionDate         date             NOT NULL,
    TransactionTime         time             NOT NULL,
    Provider                nvarchar(100)    NOT NULL,
    MultipackDiscountAmount decimal(18, 4)   NOT NULL,
    LoyaltyDiscountAmount   decimal(18, 4)   NOT NULL,
    LoyaltyId               nvarchar(100)    NULL,
    CustomerName            nvarchar(200)    NULL,
    CapturedAtUtc           datetime2        NOT NULL
);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ScanDataDiscountEvent_TransactionDate' AND object_id = OBJECT_ID(N'dbo.ScanDataDiscountEvent'))
CREATE INDEX IX_ScanDataDiscountEvent_TransactionDate ON dbo.ScanDataDiscountEvent (TransactionDate);

IF OBJECT_ID(N'dbo.ScanDataExtensionSettings', N'U') IS NULL
CREATE TABLE dbo.ScanDataExtensionSettings (
    Id      int NOT NULL CONSTRAINT PK_ScanDataExtensionSettings PRIMARY KEY,
    Enabled bit NULL
);

IF OBJECT_ID(N'dbo.ScanDataManualProduct', N'U') IS NULL
CREATE TABLE dbo.ScanDataManualProduct (
    Upc                  nvarchar(50)   NOT NULL CONSTRAINT PK_ScanDataManualProduct PRIMARY KEY,
    Description          nvarchar(200)  NOT NULL,
    DepartmentId         int            NOT NULL,
    CategoryId           int            NULL,
    Manufacturer         nvarchar(200)  NOT NULL,
    UnitOfMeasure        nvarchar(50)   NOT NULL,
    ConsumerUnitsPerUnit decimal(18, 4) NOT NULL,
    ParentUpc            nvarchar(50)   NULL,
    ParentUnitQuantity   decimal(18, 4) NULL,
    CreatedAtUtc         datetime2      NOT NULL,
    UpdatedAtUtc         datetime2      NOT NULL
);

-- A row may first be created by SaveSftpPassword with only Id and the password, so
-- ReportAotScanData needs a default.
IF OBJECT_ID(N'dbo.ScanDataSettings', N'U') IS NULL
CREATE TABLE dbo.ScanDataSettings (
    Id                    int           NOT NULL CONSTRAINT PK_ScanDataSettings PRIMARY KEY,
    RetailControlNumber   nvarchar(100) NULL,
    StoreNumber           nvarchar(100) NULL,
    StoreName             nvarchar(200) NULL,
    StoreAddress          nvarchar(200) NULL,
    StoreCity             nvarchar(100) NULL,
    StoreState            nvarchar(50)  NULL,
    StoreZip4             nvarchar(20)  NULL,
    StoreTelephone        nvarchar(50)  NULL,
    ProviderName          nvarchar(200) NULL,
    SftpHost              nvarchar(200) NULL,
    SftpUsername          nvarchar(200) NULL,
    ReportAotScanData     bit           NOT NULL CONSTRAINT DF_ScanDataSettings_ReportAotScanData DEFAULT 0,
    LoyaltyPromotionCode  nvarchar(100) NULL,
    SftpEncryptedPassword nvarchar(max) NULL
);

IF OBJECT_ID(N'dbo.ScanDataTobaccoDepartment', N'U') IS NULL
CREATE TABLE dbo.ScanDataTobaccoDepartment (
    DepartmentId        int           NOT NULL CONSTRAINT PK_ScanDataTobaccoDepartment PRIMARY KEY,
    DefaultManufacturer nvarchar(200) NULL
);

IF OBJECT_ID(N'dbo.ScanDataUploadHistory', N'U') IS NULL
CREATE TABLE dbo.ScanDataUploadHistory (
    Id             uniqueidentifier NOT NULL CONSTRAINT PK_ScanDataUploadHistory PRIMARY KEY,
    WeekEndingDate date             NOT NULL,
    FileName       nvarchar(260)    NOT NULL,
    LineCount      int              NOT NULL,
    Success        bit              NOT NULL,
    ErrorMessage   nvarchar(max)    NULL,
    TriggerType    nvarchar(50)     NOT NULL,
    UploadedAtUtc  datetime2        NOT NULL
);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ScanDataUploadHistory_WeekEndingDate' AND object_id = OBJECT_ID(N'dbo.ScanDataUploadHistory'))
CREATE INDEX IX_ScanDataUploadHistory_WeekEndingDate ON dbo.ScanDataUploadHistory (WeekEndingDate);

-- Single row with Id 1; SingletonSettingUpsert inserts it with only Id and one column set.
IF OBJECT_ID(N'dbo.TalrizoDiscountSettings', N'U') IS NULL
CREATE TABLE dbo.TalrizoDiscountSettings (
    Id               int           NOT NULL CONSTRAINT PK_TalrizoDiscountSettings PRIMARY KEY,
    ReasonCode       nvarchar(100) NULL,
    Rcn              nvarchar(50)  NULL,
    ProxyBaseUrl     nvarchar(500) NULL,
    EaivMode         nvarchar(50)  NULL,
    DocumentIdColumn nvarchar(50)  NULL
);

IF OBJECT_ID(N'dbo.TalrizoPricingCache', N'U') IS NULL
CREATE TABLE dbo.TalrizoPricingCache (
    Id                         uniqueidentifier NOT NULL CONSTRAINT PK_TalrizoPricingCache PRIMARY KEY,
    Rcn                        nvarchar(50)     NOT NULL,
    SkuGuid                    nvarchar(100)    NULL,
    SkuName                    nvarchar(200)    NULL,
    Brand                      nvarchar(200)    NULL,
    Upc                        nvarchar(50)     NOT NULL CONSTRAINT UQ_TalrizoPricingCache_Upc UNIQUE,
    Uom                        nvarchar(50)     NULL,
    CycleCode                  nvarchar(20)     NULL,
    Msrp                       decimal(18, 4)   NULL,
    ManualPrice                decimal(18, 4)   NULL,
    MultipackAmount            decimal(18, 4)   NULL,
    MultipackMinQty            decimal(18, 4)   NULL,
    MultipackQuantityIncrement decimal(18, 4)   NULL,
    MultipackMaxQty            decimal(18, 4)   NULL,
    MultipackMaxAmount         decimal(18, 4)   NULL,
    LoyaltyAmount              decimal(18, 4)   NULL,
    LoyaltyMinQty              decimal(18, 4)   NULL,
    PulledAt                   datetime2        NOT NULL,
    PostedToItemAt             datetime2        NULL,
    HasUnreviewedChange        bit              NOT NULL,
    ChangeSummary              nvarchar(max)    NULL,
    ConversionFactor           decimal(18, 4)   NULL,
    OperatingCompany           nvarchar(20)     NULL,
    LoyaltyPromotionCode       nvarchar(100)    NULL,
    ParentUpc                  nvarchar(50)     NULL,
    ChildQuantity              decimal(18, 4)   NULL
);

IF OBJECT_ID(N'dbo.TobaccoCatalogCache', N'U') IS NULL
CREATE TABLE dbo.TobaccoCatalogCache (
    Upc           nvarchar(50)  NOT NULL CONSTRAINT PK_TobaccoCatalogCache PRIMARY KEY,
    Manufacturer  nvarchar(200) NULL,
    Brand         nvarchar(200) NULL,
    Description   nvarchar(200) NULL,
    Category      nvarchar(100) NULL,
    UnitOfMeasure nvarchar(50)  NULL,
    CachedAtUtc   datetime2     NOT NULL
);

IF OBJECT_ID(N'dbo.UnderCostAuditLog', N'U') IS NULL
CREATE TABLE dbo.UnderCostAuditLog (
    Id                   uniqueidentifier NOT NULL CONSTRAINT PK_UnderCostAuditLog PRIMARY KEY,
    CashierId            nvarchar(50)     NOT NULL,
    [Timestamp]          datetimeoffset   NOT NULL,
    TransactionNumber    nvarchar(50)     NULL,
    ItemLookupCode       nvarchar(100)    NULL,
    SellingPrice         decimal(18, 4)   NOT NULL,
    Cost                 decimal(18, 4)   NOT NULL,
    OverrideReason       nvarchar(max)    NULL,
    AuthorizingManagerId nvarchar(50)     NULL
);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_UnderCostAuditLog_Timestamp' AND object_id = OBJECT_ID(N'dbo.UnderCostAuditLog'))
CREATE INDEX IX_UnderCostAuditLog_Timestamp ON dbo.UnderCostAuditLog ([Timestamp]);

IF OBJECT_ID(N'dbo.UnderCostRule', N'U') IS NULL
CREATE TABLE dbo.UnderCostRule (
    Id                         uniqueidentifier NOT NULL CONSTRAINT PK_UnderCostRule PRIMARY KEY,
    Mode                       nvarchar(50)     NOT NULL,
    IsEnabled                  bit              NOT NULL,
    RequireOverrideReason      bit              NOT NULL,
    LogEveryOverride           bit              NOT NULL,
    StoreIdsJson               nvarchar(max)    NOT NULL,
    AuthorizedPosUserRolesJson nvarchar(max)    NOT NULL,
    MinimumMarginPercent       decimal(18, 4)   NULL,
    MinimumMarginAmount        decimal(18, 4)   NULL
);

-- EAIV submission queue (Talrizo/EaivSubmissionRepository): written by the POS, drained by the Admin.
IF OBJECT_ID(N'dbo.EaivSubmission', N'U') IS NULL
CREATE TABLE dbo.EaivSubmission (
    RequestGuid   uniqueidentifier NOT NULL CONSTRAINT PK_EaivSubmission PRIMARY KEY,
    OperatingMode nvarchar(50)     NOT NULL,
    AccountNumber nvarchar(50)     NULL,
    FirstName     nvarchar(100)    NULL,
    LastName      nvarchar(100)    NULL,
    Address1      nvarchar(200)    NULL,
    City          nvarchar(100)    NULL,
    State         nvarchar(50)     NULL,
    Zip           nvarchar(20)     NULL,
    DateOfBirth   nvarchar(10)     NULL,
    Email         nvarchar(256)    NULL,
    CreatedAt     datetime2        NOT NULL,
    SentAt        datetime2        NULL,
    Status        nvarchar(max)    NOT NULL,
    LastError     nvarchar(max)    NULL,
    Attempts      int              NOT NULL
);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_EaivSubmission_SentAt' AND object_id = OBJECT_ID(N'dbo.EaivSubmission'))
CREATE INDEX IX_EaivSubmission_SentAt ON dbo.EaivSubmission (SentAt, CreatedAt);
