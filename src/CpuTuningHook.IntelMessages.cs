/*
 * Builds the user-facing text for Intel tuning results. IntelUnconfirmedText turns up to three
 * unconfirmed readbacks into sentences, matching each to its control for units. IntelTuneMessage
 * picks one of three outcome messages and can embed that text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Web.Script.Serialization;

internal static partial class CpuTuningHook
{
    private static string IntelUnconfirmedText(List<dynamic> unconfirmed, List<dynamic> controls, List<Dictionary<string, object>> changes)
    {
        List<string> parts = new List<string>();
        // Take(3) runs before the null check, so an item lacking read or name still uses one of
        // the three slots.
        foreach (dynamic item in unconfirmed.Take(3))
        {
            if (!(item.read == null || item.name == null))
            {
                string units = null;
                string label = null;
                // Every control is scanned: units come from the control whose Id matches the item,
                // and the label always comes from control "47". If several match, the last one
                // wins.
                foreach (dynamic control in controls)
                {
                    string controlId = ((uint)control.Id).ToString();
                    if (controlId == (string)item.id)
                    {
                        units = IntelUnit((string)control.Units);
                    }
                    if (controlId == "47")
                    {
                        label = (string)control.Name;
                    }
                }

                Dictionary<string, object> shortTerm = changes.FirstOrDefault(x => (string)x["id"] == "47");
                if ((string)item.id == "48" && shortTerm != null && label != null)
                {
                    // Example: the "47" change is 100 and "48" requested 120; since 100 < 120, the
                    // explanatory sentence is used instead of the readback line.
                    decimal shortTermWatts = Convert.ToDecimal(shortTerm["value"], CultureInfo.InvariantCulture);
                    if (shortTermWatts < (decimal)item.requested)
                    {
                        parts.Add(
                            (string)item.name + " can't stay at " + IntelAmount((decimal)item.requested, units) +
                            " while " + label + " is set to " +
                            IntelAmount(shortTermWatts, units) +
                            ": the processor keeps the long-term limit at or below the short-term limit"
                        );
                        // Skips the generic readback sentence for this item.
                        continue;
                    }
                }

                parts.Add((string)item.name + " read " + IntelAmount((decimal)item.read, units) + " instead of " + IntelAmount((decimal)item.requested, units));
            }
        }
        // Returns an empty string when no item produced text; otherwise the parts are comma-joined
        // and end with a period.
        return parts.Count > 0 ? String.Join(", ", parts.ToArray()) + "." : "";
    }

    private static string IntelTuneMessage(string subject, bool reboot, bool moved, string code, string unconfirmedText)
    {
        // Reboot is checked before moved, so it wins when both apply; the final message covers
        // only moved changes.
        if (reboot) return subject + " need a restart of Windows to take effect, so they were not applied.";
        if (!moved) return subject + " were not accepted by the Intel service" + (String.IsNullOrEmpty(code) ? "" : " (" + code + ")") + ". Nothing was changed.";
        return subject + " were not confirmed" + (String.IsNullOrEmpty(unconfirmedText) ? "." : ": " + unconfirmedText) + " The adapter attempted to restore the previous values.";
    }
}
