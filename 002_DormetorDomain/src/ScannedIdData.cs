/*
 * Holds the fields read from a scanned identity document as immutable nullable values, and derives
 * a normalized key for the document from its state and number.
 */
using System;

namespace Dormetor.Domain
{
    public sealed class ScannedIdData
    {
        public string? FirstName { get; }
        public string? MiddleName { get; }
        public string? LastName { get; }
        public DateTime? DateOfBirth { get; }
        public DateTime? ExpirationDate { get; }
        public string? Street { get; }
        public string? City { get; }
        public string? State { get; }
        public string? PostalCode { get; }
        public string? DocumentNumber { get; }

        // STATE:NUMBER (falls back to bare NUMBER).
        public string? DocumentKey => DocumentKeyFor(State, DocumentNumber);

        /// <summary>
        /// Trims and upper-cases both parts: state " ca " with number "d123 " gives "CA:D123", a
        /// blank state gives "D123", and a blank or null number gives null whatever the state.
        /// </summary>
        public static string? DocumentKeyFor(string? state, string? documentNumber)
        {
            string? number = documentNumber?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(number))
                return null;
            string? stateCode = state?.Trim().ToUpperInvariant();
            return string.IsNullOrEmpty(stateCode) ? number : stateCode + ":" + number;
        }

        public ScannedIdData(
            string? firstName,
            string? middleName,
            string? lastName,
            DateTime? dateOfBirth,
            DateTime? expirationDate,
            string? street,
            string? city,
            string? state,
            string? postalCode,
            string? documentNumber)
        {
            FirstName = firstName;
            MiddleName = middleName;
            LastName = lastName;
            DateOfBirth = dateOfBirth;
            ExpirationDate = expirationDate;
            Street = street;
            City = city;
            State = state;
            PostalCode = postalCode;
            DocumentNumber = documentNumber;
        }
    }
}
