using System;
using System.Collections.Generic;

namespace LanteRix.Services
{
    /// <summary>
    /// Advanced installer mode. Turned on by putting <c>-advanced</c> (or <c>/advanced</c>,
    /// either case) anywhere on the command line. Ordinary installs and upgrades leave it off.
    /// </summary>
    public static class AdvancedMode
    {
        /// <summary>The switch exactly as it is written, without the leading <c>-</c> or <c>/</c>.</summary>
        public const string Name = "advanced";

        public static bool IsOn { get; private set; }

        /// <summary>The command line argument that turned the mode on.</summary>
        public static string? EnabledBy { get; private set; }

        public static void ReadFrom(IEnumerable<string> arguments)
        {
            // Both values are reset first, so calling this again with arguments that lack the
            // switch turns the mode off instead of keeping an earlier result.
            IsOn = false;
            EnabledBy = null;

            foreach (string argument in arguments ?? Array.Empty<string>())
            {
                if (!Matches(argument))
                    continue;

                IsOn = true;
                EnabledBy = argument.Trim();
                // Only the first matching argument counts, and later arguments are not examined.
                return;
            }
        }

        private static bool Matches(string? argument)
        {
            string? value = argument?.Trim();
            if (string.IsNullOrEmpty(value))
                return false;

            string trimmed = value.TrimStart('-', '/');

            // A prefix is required, so a bare "advanced" fails the length check. TrimStart removes
            // any run of dashes and slashes, so "--advanced" and "/-advanced" also match.
            return trimmed.Length != value.Length
                && string.Equals(trimmed, Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
