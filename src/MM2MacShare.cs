using System;
using UnityEngine;

namespace Moonmail2 {
  /// <summary>
  /// Mac share button. It hands the code to the operating system as a
  /// mailto: link, and the mail composer presents itself from there.
  /// Nothing is installed and no account is touched.
  /// </summary>
  public static class MM2MacShare {
    public const string ActionLabel = "Share";
    public const string MailSubject = "Play Moon Mail with me";

    public static bool Available {
      get { return true; }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace text, so no composer opens with an empty body.
    /// </summary>
    public static string MailComposerUrl(string text) {
      if (string.IsNullOrWhiteSpace(text)) return null;
      // Escaping keeps spaces, '&' and '=' in the subject or body from breaking the query.
      return "mailto:?subject=" + Uri.EscapeDataString(MailSubject)
        + "&body=" + Uri.EscapeDataString(text);
    }

    /// <summary>
    /// Opens the mail composer with the code in it, and reports whether the
    /// handoff was made.
    /// </summary>
    public static bool ShareCode(string code) {
      string url = MailComposerUrl("Play Moon Mail with me: " + code);
      if (url == null) return false;
      // OpenURL reports nothing back, so true means the link was handed off, not that mail was
      // sent.
      Application.OpenURL(url);
      return true;
    }
  }
}
