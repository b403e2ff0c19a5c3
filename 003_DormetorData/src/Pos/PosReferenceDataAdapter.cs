/*
 * Reads and writes RMH customer, item, cashier and role rows for the POS layer with Dapper, and
 * each method opens and disposes its own SqlConnection. The customer lookups share one column list
 * and one row type, and they go through MapSingle, which turns zero rows into null and more than
 * one row into AmbiguousPosLookupException instead of picking one. An optional document-number
 * column name passes through ValidateColumn before it is concatenated into SQL, and it is read
 * back under the alias CustomText1. The two updates that check their row count roll back and throw
 * when the count is wrong, and commit otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;

namespace Dormetor.Data.Pos
{
    /// <summary>
    /// Gives the POS layer its RMH lookups and writes: customer identification and maintenance, item lookup by
    /// lookup code, cashier lookup and POS-user role resolution, all against the RMH's own <c>Customer</c>/<c>Item</c>/
    /// <c>Cashier</c>/<c>RMH_LoginRole</c>/<c>RMH_ApplicationRole</c> tables.
    /// <para>
    /// <see cref="LinkScannedId"/> only fills fields that are NULL/empty, and every write that checks its row
    /// count happens in one transaction.
    /// </para>
    /// <para>
    /// The scan's document-number key is stored only in a column that has been validated against
    /// <see cref="CustomerCustomTextColumns"/>; the scan's date of birth goes into <c>CustomDate1</c>.
    /// </para>
    /// </summary>
    public sealed class PosReferenceDataAdapter : IPosCustomerReadAdapter, IPosItemReadAdapter, IPosCashierRoleReadAdapter
    {
        /// <summary>
        /// Only the connection string is kept, so instances hold no open connection and each call
        /// stands alone.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// This one list is used both as the SELECT column list and as the INSERT column list, so
        /// its order must match the VALUES placeholders in InsertCustomer; adding a column means
        /// adding a placeholder in the same position.
        /// </summary>
        private const string BaseCustomerColumns =
            "AccountNumber, FirstName, LastName, EmailAddress, PhoneNumber, Address, Address2, City, State, Zip, CustomDate1";

        public PosReferenceDataAdapter(string rmhConnectionString)
        {
            _connectionString = rmhConnectionString;
        }

        /// <summary>
        /// Returns null for a null name or any name CustomerCustomTextColumns rejects. Callers then
        /// either leave the document-number column out of the SQL or return early.
        /// </summary>
        private static string? ValidateColumn(string? documentNumberColumn)
        {
            // Never interpolate raw text into SQL: only a known custom-text column name passes.
            return CustomerCustomTextColumns.IsValid(documentNumberColumn) ? documentNumberColumn : null;
        }

        /// <inheritdoc/>
        public PosCustomerRecord? FindByAccountNumber(string accountNumber, string? documentNumberColumn = null)
        {
            // With a null column the SELECT has no CustomText1 alias, so the mapped record's
            // document number comes back null.
            string? column = ValidateColumn(documentNumberColumn);
            using var db = new SqlConnection(_connectionString);
            string select = BaseCustomerColumns + DocumentNumberSelectSql(column);
            var rows = db.Query<CustomerRow>("SELECT " + select + " FROM Customer WHERE AccountNumber = @accountNumber",
                new { accountNumber }).ToList();
            // A duplicated account number raises AmbiguousPosLookupException rather than returning
            // the first row.
            return MapSingle(rows, "AccountNumber");
        }

        /// <inheritdoc/>
        public PosCustomerRecord? FindByPhoneNumber(string normalizedPhoneDigits, string? documentNumberColumn = null)
        {
            string? column = ValidateColumn(documentNumberColumn);
            using var db = new SqlConnection(_connectionString);
            string select = BaseCustomerColumns + DocumentNumberSelectSql(column);
            var rows = db.Query<CustomerRow>(
                "SELECT " + select + " FROM Customer WHERE PhoneNumber = @phone",
                new { phone = normalizedPhoneDigits }).ToList();
            // The phone is compared exactly as stored, so the caller's digits must be in the same
            // form as the column value.
            return MapSingle(rows, "PhoneNumber");
        }

        /// <inheritdoc/>
        public PosCustomerRecord? FindByDocumentNumber(string documentNumber, string documentNumberColumn)
        {
            string? column = ValidateColumn(documentNumberColumn);
            if (column is null)
            {
                return null;
            }

            // The document-number key has the form "<prefix>:<number>". A row stored with only the raw number
            // is matched by that number together with the row's State equal to the prefix — never by the raw
            // number alone, since a raw number could collide across states.
            int colon = documentNumber.IndexOf(':');
            // For "TX:12345", colon is 2, so legacyState is "TX" and legacyNumber is "12345". A
            // key with no colon, or one starting with a colon, leaves both null.
            string? legacyState = colon > 0 ? documentNumber.Substring(0, colon) : null;
            string? legacyNumber = colon > 0 ? documentNumber.Substring(colon + 1) : null;

            using var db = new SqlConnection(_connectionString);
            // When legacyNumber is null the second OR branch is false, so only the full key
            // matches. If one row holds "TX:12345" and another holds "12345" with State "TX", both
            // match and MapSingle throws.
            var rows = db.Query<CustomerRow>(
                "SELECT " + BaseCustomerColumns + ", " + column + @" AS CustomText1 FROM Customer
                     WHERE " + column + @" = @documentNumber
                        OR (@legacyNumber IS NOT NULL AND " + column + @" = @legacyNumber AND State = @legacyState)",
                new { documentNumber, legacyNumber, legacyState }).ToList();
            return MapSingle(rows, "DocumentNumber");
        }

        /// <inheritdoc/>
        public void InsertCustomer(PosCustomerRecord record, string? documentNumberColumn = null)
        {
            string? column = ValidateColumn(documentNumberColumn);
            using var db = new SqlConnection(_connectionString);
            // Without a valid column the document number is not written at all, and the extra
            // parameter is simply unused.
            string columnList = column is null ? string.Empty : ", " + column;
            string valueList = column is null ? string.Empty : ", @DocumentNumberValue";
            // Null text fields are written as empty strings, while the date of birth is passed as
            // is.
            db.Execute(
                "INSERT INTO Customer (" + BaseCustomerColumns + columnList + @")
              VALUES (@AccountNumber, @FirstName, @LastName, @EmailAddress, @PhoneNumber, @Address, @Address2, @City, @State, @Zip, @CustomDate1" + valueList + ")",
                new
                {
                    record.AccountNumber,
                    FirstName = record.FirstName ?? string.Empty,
                    LastName = record.LastName ?? string.Empty,
                    EmailAddress = record.EmailAddress ?? string.Empty,
                    PhoneNumber = record.PhoneNumber ?? string.Empty,
                    Address = record.Address ?? string.Empty,
                    Address2 = record.Address2 ?? string.Empty,
                    City = record.City ?? string.Empty,
                    State = record.State ?? string.Empty,
                    Zip = record.Zip ?? string.Empty,
                    CustomDate1 = record.DateOfBirth,
                    DocumentNumberValue = record.DocumentNumber ?? string.Empty
                });
        }

        /// <inheritdoc/>
        public bool LinkScannedId(string accountNumber, ScannedIdData scanned, string documentNumberColumn)
        {
            string? column = ValidateColumn(documentNumberColumn);
            // A missing key returns false before any connection is opened.
            if (column is null || scanned.DocumentKey is null)
            {
                return false;
            }

            using var db = new SqlConnection(_connectionString);
            // Only ever fills a column that is currently empty/null — never clobbers a value already there.
            db.Open();
            using var tx = db.BeginTransaction();
            // The WHERE clause matches only when the document-number column is empty or null. When
            // it already holds a value, none of the fields are touched, including the address and
            // date fields. Each address field is filled only if it is blank, and CustomDate1 only
            // if it is null.
            int rows = db.Execute(
                @"UPDATE Customer SET
                 " + column + @" = @key,
                 CustomDate1 = ISNULL(CustomDate1, @dob),
                 Address = CASE WHEN ISNULL(Address, '') = '' THEN @street ELSE Address END,
                 City = CASE WHEN ISNULL(City, '') = '' THEN @city ELSE City END,
                 State = CASE WHEN ISNULL(State, '') = '' THEN @state ELSE State END,
                 Zip = CASE WHEN ISNULL(Zip, '') = '' THEN @zip ELSE Zip END
               WHERE AccountNumber = @accountNumber AND ISNULL(" + column + @", '') = ''",
                new
                {
                    accountNumber,
                    key = scanned.DocumentKey,
                    dob = scanned.DateOfBirth,
                    street = scanned.Street ?? string.Empty,
                    city = scanned.City ?? string.Empty,
                    state = scanned.State ?? string.Empty,
                    zip = scanned.PostalCode ?? string.Empty
                },
                transaction: tx);
            // More than one row can only come from a duplicated AccountNumber. Rolling back keeps
            // every one of those rows unchanged.
            if (rows > 1)
            {
                tx.Rollback();
                throw new AmbiguousPosLookupException($"Linking a scanned ID matched {rows} customers; expected at most 1. Nothing was changed.");
            }

            tx.Commit();
            // False means no row qualified: either the account does not exist or its
            // document-number column was already filled.
            return rows == 1;
        }

        /// <inheritdoc/>
        public IReadOnlyList<PosCustomerRecord> SearchCustomers(string query, int max = 25)
        {
            // A null query is treated like an empty one and returns an empty list without touching
            // the database.
            query ??= string.Empty;
            // A null separator array splits on any whitespace. At most six tokens are used, which
            // caps the number of parameters and clauses.
            List<string> tokens = query.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries).Take(6).ToList();
            if (tokens.Count == 0)
            {
                return new List<PosCustomerRecord>();
            }

            var parameters = new DynamicParameters();
            // Names match by prefix; email address and account number match by substring.
            var tokenClauses = new List<string>();
            // Every token must match some column, because the clauses are joined with AND. For
            // "ann smith", a row matches when "ann" and "smith" each hit at least one of the name,
            // email or account conditions.
            for (int i = 0; i < tokens.Count; i++)
            {
                string escapedToken = EscapeLike(tokens[i]);
                parameters.Add($"p{i}", escapedToken + "%");
                parameters.Add($"c{i}", "%" + escapedToken + "%");
                string clause = $"FirstName LIKE @p{i} ESCAPE '\\' OR LastName LIKE @p{i} ESCAPE '\\' OR EmailAddress LIKE @c{i} ESCAPE '\\' OR AccountNumber LIKE @c{i} ESCAPE '\\'";
                // For the token "555-1234", digits is "5551234", and every character is a digit or
                // one of "()-.+", so a phone clause with "%5551234%" is added. For "smith", digits
                // is empty and no phone clause is added.
                string digits = new string(tokens[i].Where(char.IsDigit).ToArray());
                if (digits.Length >= 3 && tokens[i].All(ch => char.IsDigit(ch) || "()-.+".IndexOf(ch) >= 0))
                {
                    parameters.Add($"d{i}", "%" + digits + "%");
                    // The stored phone has '(', ')', '-', space and '.' removed before the LIKE,
                    // so formatted numbers still match the bare digits.
                    clause += $" OR REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(PhoneNumber, '(', ''), ')', ''), '-', ''), ' ', ''), '.', '') LIKE @d{i}";
                }
                tokenClauses.Add("(" + clause + ")");
            }

            // For "smith 555-1234", digitsWhole is "5551234" and exact is "smith 555-1234". These
            // values only affect ordering, not which rows match.
            string digitsWhole = new string(query.Where(char.IsDigit).ToArray());
            parameters.Add("exact", query.Trim());
            // A null parameter makes PhoneNumber = @digits unknown in SQL, so a query with no
            // digits never promotes a row through the phone test.
            parameters.Add("digits", digitsWhole.Length == 0 ? null : digitsWhole);
            parameters.Add("max", max);

            // Rows whose account number equals the whole trimmed query, or whose phone equals all
            // its digits, sort first, then the rest by last and first name. TOP limits the result
            // to max rows. No document-number column is selected, so search results carry no
            // document number.
            string sql = "SELECT TOP (@max) " + BaseCustomerColumns + @" FROM Customer
                     WHERE " + string.Join(" AND ", tokenClauses) + @"
                     ORDER BY CASE WHEN AccountNumber = @exact OR PhoneNumber = @digits THEN 0 ELSE 1 END, LastName, FirstName";
            using var db = new SqlConnection(_connectionString);
            return db.Query<CustomerRow>(sql, parameters).Select(Map).ToList();
        }

        // Escapes SQL LIKE's own wildcards so a typed "_", "%" or "[" is matched literally.
        private static string EscapeLike(string token) =>
            token.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");

        /// <inheritdoc/>
        public void UpdateCustomer(PosCustomerRecord record, bool updateDateOfBirth = false)
        {
            using var db = new SqlConnection(_connectionString);
            db.Open();
            // The date of birth goes through DateTimeOffset.DateTime, which drops the offset and
            // keeps the clock time.
            using var tx = db.BeginTransaction();
            // DOB is only written when updateDateOfBirth is true.
            int rows = db.Execute(
                @"UPDATE Customer SET FirstName = @FirstName, LastName = @LastName, EmailAddress = @EmailAddress,
                 PhoneNumber = @PhoneNumber, Address = @Address, Address2 = @Address2, City = @City, State = @State, Zip = @Zip
                 " + (updateDateOfBirth ? ", CustomDate1 = @CustomDate1" : string.Empty) + @"
               WHERE AccountNumber = @AccountNumber",
                new
                {
                    record.AccountNumber,
                    FirstName = record.FirstName ?? string.Empty,
                    LastName = record.LastName ?? string.Empty,
                    EmailAddress = record.EmailAddress ?? string.Empty,
                    PhoneNumber = record.PhoneNumber ?? string.Empty,
                    Address = record.Address ?? string.Empty,
                    Address2 = record.Address2 ?? string.Empty,
                    City = record.City ?? string.Empty,
                    State = record.State ?? string.Empty,
                    Zip = record.Zip ?? string.Empty,
                    CustomDate1 = record.DateOfBirth?.DateTime
                },
                transaction: tx);
            // Zero rows, meaning an unknown account, is rejected just like a duplicate, so the
            // caller always learns that nothing was saved.
            if (rows != 1)
            {
                tx.Rollback();
                throw new AmbiguousPosLookupException($"Customer update matched {rows} rows; expected exactly 1. Nothing was changed.");
            }

            tx.Commit();
        }

        /// <summary>
        /// The alias lets Dapper fill CustomerRow.CustomText1 whichever custom-text column is
        /// configured.
        /// </summary>
        private static string DocumentNumberSelectSql(string? validatedColumn) =>
            validatedColumn is null ? string.Empty : ", " + validatedColumn + " AS CustomText1";

        /// <inheritdoc/>
        public PosItemPriceRecord? FindByLookupCode(string lookupCode)
        {
            // An ambiguous lookup code is a hard error rather than a guess at the first row returned.
            using var db = new SqlConnection(_connectionString);
            // ItemLookupCode is aliased to LookupCode so Dapper maps it onto ItemRow by name.
            var rows = db.Query<ItemRow>(
                "SELECT ItemLookupCode AS LookupCode, Cost, Price FROM Item WHERE ItemLookupCode = @lookupCode",
                new { lookupCode }).ToList();
            if (rows.Count == 0)
            {
                return null;
            }
            if (rows.Count > 1)
            {
                throw new AmbiguousPosLookupException($"Item lookup for ItemLookupCode '{lookupCode}' matched {rows.Count} rows; RMH does not enforce uniqueness on this column.");
            }
            ItemRow row = rows[0];
            return new PosItemPriceRecord(row.LookupCode, row.Cost, row.Price);
        }

        /// <inheritdoc/>
        public string? GetPosUserRoleNameByCashierId(int cashierId)
        {
            using var db = new SqlConnection(_connectionString);
            // Only the POS role is read here. Dapper's QuerySingleOrDefault returns null when the
            // cashier has no login-role row and throws when more than one row comes back.
            return db.QuerySingleOrDefault<string>(
                @"SELECT ar.Name
              FROM RMH_LoginRole lr
              JOIN RMH_ApplicationRole ar ON ar.ID = lr.PosRoleID
              WHERE lr.CashierID = @cashierId",
                new { cashierId });
        }

        /// <inheritdoc/>
        public IReadOnlyList<string> GetPosUserRoleNamesByCashierId(int cashierId)
        {
            // One query covering both the cashier's POS role and manager role.
            using var db = new SqlConnection(_connectionString);
            // The LEFT JOINs yield a null name when a role ID has no matching role, and the filter
            // below drops those. UNION removes the duplicate when the POS and manager roles share
            // a name. There is no ORDER BY, so the order of the names is not fixed.
            return db.Query<string>(
                @"SELECT posRole.Name FROM RMH_LoginRole lr
              LEFT JOIN RMH_ApplicationRole posRole ON posRole.ID = lr.PosRoleID
              WHERE lr.CashierID = @cashierId
              UNION
              SELECT mgrRole.Name FROM RMH_LoginRole lr
              LEFT JOIN RMH_ApplicationRole mgrRole ON mgrRole.ID = lr.ManagerRoleID
              WHERE lr.CashierID = @cashierId",
                new { cashierId })
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList()!;
        }

        /// <inheritdoc/>
        public IReadOnlyList<string> GetAllPosUserRoleNames()
        {
            // Every POS-user role currently defined in RMH_ApplicationRole.
            using var db = new SqlConnection(_connectionString);
            // Unlike the per-cashier queries, this returns role names whether or not any cashier
            // uses them.
            return db.Query<string>("SELECT Name FROM RMH_ApplicationRole ORDER BY Name").ToList();
        }

        /// <inheritdoc/>
        public PosCashierAuthRecord? FindActiveCashierByNumber(string cashierNumber)
        {
            using var db = new SqlConnection(_connectionString);
            // Inactive cashiers are excluded. More than one active cashier with the same number
            // makes QuerySingleOrDefault throw.
            var row = db.QuerySingleOrDefault<CashierAuthRow>(
                "SELECT ID, Name FROM Cashier WHERE Number = @cashierNumber AND Inactive = 0",
                new { cashierNumber });
            // A null name is returned as an empty string, so callers always get a non-null Name.
            return row is null ? null : new PosCashierAuthRecord(row.ID, row.Name ?? string.Empty);
        }

        // The exception message never echoes the looked-up value: it is customer PII.
        private static PosCustomerRecord? MapSingle(IReadOnlyList<CustomerRow> rows, string lookupDescription)
        {
            // Zero rows means not found. Exactly one row is mapped. Anything more throws below.
            if (rows.Count == 0)
            {
                return null;
            }
            if (rows.Count > 1)
            {
                throw new AmbiguousPosLookupException($"Customer lookup by {lookupDescription} matched {rows.Count} rows; RMH does not enforce uniqueness on this column. " +
                    "The looked-up value is omitted from this message because it is customer PII.");
            }
            return Map(rows[0]);
        }

        /// <summary>
        /// CustomDate1 is wrapped with a zero offset. A blank or whitespace CustomText1 becomes
        /// null, so an empty custom-text column reads as having no document number.
        /// </summary>
        private static PosCustomerRecord Map(CustomerRow row) => new PosCustomerRecord(
            row.AccountNumber,
            row.FirstName,
            row.LastName,
            row.EmailAddress,
            row.PhoneNumber,
            row.Address,
            row.Address2,
            row.City,
            row.State,
            row.Zip,
            row.CustomDate1.HasValue ? new DateTimeOffset(row.CustomDate1.Value, TimeSpan.Zero) : null,
            string.IsNullOrWhiteSpace(row.CustomText1) ? null : row.CustomText1);

        /// <summary>
        /// Property names match the selected column names, and the CustomText1 alias, so Dapper can
        /// bind by name.
        /// </summary>
        private sealed class CustomerRow
        {
            public string AccountNumber { get; set; } = string.Empty;
            public string? FirstName { get; set; }
            public string? LastName { get; set; }
            public string? EmailAddress { get; set; }
            public string? PhoneNumber { get; set; }
            public string? Address { get; set; }
            public string? Address2 { get; set; }
            public string? City { get; set; }
            public string? State { get; set; }
            public string? Zip { get; set; }
            public System.DateTime? CustomDate1 { get; set; }
            // Populated only when the SELECT adds the document-number alias column.
            public string? CustomText1 { get; set; }
        }

        /// <summary>
        /// Cost and Price are non-nullable decimals.
        /// </summary>
        private sealed class ItemRow
        {
            public string LookupCode { get; set; } = string.Empty;
            public decimal Cost { get; set; }
            public decimal Price { get; set; }
        }

        /// <summary>
        /// Only ID and Name are read, the two values PosCashierAuthRecord is built from.
        /// </summary>
        private sealed class CashierAuthRow
        {
            public int ID { get; set; }
            public string? Name { get; set; }
        }
    }
}
