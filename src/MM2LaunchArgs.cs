using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Collects the command-line arguments of a launch and, when any proof flag is present, logs them
// and writes a receipt of what arrived to the persistent data folder.
namespace Moonmail2 {
  public static class MM2LaunchArgs {
    public const string ReceiptName = "mm2-launch-receipt.json";

    /// <summary>
    /// Null means not read yet.
    /// </summary>
    static string[] managed, native, all;
    // Managed command-line args as returned by the runtime.
    public static string[] Managed {
      get {
        if (managed != null) return managed;
        // A null result or a throw becomes an empty array, so callers never see null.
        try { managed = Environment.GetCommandLineArgs() ?? new string[0]; }
        catch (Exception) { managed = new string[0]; }
        return managed;
      }
    }

    // Native launcher arguments; none are supplied here, so this is always empty.
    public static string[] Native {
      get {
        if (native != null) return native;
        native = new string[0];
        return native;
      }
    }

    // The deduplicated union of managed and native arguments.
    public static string[] All {
      get {
        if (all != null) return all;
        var merged = new List<string>(Managed);
        // Managed order and its own duplicates are kept; only native args already present are
        // dropped.
        foreach (var arg in Native) if (!merged.Contains(arg)) merged.Add(arg);
        return all = merged.ToArray();
      }
    }

    /// <summary>
    /// Exact, case-sensitive whole-argument match.
    /// </summary>
    public static bool Has(string flag) { return Array.IndexOf(All, flag) >= 0; }

    static bool AnyProofArg(string[] a) {
      foreach (var arg in a) if (arg != null && arg.StartsWith("--mm2-", StringComparison.Ordinal)) return true;
      return false;
    }

    // Only a launch that carries proof arguments writes anything, so launches without proof flags
    // leave no receipt behind. The cached lists are reset first so every load reads the command
    // line afresh.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void WriteReceipt() {
      // Static fields can outlive a reload, so they are cleared before reading.
      all = null; native = null; managed = null;
      bool managedHasProof = AnyProofArg(Managed), nativeHasProof = AnyProofArg(Native);
      if (!managedHasProof && !nativeHasProof) return;
      var receipt = new Receipt {
        time = DateTime.UtcNow.ToString("o"),
        platform = Application.platform.ToString(),
        persistentDataPath = Application.persistentDataPath,
        managed = Managed,
        native = Native,
        managedHasProof = managedHasProof,
        nativeHasProof = nativeHasProof
      };
      Debug.Log("MM2_LAUNCH_ARGS managed=" + string.Join(" ", Managed) + " | native=" + string.Join(" ", Native));
      // Overwrites any earlier receipt. A failed write is only logged.
      try { File.WriteAllText(Path.Combine(Application.persistentDataPath, ReceiptName), JsonUtility.ToJson(receipt, true)); }
      catch (Exception ex) { Debug.LogError("MM2_LAUNCH_ARGS receipt: " + ex.Message); }
    }

    /// <summary>
    /// Public fields are what JsonUtility serializes.
    /// </summary>
    [Serializable] sealed class Receipt {
      public string time, platform, persistentDataPath;
      public string[] managed, native;
      public bool managedHasProof, nativeHasProof;
    }
  }
}
