// Stand-in for the POS host's SDK (RetailHero.POS.Contracts): the cashier and the cashier-override
// events' handler types, as the plug-ins call them. Not the host's code.
namespace RetailHero.POS.Contracts;

public interface ICashier
{
    int ID { get; }
    string Number { get; }
    string Name { get; }
}

public delegate void SecurityEventCashierOverrideLoginSuccessHandler(ICashier cashier);

public delegate void SecurityEventCashierOverrideLogoutSuccessHandler(ICashier cashier);
