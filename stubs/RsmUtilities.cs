// Stand-in for the maker's Melmedex.Rsm.Utilities library: identity, process and exception helpers.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Melmedex.Rsm.Utilities
{
    public static class IdentityHelper
    {
        /// <summary>DOMAIN\user of the running process.</summary>
        public static string CurrentIdentity => Environment.UserDomainName + "\\" + Environment.UserName;

        /// <summary>The built-in service accounts of the NT AUTHORITY domain.</summary>
        public static bool IsSpecialAdminAccount(string identity)
        {
            return string.Equals(SplitIdentity(identity).Item1, "NT AUTHORITY", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>(domain, user); the domain is empty when the identity has none.</summary>
        public static (string, string) SplitIdentity(string identity)
        {
            int slash = identity.IndexOf('\\');
            return slash < 0 ? ("", identity) : (identity.Substring(0, slash), identity.Substring(slash + 1));
        }

        public static string FileNameValidForm(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars().Append('\\').ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }

    public static class ProcessHelper
    {
        public static int GetCurrentProcessId()
        {
            return Environment.ProcessId;
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>Type, message and stack trace of the exception and of each inner one.</summary>
        public static string ToFullStackTrace(this Exception exception)
        {
            var text = new StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (e != exception) text.AppendLine("--- Inner exception ---");
                text.AppendLine(e.GetType().FullName + ": " + e.Message).AppendLine(e.StackTrace);
            }
            return text.ToString();
        }
    }
}
