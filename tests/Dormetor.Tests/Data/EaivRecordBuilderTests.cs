/*
 * Checks that EaivRecordBuilder.Build copies a queued submission row and a transaction id onto the
 * Talrizo EAIV request, field by field.
 */
using Dormetor.Data.Talrizo;
using Xunit;

namespace Dormetor.Tests.Data;

public class EaivRecordBuilderTests
{
    [Fact]
    public void Build_SendsTheQueuedCustomerUnderTheTransactionId()
    {
        var row = new EaivSubmissionRow(Guid.NewGuid(), "Match", "5551234567", "Ann", "Lee", "1 Main St", "Austin", "TX", "78701",
            "01/31/1980", "ann@example.com", DateTime.UtcNow, null, "Pending", null, 0);

        var dto = EaivRecordBuilder.Build(row, "tx42");

        Assert.Equal(("tx42", "Ann", "Lee", "01/31/1980", "ann@example.com", "5551234567"),
            (dto.SessionID, dto.FirstName, dto.LastName, dto.DateOfBirth, dto.EmailAddress, dto.LoyaltyID));
        // The row has no second address line, so the builder fills that slot with an empty string,
        // not null.
        Assert.Equal(new TalrizoEaivAddressDto("1 Main St", "", "Austin", "TX", "78701"), dto.CurrentAddress);
        // Only the presence of the certification code is checked here.
        Assert.False(string.IsNullOrEmpty(dto.CertificationCD));
    }
}
