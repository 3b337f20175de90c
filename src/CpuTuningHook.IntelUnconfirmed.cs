/*
 * Checks each requested setting change against the values read back afterward and reports every
 * change whose id has no read-back entry or whose active value differs from the request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Web.Script.Serialization;

internal static partial class CpuTuningHook {
    private static List<Object> IntelUnconfirmed(List<Dictionary<String, Object>> changes, List<Object> after) {
        var issues = new List<Object>();
        foreach (var change in changes) {
            decimal desired = Convert.ToDecimal(change["value"], CultureInfo.InvariantCulture);
            // Ids match only as the decimal text of the uint Id, so a change id of "05" would not
            // match Id 5.
            dynamic cur = after.FirstOrDefault(c => ((uint)((dynamic)c).Id).ToString() == (string)change["id"]);
            if (cur == null) {
                issues.Add(new { id = (string)change["id"], requested = desired, read = (object)null, name = (string)null });
            } else if ((decimal)cur.ActiveValue != desired) {
                issues.Add(new { id = (string)change["id"], requested = desired, read = (object)(decimal)cur.ActiveValue, name = (string)cur.Name });
            }
        }
        return issues;
    }
}
