/*
 * Resolves which of two UI languages to use and supplies every licensing dialog and status string
 * in Chinese and English. Text methods take a language and choose Chinese only when it equals
 * Chinese exactly. Any other value, including an unresolved Rhino-default choice, yields English,
 * so callers resolve first through ResolveLanguage. Resolution follows Rhino's language id and
 * falls back to the current UI culture. Timestamps are rendered to the minute in invariant
 * culture, and a missing timestamp becomes a dash.
 */
using System;
using System.Globalization;
using Rhino.UI;

namespace RhinoLbmPlugin
{
  internal static class UiText
  {
    /// <summary>
    /// Explicit English or Chinese choices pass through unchanged; any other value, the
    /// Rhino-default one included, is resolved from Rhino's current language.
    /// </summary>
    public static UiLanguage ResolveLanguage(UiLanguage preferredLanguage)
    {
      switch (preferredLanguage)
      {
        case UiLanguage.English:
          return UiLanguage.English;
        case UiLanguage.Chinese:
          return UiLanguage.Chinese;
        default:
          return GetRhinoLanguage();
      }
    }

    /// <summary>
    /// Ignores any stored preference and reports only what Rhino or the UI culture resolves to.
    /// </summary>
    public static bool IsChineseUi()
    {
      return ResolveLanguage(UiLanguage.RhinoDefault) == UiLanguage.Chinese;
    }

    public static string LicenseDialogTitle(UiLanguage language)
    {
      // Uses the prefix overload, so the result is the fixed prefix followed by the localized
      // word; for English that is the prefix plus "License".
      return Pick(language, "授权", "License", "FastWind ");
    }

    public static string LanguageLabel(UiLanguage language) =>
      Pick(language, "界面语言", "Language");

    public static string LanguageOptionAuto(UiLanguage language) =>
      Pick(language, "跟随 Rhino", "Follow Rhino");

    public static string LanguageOptionChinese(UiLanguage language) =>
      Pick(language, "中文", "Chinese");

    /// <summary>
    /// Both languages return the same English word, so this option reads the same in either UI.
    /// </summary>
    public static string LanguageOptionEnglish(UiLanguage language) =>
      Pick(language, "English", "English");

    public static string MachineIdLabel(UiLanguage language) =>
      Pick(language, "机器码", "Machine ID");

    public static string TrialEmailLabel(UiLanguage language) =>
      Pick(language, "试用邮箱", "Trial Email");

    public static string ServerUrlLabel(UiLanguage language) =>
      Pick(language, "服务器地址", "Server URL");

    public static string LicenseKeyLabel(UiLanguage language) =>
      Pick(language, "授权码", "License Key");

    public static string LocalStatusLabel(UiLanguage language) =>
      Pick(language, "本地状态", "Local Status");

    public static string CopyButton(UiLanguage language) =>
      Pick(language, "复制", "Copy");

    public static string ApplyTrialButton(UiLanguage language) =>
      Pick(language, "申请试用", "Apply Trial");

    public static string ApplyServerUrlButton(UiLanguage language) =>
      Pick(language, "应用服务器地址", "Apply Server URL");

    public static string ImportLicenseButton(UiLanguage language) =>
      Pick(language, "导入授权", "Import License");

    public static string SyncWithServerButton(UiLanguage language) =>
      Pick(language, "同步服务器", "Sync with Server");

    public static string RefreshStatusButton(UiLanguage language) =>
      Pick(language, "刷新状态", "Refresh Status");

    public static string CloseButton(UiLanguage language) =>
      Pick(language, "关闭", "Close");

    public static string TrialEmailPlaceholder(UiLanguage language) =>
      Pick(language, "试用申请需要填写邮箱", "Email is required for a trial request");

    /// <summary>
    /// Every message string carries the [License] tag in both languages, so the tag stays
    /// recognizable whichever language is active.
    /// </summary>
    public static string MachineCodeCopied(UiLanguage language) =>
      Pick(language, "[License] 机器码已复制到剪贴板。", "[License] Machine code copied to clipboard.");

    public static string MachineCodeCopyFailed(UiLanguage language) =>
      Pick(language, "[License] 无法自动复制机器码，请手动复制。", "[License] Unable to copy machine code to clipboard. Please copy it manually.");

