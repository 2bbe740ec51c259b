using System.Text.RegularExpressions;

namespace dalnebex.Connect.Core;

internal static partial class SecretRedactor
{
    // The value after a key whose name says password, pwd, secret, token or api key (key=value,
    // key: value, --key value), and the credential after "Bearer ". Key names stay.
    [GeneratedRegex("""
        (?<key>--[\w.-]*(?:password|pwd|secret|token|api[-_]?key)[\w.-]*\s+|[\w.-]*(?:password|pwd|secret|token|api[-_ ]?key)[\w.-]*"?\s*[=:]\s*|\bbearer\s+)(?<value>"[^"]*"|'[^']*'|[^\s,;&"']+)
        """, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Secret();

    internal static string Redact(string message) => Secret().Replace(message, "${key}***");
}
