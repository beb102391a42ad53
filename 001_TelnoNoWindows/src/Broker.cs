/*
 * Message records for broker exchange: a request and its reply.
 */
using TelnoNo.Core;

namespace TelnoNo.Windows;

internal sealed record BrokerRequest(string Kind,Lease? Lease=null,string? Api=null);
internal sealed record BrokerReply(bool Success,TunnelStats? Stats=null,string? Error=null);