    /// <summary>
    /// Only the label is localized; the caller's message is appended unchanged, and a null message
    /// leaves just the label.
    /// </summary>
    public static string InvalidServerUrl(UiLanguage language, string message) =>
      Pick(language, "[License] 服务器地址无效: ", "[License] Invalid server URL: ") + message;

    public static string ServerUrlUpdated(UiLanguage language, string url) =>
      Pick(language, "[License] 服务器地址已更新: ", "[License] Server URL updated: ") + url;

    public static string TrialEmailRequired(UiLanguage language) =>
      Pick(language, "[License] 试用申请必须填写邮箱。", "[License] Trial email is required.");

    public static string TrialRequestFailed(UiLanguage language, string message) =>
      Pick(language, "[License] 试用申请失败: ", "[License] Trial request failed: ") + message;

    public static string TrialSaveFailed(UiLanguage language) =>
      Pick(language, "[License] 已收到试用授权，但本地保存失败。", "[License] Trial license received but failed to save locally.");

    public static string ConnectedToLicenseServer(UiLanguage language) =>
      Pick(language, "[License] 已连接到授权服务器。", "[License] Connected to license server.");

    public static string ExpiresAtUtc(UiLanguage language, string value) =>
      Pick(language, "[License] 到期时间(UTC): ", "[License] ExpiresAtUtc: ") + value;

    public static string LocalFile(UiLanguage language, string value) =>
      Pick(language, "[License] 本地文件: ", "[License] Local file: ") + value;

    public static string ImportLicenseFailed(UiLanguage language) =>
      Pick(language, "[License] 授权码保存失败，请重试。", "[License] Failed to save license key. Please retry.");

    public static string ImportLicenseSucceeded(UiLanguage language) =>
      Pick(language, "[License] 授权码已保存，FastWind 会在每次运行前进行在线校验。", "[License] License key saved. FastWind validates it online before each run.");

    public static string SyncFailed(UiLanguage language, string message) =>
      Pick(language, "[License] 同步失败: ", "[License] Sync failed: ") + message;

    public static string SyncSucceeded(UiLanguage language) =>
      Pick(language, "[License] 同步成功。", "[License] Sync succeeded.");

    public static string StatusLine(UiLanguage language, string value) =>
      Pick(language, "[License] 状态: ", "[License] Status: ") + value;

    public static string MessageLine(UiLanguage language, string value) =>
      Pick(language, "[License] 消息: ", "[License] Message: ") + value;

    /// <summary>
    /// Status panel labels carry no [License] tag, unlike the messages above, and append the value
    /// unchanged.
    /// </summary>
    public static string StatusMachineId(UiLanguage language, string value) =>
      Pick(language, "机器码: ", "MachineId: ") + value;

    public static string StatusServerUrl(UiLanguage language, string value) =>
      Pick(language, "服务器地址: ", "ServerUrl: ") + value;

    public static string StatusSummary(UiLanguage language, string value) =>
      Pick(language, "状态摘要: ", "Summary: ") + value;

    public static string NoLocalLicense(UiLanguage language) =>
      Pick(language, "未找到本地授权。", "No local license found.");

    public static string StatusLicenseKey(UiLanguage language, string value) =>
      Pick(language, "授权码: ", "LicenseKey: ") + value;

    public static string StatusType(UiLanguage language, string value) =>
      Pick(language, "类型: ", "Type: ") + value;

    public static string StatusValue(UiLanguage language, string value) =>
      Pick(language, "状态: ", "Status: ") + value;

    public static string StatusExpiresAtUtc(UiLanguage language, string value) =>
      Pick(language, "到期时间(UTC): ", "ExpiresAtUtc: ") + value;

    public static string StatusExpiresAtLocal(UiLanguage language, string value) =>
      Pick(language, "到期时间(本地): ", "ExpiresAtLocal: ") + value;

    public static string StatusLastValidation(UiLanguage language, string value) =>
      Pick(language, "最近校验结果: ", "LastValidationStatus: ") + value;

    public static string StatusLastValidatedAtUtc(UiLanguage language, string value) =>
      Pick(language, "最近校验时间(UTC): ", "LastValidatedAtUtc: ") + value;

    public static string StatusLastMessage(UiLanguage language, string value) =>
      Pick(language, "最近消息: ", "LastMessage: ") + value;

    public static string StatusFeatures(UiLanguage language, string value) =>
      Pick(language, "功能: ", "Features: ") + value;

