// Stand-in for the POS host's SDK (RetailHero.POS.Models.Transaction.SecurityModel). The
// cashier-override login and log-off are the host's: this stand-in shows no login and raises no
// event by itself, so no override is ever granted through it.
namespace RetailHero.POS.Models.Transaction;

public class SecurityModel
{
    /// <summary>In the host: shows the override login and raises
    /// ITransaction.SecurityEvent_CashierOverride_LoginSuccess on success.</summary>
    public void Security_CashierOverride_InvokeLoginDialog()
    {
    }

    /// <summary>In the host: logs the override cashier off and raises
    /// ITransaction.SecurityEvent_CashierOverride_LogoutSuccess.</summary>
    public void Security_CashierOverride_LogOff()
    {
    }
}
