/*
 * Four earn rule scopes; Global is zero, so the default value.
 */
namespace Dormetor.Domain;

public enum EarnScopeType
{
    Global,
    Item,
    Department,
    Category,
}
