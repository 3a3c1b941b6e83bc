// Stand-in for the Cheat++ mod: only the type whose presence tells Storage++ that Cheat++ is
// loaded. The example host loads this assembly when run with --with CheatPP.
namespace CheatPP
{
    public class CheatPPManager
    {
    }
}
