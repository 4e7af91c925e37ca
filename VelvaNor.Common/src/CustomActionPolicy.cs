namespace VelvaNor.Common;

/// <summary>
/// Validation for the admin's custom action buttons — open a link, start a program,
/// open a PDF/picture, play a local video. A link that is not http(s) or a program that is
/// not an .exe is rejected.
/// </summary>
public static class CustomActionPolicy
{
  private static readonly string[] PictureExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

  /// <summary>
  /// Why this target may not be run, or null when it is acceptable. <paramref name="fileExists"/>
  /// is injectable so the rules are testable without touching the disk.
  /// </summary>
  public static string? Reject(string actionType, string target, Func<string, bool>? fileExists = null)
  {
    // By default this checks the real file system.
    fileExists ??= System.IO.File.Exists;
    // Null reads as empty. The trimmed value is what gets checked and quoted in messages.
    var t = (target ?? "").Trim();
    if (t.Length == 0) return "No target configured for this action.";

    // Action type names match case-sensitively, and any other name is rejected.
    switch (actionType)
    {
      case "OpenUrl":
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri)) return $"'{t}' is not a web address (http:// or https://).";
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
          return $"'{t}' is not a web address (http:// or https://).";
        break;

      case "RunExecutable":
        // The extension is checked before the disk, so a wrong file type is reported even when the
        // file is missing.
        if (!string.Equals(System.IO.Path.GetExtension(t), ".exe", StringComparison.OrdinalIgnoreCase))
          return $"'{t}' is not an .exe file.";
        if (!fileExists(t)) return $"Program not found: {t}";
        break;

      case "OpenPdf":
        if (!string.Equals(System.IO.Path.GetExtension(t), ".pdf", StringComparison.OrdinalIgnoreCase))
          return $"'{t}' is not a PDF.";
        if (!fileExists(t)) return $"File not found: {t}";
        break;

      case "OpenPicture":
        // Lowercased before the lookup, so ".PNG" is accepted.
        if (!PictureExtensions.Contains(System.IO.Path.GetExtension(t).ToLowerInvariant()))
          return $"'{t}' is not a picture file.";
        if (!fileExists(t)) return $"File not found: {t}";
        break;

      case "PlayLocalVideo":
        // Any extension is accepted here; only existence is checked.
        if (!fileExists(t)) return $"Video file not found: {t}";
        break;

      default:
        return $"Unknown action type: {actionType}";
    }

    return null;
  }
}
