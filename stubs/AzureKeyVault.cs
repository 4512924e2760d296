// Stand-in for the maker's Melmedex.Application.AzureKeyVault library: no key vault server is
// reached; the secrets come from a local JSON file.
using System;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace Melmedex.Application.AzureKeyVault
{
    public static class KeyVaultConfigurationBuilder
    {
        /// <summary>Adds the secrets of the JSON file that KEY_VAULT_FILE names, when it is set.</summary>
        public static void ReadKeyVault(IConfigurationBuilder builder)
        {
            string file = Environment.GetEnvironmentVariable("KEY_VAULT_FILE");
            if (!string.IsNullOrWhiteSpace(file))
                builder.AddJsonFile(Path.GetFullPath(file), optional: false);
        }
    }
}
