using SignalCpf.Core.Models;
using SignalCpf.Core.Wire;

namespace SignalCpf.Client.Handlers;

/// <summary>Outcome of joining via link.</summary>
internal sealed record GroupJoinOutcome(Conversation Conversation, GroupChangeResult Change, bool PendingAdminApproval);
