namespace Dormetor.Domain;

/// <summary>
/// Ordered from least to most: the resolver keeps the higher of several grants.
/// </summary>
public enum PermissionLevel
{
    None,
    View,
    Full,
}
