// Stand-in for the SDK's bus client (BELROREL.ServiceBus.Controller): only the default port.
namespace BELROREL.ServiceBus.Controller
{
    public static class BUSClient
    {
        /// <summary>The bus's default command port.</summary>
        public static string GetDefCommandPort() => "8090";
    }
}