    /// <summary>
    /// Resolves the language from Rhino at call time instead of taking it from the caller.
    /// </summary>
    public static string TrialActivatedSummary(DateTime? expiresAtUtc)
    {
      return TrialActivatedSummary(ResolveLanguage(UiLanguage.RhinoDefault), expiresAtUtc);
    }

    /// <summary>
    /// Without an expiry the sentence omits the date; with one it shows the UTC time to the minute.
    /// </summary>
    public static string TrialActivatedSummary(UiLanguage language, DateTime? expiresAtUtc)
    {
      if (language == UiLanguage.Chinese)
      {
        // HasValue is checked first, so FormatUtcMinute never receives null on this path.
        return expiresAtUtc.HasValue
          ? "试用授权成功，有效期至 " + FormatUtcMinute(expiresAtUtc) + " UTC。"
          : "试用授权成功。";
      }

      return expiresAtUtc.HasValue
        ? "Trial license activated successfully. Valid until " + FormatUtcMinute(expiresAtUtc) + " UTC."
        : "Trial license activated successfully.";
    }

    public static string TrialActivatedDialog(DateTime? expiresAtUtc)
    {
      return TrialActivatedDialog(ResolveLanguage(UiLanguage.RhinoDefault), expiresAtUtc);
    }

    /// <summary>
    /// The seven-day period is fixed text and is not derived from expiresAtUtc; a null expiry shows
    /// a dash on both date lines.
    /// </summary>
    public static string TrialActivatedDialog(UiLanguage language, DateTime? expiresAtUtc)
    {
      if (language == UiLanguage.Chinese)
      {
        return
          "授权成功，试用期为 7 天。\n" +
          "到期时间（本地）: " + FormatLocalMinute(expiresAtUtc) + "\n" +
          "到期时间（UTC）: " + FormatUtcMinute(expiresAtUtc) + " UTC";
      }

      return
        "License activated successfully. Trial period is 7 days.\n" +
        "Expires at (Local): " + FormatLocalMinute(expiresAtUtc) + "\n" +
        "Expires at (UTC): " + FormatUtcMinute(expiresAtUtc) + " UTC";
    }

    /// <summary>
    /// Rhino's language id is a numeric culture id, and building a CultureInfo from an id the
    /// runtime doesn't know can throw, which the catch absorbs. Any culture whose two-letter code
    /// is zh counts as Chinese, whatever its script or region.
    /// </summary>
    private static UiLanguage GetRhinoLanguage()
    {
      try
      {
        var cultureId = Localization.CurrentLanguageId;
        // The null-coalescing guard keeps Trim from running on a null name.
        var twoLetter = new CultureInfo(cultureId).TwoLetterISOLanguageName ?? string.Empty;
        if (string.Equals(twoLetter.Trim(), "zh", StringComparison.OrdinalIgnoreCase))
        {
          return UiLanguage.Chinese;
        }
      }
      catch
      {
        // fallback to current UI culture below
      }

      // Reached both when Rhino's culture failed to load and when it loaded but wasn't Chinese, so
      // a Chinese UI culture can still select Chinese even when Rhino reports another language.
      var fallbackTwoLetter = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName ?? string.Empty;
      return string.Equals(fallbackTwoLetter.Trim(), "zh", StringComparison.OrdinalIgnoreCase)
        ? UiLanguage.Chinese
        : UiLanguage.English;
    }

    private static string Pick(UiLanguage language, string chinese, string english)
    {
      return language == UiLanguage.Chinese ? chinese : english;
    }

    /// <summary>
    /// Both localized texts come before the prefix in the argument list, and the prefix is
    /// prepended to whichever one is chosen.
    /// </summary>
    private static string Pick(UiLanguage language, string chineseSuffix, string englishSuffix, string prefix)
    {
      return prefix + (language == UiLanguage.Chinese ? chineseSuffix : englishSuffix);
    }

    /// <summary>
    /// ToUniversalTime treats a value of Unspecified kind as local time, so a value that is really
    /// UTC but unmarked is shifted by the machine's offset.
    /// </summary>
    private static string FormatUtcMinute(DateTime? value)
    {
      if (!value.HasValue)
      {
        return "-";
      }

      return value.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// ToLocalTime treats Unspecified values as UTC and returns Local values unchanged, then
    /// formats the result in the same minute pattern.
    /// </summary>
    private static string FormatLocalMinute(DateTime? value)
    {
      if (!value.HasValue)
      {
        return "-";
      }

      return value.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
  }
}
