namespace Dormetor.Data.Pos;

/// <summary>
/// Resolves a cashier's POS-user role names from RMH's login-role tables.
/// </summary>
public interface IPosCashierRoleReadAdapter
{
    /// <summary>
    /// The name of the cashier's POS role; null when the cashier has none.
    /// </summary>
    string? GetPosUserRoleNameByCashierId(int cashierId);

    /// <summary>
    /// The names of the cashier's POS role and manager role, without duplicates or blanks.
    /// </summary>
    IReadOnlyList<string> GetPosUserRoleNamesByCashierId(int cashierId);
}
