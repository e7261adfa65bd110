/*
 * Immutable outcome of one diagnostic check, with display text, an optional manual-fix hint and
 * optional localization keys.
 */
namespace TorraZo.App.Setup;

internal sealed record DiagnosticCheckResult(
    DiagnosticCheckId Id,
    string Title,
    DiagnosticCheckStatus Status,
    string Detail,
    bool CanFix,
    string? ManualFixHint = null,
    string? TitleKey = null,
    string? DetailKey = null,
    string? ManualFixHintKey = null);
