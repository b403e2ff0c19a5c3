// Stand-in for the POS host's SDK (RetailHero.POS.Resources): the user privileges that 005 asks
// the host about. Not the host's code.
namespace RetailHero.POS.Resources;

public enum UserPrivilegesEnum
{
    ManagerRights,
}
