/*
 * Adds and removes one indented name-and-version line in the rich text of the login screen's
 * add-on list, creating an "Installed Mods:" header when none exists. Both directions build the
 * line with FormatEntryLine, so removal looks for exactly what appending wrote, with TextMeshPro
 * indent tags giving the 5% indent. All matching ignores case, and removal accepts either LF or
 * CRLF around the line.
 */
namespace TSDynamicFoV.Core;

/// <summary>
/// Formats and mutates the Login window mod list text.
/// </summary>
public static class LoginModListFormatter
{
    /// <summary>
    /// Searched case-insensitively, so any existing header in the text is reused rather than
    /// duplicated.
    /// </summary>
    public const string InstalledModsHeader = "Installed Mods:";

    /// <summary>
    /// Builds one indented mod line.
    /// </summary>
    public static string FormatEntryLine(string modName, string modVersion)
    {
        // An empty result is the signal both callers check to leave the text unchanged.
        if (string.IsNullOrWhiteSpace(modName))
        {
            return string.Empty;
        }

        var safeName = modName.Trim();
        // A blank version still yields a trailing " - ", e.g. name " Foo " and version "" give
        // "\n<indent=5%>Foo - </indent>".
        var safeVersion = string.IsNullOrWhiteSpace(modVersion) ? string.Empty : modVersion.Trim();
        return $"\n<indent=5%>{safeName} - {safeVersion}</indent>";
    }

    /// <summary>
    /// Appends a mod entry to existing Login text when not already present.
    /// </summary>
    public static string AppendModEntry(
        string existingText,
        string modName,
        string modVersion,
        out bool addedHeader,
        out bool modified)
    {
        addedHeader = false;
        modified = false;
        var text = existingText ?? string.Empty;

        if (string.IsNullOrWhiteSpace(modName))
        {
            return text;
        }

        var safeName = modName.Trim();
        var entryLine = FormatEntryLine(safeName, modVersion);
        if (string.IsNullOrEmpty(entryLine))
        {
            return text;
        }

        // Without the leading newline the line also matches at the very start of the text or after
        // a CRLF.
        var entryWithoutLeadingNewline = entryLine.Substring(1);
        // The second test matches the name with any version, so an entry already listed under
        // another version blocks a second line.
        var alreadyPresent =
            text.IndexOf(entryWithoutLeadingNewline, System.StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf($"<indent=5%>{safeName} - ", System.StringComparison.OrdinalIgnoreCase) >= 0;

        if (alreadyPresent)
        {
            return text;
        }

        modified = true;
        // With a header present, the entry goes at the end of the text, not necessarily directly
        // under the header.
        if (text.IndexOf(InstalledModsHeader, System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            addedHeader = false;
            return text + entryLine;
        }

        addedHeader = true;
        // No header: a blank line, then the header, then the entry.
        return text + $"\n\n{InstalledModsHeader}{entryLine}";
    }

    /// <summary>
    /// Removes a mod entry created by <see cref="AppendModEntry"/> from existing Login text.
    /// </summary>
    /// <param name="removeEmptyHeader">Remove "Installed Mods:" header when it is left trailing without entries.</param>
    public static string RemoveModEntry(string existingText, string modName, string modVersion, bool removeEmptyHeader)
    {
        if (string.IsNullOrEmpty(existingText) || string.IsNullOrWhiteSpace(modName))
        {
            return existingText ?? string.Empty;
        }

        var entryLine = FormatEntryLine(modName, modVersion);
        if (string.IsNullOrEmpty(entryLine))
        {
            return existingText;
        }

        var entryWithoutLeadingNewline = entryLine.Substring(1);
        var crlfToken = "\r\n" + entryWithoutLeadingNewline;

        var updated = existingText;
        var removed = false;

        // Short-circuit order matters: forms carrying the preceding line break are tried first so
        // the break goes with the entry, then forms with a following break, then the bare line;
        // only one form and one occurrence are removed.
        if (TryRemoveFirst(ref updated, crlfToken) ||
            TryRemoveFirst(ref updated, entryLine) ||
            TryRemoveFirst(ref updated, entryWithoutLeadingNewline + "\r\n") ||
            TryRemoveFirst(ref updated, entryWithoutLeadingNewline + "\n") ||
            TryRemoveFirst(ref updated, entryWithoutLeadingNewline))
        {
            removed = true;
        }

        // The header is dropped only when it ends the text, meaning no entries follow it, and only
        // with the blank-line prefix AppendModEntry writes.
        if (removed && removeEmptyHeader)
        {
            var headerCrlf = "\r\n\r\n" + InstalledModsHeader;
            var headerLf = "\n\n" + InstalledModsHeader;
            if (updated.EndsWith(headerCrlf, System.StringComparison.OrdinalIgnoreCase))
            {
                updated = updated.Substring(0, updated.Length - headerCrlf.Length);
            }
            else if (updated.EndsWith(headerLf, System.StringComparison.OrdinalIgnoreCase))
            {
                updated = updated.Substring(0, updated.Length - headerLf.Length);
            }
            else if (string.Equals(updated, InstalledModsHeader, System.StringComparison.OrdinalIgnoreCase))
            {
                // Text that was nothing but the header becomes empty.
                updated = string.Empty;
            }
        }

        return updated;
    }

    /// <summary>
    /// Removes only the first case-insensitive match and reports whether anything was removed.
    /// </summary>
    private static bool TryRemoveFirst(ref string text, string token)
    {
        var index = text.IndexOf(token, System.StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return false;
        }

        text = text.Remove(index, token.Length);
        return true;
    }
}
