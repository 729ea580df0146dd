/*
 * Exposes one stream of SidecarEvent items, read with await foreach.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Abstractions;

public interface ISidecarEvents
{
    IAsyncEnumerable<SidecarEvent> SubscribeEventsAsync(CancellationToken cancellationToken = default);
}
