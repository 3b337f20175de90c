/*
 * Applies tuning proposals through a dynamically typed library object, reads the settings back,
 * and either reports success or tries to restore every prior value. IntelCommit authorizes against
 * the before state, calls IntelTune, rereads through the read delegate, and checks the changes
 * with IntelUnconfirmed. If everything is confirmed, it returns an ok result that lists other
 * settings that drifted from their prior values. Otherwise it builds repair proposals with
 * IntelProposal, tunes again, rereads, and reports whether the rollback matched the prior values
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.ServiceProcess;

internal static partial class CpuTuningHook
{
  private static object IntelCommit(object lib, System.Collections.IList proposals, List<Dictionary<string, object>> changes, List<object> before, Dictionary<uint, decimal> prior, Func<List<object>> read, Func<List<object>, object> snapshotOf, Func<uint, decimal, object> replacedEntry, Type proposalType, string failCode, string subject)
  {
    bool reboot = false;
    AuthorizeWrite(before);
    string actionCode = null, failure = null;
    bool changed = IntelTune(lib, proposals, out reboot, out actionCode, out failure);
    List<object> after = null;
    try
    {
      after = read();
    }
    catch(Exception readError)
    {
      if(failure == null)
      {
        failure = readError.GetType().Name;
      }
    }
    // When the readback threw, after is null and so is unconfirmed, which sends control straight
    // to the rollback path.
    List<object> unconfirmed = after == null ? null : IntelUnconfirmed(changes, after);
    HashSet<string> confirmedIds = new HashSet<string>(changes.Select(x => (string)x["id"]));
    List<object> target = new List<object>(before);
    if(after != null && unconfirmed.Count == 0 && !reboot)
    {
      // The success return needs Tune to report success or the "DidNotAttempt" code. Any other
      // outcome, even with every change confirmed, falls through to rollback.
      if(changed || actionCode == "DidNotAttempt")
      {
        List<object> restored = new List<object>();
        foreach(dynamic now in after)
        {
          uint id = (uint)now.Id;
          // Settings outside the change set whose value now differs from prior are reported and
          // added to the target. No hardware write is made for them here.
          if(!confirmedIds.Contains(id.ToString()) && prior.TryGetValue(id, out decimal was) && was != (decimal)now.ActiveValue)
          {
            restored.Add(new { id = id.ToString(), was = was, current = (decimal)now.ActiveValue });
            target.Add(replacedEntry(id, was));
          }
        }
        return new {
          ok = true,
          target = target,
          restore = restored,
          restoredState = snapshotOf(after)
        };
      }
    }
    bool verified = false;
    bool repairChanged = true;
    object restoredState = null;
    try
    {
      // If the earlier read failed, one more read is tried here. If this read throws as well, the
      // catch below leaves verified false.
      List<object> baseline = after ?? read();
      System.Collections.IList repair = (System.Collections.IList)Activator.CreateInstance(proposals.GetType());
      foreach(dynamic current in baseline)
      {
        uint id = (uint)current.Id;
        if(prior.TryGetValue(id, out decimal was) && was != (decimal)current.ActiveValue)
        {
          repair.Add(IntelProposal(proposalType, id, was));
          if(!confirmedIds.Contains(id.ToString()))
          {
            target.Add(replacedEntry(id, was));
          }
        }
      }
      repairChanged = repair.Count > 0;
      bool repairReboot = false;
      string repairCode = null, repairFailure = null;
      if(repairChanged)
      {
        IntelTune(lib, repair, out repairReboot, out repairCode, out repairFailure);
      }
      List<object> restored = repairChanged ? read() : baseline;
      // A prior id that is missing from the reread makes this false, and so does a repair that
      // asks for a reboot. An empty prior map gives true.
      verified = !repairReboot && prior.All(was => restored.Any(c => (uint)((dynamic)c).Id == was.Key && (decimal)((dynamic)c).ActiveValue == was.Value));
      restoredState = snapshotOf(restored);
    }
    catch
    {
    }
    string message = "";
    try
    {
      if(unconfirmed != null && after != null)
      {
        message = IntelUnconfirmedText(unconfirmed, after, changes);
      }
    }
    catch
    {
    }
    return new { ok = false, applied = false, code = failCode, message = IntelTuneMessage(subject, reboot, repairChanged, actionCode, message), rollbackVerified = verified, target = target, restoredState = restoredState, details = new { actionCode = actionCode, hardwareChanged = changed, needsReboot = reboot, failure = failure, unconfirmed = unconfirmed } };
  }
  private static object IntelProposal(Type proposalType, uint id, decimal value)
  {
    object proposal = Activator.CreateInstance(proposalType);
    proposalType.GetProperty("Id").SetValue(proposal, id, null);
    proposalType.GetProperty("Value").SetValue(proposal, value, null);
    return proposal;
  }
  private static bool IntelTune(object lib, System.Collections.IList proposals, out bool reboot, out string code, out string failure)
  {
    // The out values are reset first, so a call that throws still reports no reboot, no code, and
    // only the exception type name.
    reboot = false;
    code = null;
    failure = null;
    try
    {
      dynamic result = ((dynamic)lib).TuningLib.Tune((dynamic)proposals, out reboot);
      bool success = false;
      // A result that cannot be cast to bool is treated as failure, but its GeneralCode is still
      // read.
      try
      {
        success = (bool)result;
      }
      catch
      {
      }
      try
      {
        code = Convert.ToString((object)result.GeneralCode, System.Globalization.CultureInfo.InvariantCulture);
      }
      catch
      {
      }
      return success;
    }
    catch(Exception error)
    {
      failure = error.GetType().Name;
      return false;
    }
  }
}
