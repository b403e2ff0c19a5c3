/*
 * Three scopes for a custom redemption; Item is the zero default.
 */
namespace Dormetor.Domain;

public enum CustomRedemptionScope
{
    Item,
    EntireQuantity,
    Transaction,
}
