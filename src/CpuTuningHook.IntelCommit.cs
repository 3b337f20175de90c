using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.ServiceProcess;

internal static partial class CpuTuningHook
{
  private static object IntelCommit(object lib, System.Collections.IList proposals, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> changes, System.Collections.Generic.List<object> before, System.Collections.Generic.Dictionary<uint, decimal> prior, System.Func<System.Collections.Generic.List<object>> read, System.Func<System.Collections.Generic.List<object>, object> snapshotOf, System.Func<uint, decimal, object> replacedEntry, System.Type proposalType, string failCode, string subject)
  {
    bool reboot = false;
    AuthorizeWrite(before);
    string actionCode = null, failure = null;
    bool changed = IntelTune(lib, proposals, out reboot, out actionCode, out failure);
    System.Collections.Generic.List<object> after = null;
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
    System.Collections.Generic.List<object> unconfirmed = after == null ? null : IntelUnconfirmed(changes, after);
    System.Collections.Generic.HashSet<string> confirmedIds = new System.Collections.Generic.HashSet<string>(changes.Select(x => (string)x["id"]));
    System.Collections.Generic.List<object> target = new System.Collections.Generic.List<object>(before);
    if(after != null && unconfirmed.Count == 0 && !reboot)
    {
      if(changed || actionCode == "DidNotAttempt")
      {
        System.Collections.Generic.List<object> restored = new System.Collections.Generic.List<object>();
        foreach(dynamic now in after)
        {
          uint id = (uint)now.Id;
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
      System.Collections.Generic.List<object> baseline = after ?? read();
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
      System.Collections.Generic.List<object> restored = repairChanged ? read() : baseline;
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
  private static object IntelProposal(System.Type proposalType, uint id, decimal value)
  {
    object proposal = Activator.CreateInstance(proposalType);
    proposalType.GetProperty("Id").SetValue(proposal, id, null);
    proposalType.GetProperty("Value").SetValue(proposal, value, null);
    return proposal;
  }
  private static bool IntelTune(object lib, System.Collections.IList proposals, out bool reboot, out string code, out string failure)
  {
    reboot = false;
    code = null;
    failure = null;
    try
    {
      dynamic result = ((dynamic)lib).TuningLib.Tune((dynamic)proposals, out reboot);
      bool success = false;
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
