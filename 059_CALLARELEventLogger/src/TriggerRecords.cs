/*
 * Timestamped, ID-tagged activity records, with triggers split into button presses, which carry
 * the presser's user name, and automatic triggers.
 */
using System;

namespace CALLAREL.EventLogger
{
  public class ActivityRecord
  {
    public DateTime Timestamp { get; set; }

    public Guid ID { get; set; }
  }

  public abstract class TriggerRecord : ActivityRecord
  {
  }

  public class ButtonPressRecord : TriggerRecord
  {
    public string PressedByUserName { get; set; }
  }

  public class AutoTriggerRecord : TriggerRecord
  {
  }
}
