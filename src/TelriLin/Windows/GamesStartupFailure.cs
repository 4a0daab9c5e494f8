/*
 * Names each stage of games startup and each reason it can fail. A failure is carried as a code, a
 * message key, display text and a JSON form.
 */
namespace TelriLin.Windows;

enum GamesStartupStage
{
    ServiceFiles, CommonAgent, ServiceProcess, ServiceHandshake, ServiceHealth, ServiceReady,
    SourceSdkRequest, SourceSdkPoll, SourceSdkReceipt, ReleaseSmoke, ReleaseHealth,
    ReleaseInstallationProof, WebView, WebViewRuntime, Ready
}

enum GamesStartupReason
{
    /// <summary>
    /// UnexpectedFailure is the zero value, so an unset reason reads as unexpected.
    /// </summary>
    UnexpectedFailure, DependencyMissing, DependencyIncompatible, AccessDenied, StateCustodyRejected,
    ConfigurationInvalid, Timeout, InsufficientMemory, IoFailure, PrematureExit, ResponseRejected,
    RecoveryExhausted, Cancelled, CommonSessionExpired, CommonSessionRejected, CommonTransportUnavailable,
    CommonResponseInvalid
}

internal sealed record GamesStartupFailure(string Code, string MessageKey, string Display, string Json);
