// Host of the sign-in service stand-in (stubs/OidcProvider) for runs by hand: starts the loopback provider on
// AVAIL_OIDC_PORT, signing in AVAIL_OIDC_EMAIL, says its authority and runs until standard input closes.
using System;
using Hydrogen.Net.Stubs.Oidc;

namespace Hydrogen.Net.Stubs.OidcHost
{
    public static class Program
    {
        public static void Main()
        {
            using (OidcProviderStub provider = OidcProviderStub.Start())
            {
                Console.WriteLine("sign-in stand-in: " + provider.Authority);
                Console.In.ReadToEnd();
            }
        }
    }
}
