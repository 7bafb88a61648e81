using System;

namespace PrivoRa.Client.Networking;

/// <summary>
/// 客户端网络诊断快照。
/// </summary>
internal readonly record struct ClientNetworkDiagnosticSnapshot(bool Connected, TimeSpan ConnectionElapsed, long LastReceivedPacketNumber);
