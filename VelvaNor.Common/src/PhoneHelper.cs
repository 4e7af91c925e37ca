using System.Text.RegularExpressions;

namespace VelvaNor.Common;

/// <summary>
/// Display and Normalize reduce numbers differently. "1 (555) 123-4567" displays as "(555)
/// 123-4567" and normalizes to "5551234567".
/// </summary>
public static class PhoneHelper
{
  /// <summary>
  /// Reformat a phone for display: strip every non-digit, drop a leading "1" (US country code) from
  /// 11-digit numbers, then group as (AAA) BBB-CCCC. Anything that doesn't reduce to exactly
  /// 10 digits is returned as typed (trimmed).
  /// </summary>
  public static string Display(string phone)
  {
    if (string.IsNullOrWhiteSpace(phone)) return "";

    var digits = Regex.Replace(phone, @"\D", "");
    if (digits.Length == 11 && digits[0] == '1') digits = digits[1..];

    return digits.Length == 10 ? $"({digits[..3]}) {digits[3..6]}-{digits[6..]}" : phone.Trim();
  }

  /// <summary>
  /// Digits only, reduced to the last 10 so a country-code prefix doesn't matter.
  /// </summary>
  public static string Normalize(string phone)
  {
    if (string.IsNullOrWhiteSpace(phone)) return "";
    var digits = Regex.Replace(phone, @"\D", "");
    // Twelve digits "445551234567" become "5551234567", while fewer than 10 digits pass through
    // unchanged.
    if (digits.Length > 10) digits = digits[^10..];
    return digits;
  }
}
