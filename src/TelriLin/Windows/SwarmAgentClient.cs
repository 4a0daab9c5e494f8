/*
 * Defines the JSON handshake read from the agent and the connection details kept afterwards.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TelriLin.Windows;
/// <summary>
/// Deserialization throws on any JSON property not declared below, instead of ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record SwarmAgentHandshake(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("protocol")] int Protocol,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("pid")] int ProcessId,
    [property: JsonPropertyName("launcher_pid")] int LauncherProcessId,
    [property: JsonPropertyName("owner")] bool Owner,
    [property: JsonPropertyName("member_session")] string MemberSession);
/// <summary>
/// Endpoint and tokens for talking to the agent, separate from the raw handshake fields.
/// </summary>
internal sealed record SwarmAgentConnection(
    string Endpoint,
    string SessionToken,
    string MemberSession,
    int Port);
