using System.Reflection;
using SIPSorcery.Net;

namespace SelraFen.RemoteAgent;

// SIPSorcery's SCTP sender waits _burstPeriodMilliseconds (50) between bursts when no SACK has
// come, which caps a data channel's throughput. The field is private, so it is set by reflection;
// the result line says what was done, with "->" only when the value was changed.
public static class SctpTuning
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static string Apply(RTCPeerConnection pc, int burstMilliseconds)
    {
        try
        {
            object owner = pc;
            foreach (var step in new[] { "sctp", "RTCSctpAssociation", "_dataSender" })
            {
                var type = owner.GetType();
                var next = type.GetProperty(step, Members)?.GetValue(owner) ?? type.GetField(step, Members)?.GetValue(owner);
                if (next is null) return $"{type.Name} has no {step}";
                owner = next;
            }
            var field = owner.GetType().GetField("_burstPeriodMilliseconds", Members);
            if (field is null) return $"{owner.GetType().Name} has no _burstPeriodMilliseconds";
            var before = field.GetValue(owner);
            field.SetValue(owner, burstMilliseconds);
            return $"{owner.GetType().Name} burst period {before}->{burstMilliseconds} ms";
        }
        catch (Exception e) { return "SCTP tuning failed: " + e.Message; }
    }
}
