/*
 * Scripted diagnostics for UI tests: evaluation returns the current check list, and each fix takes
 * the next prepared result for that check and swaps it into the list, so later evaluations show
 * it.
 */
using TorraZo.App.Setup;

namespace TorraZo.App.UiTesting;

internal sealed class UiTestDiagnosticService : IDiagnosticService
{
    private readonly Dictionary<DiagnosticCheckId, Queue<DiagnosticCheckResult>> _fixResults;
    private IReadOnlyList<DiagnosticCheckResult> _currentChecks;

    public UiTestDiagnosticService(
        IReadOnlyList<DiagnosticCheckResult> initialChecks,
        IReadOnlyDictionary<DiagnosticCheckId, IReadOnlyList<DiagnosticCheckResult>>? fixResults = null)
    {
        // Each result list is copied into its own queue, so fixes use up the queue without
        // changing the caller's lists; with no map, no fix is configured.
        _fixResults = (fixResults ?? new Dictionary<DiagnosticCheckId, IReadOnlyList<DiagnosticCheckResult>>())
            .ToDictionary(pair => pair.Key, pair => new Queue<DiagnosticCheckResult>(pair.Value));
        _currentChecks = initialChecks;
    }

    public Task<IReadOnlyList<DiagnosticCheckResult>> EvaluateAsync(string adapterDescription, string adapterAlias, CancellationToken cancellationToken = default)
        => Task.FromResult(_currentChecks);

    public Task<DiagnosticCheckResult> TryFixAsync(DiagnosticCheckId checkId, string adapterDescription, string adapterAlias, CancellationToken cancellationToken = default)
    {
        // Two prepared results for a check serve two fix calls; the third, or any call for an
        // unlisted check, throws.
        if (!_fixResults.TryGetValue(checkId, out var queue) || queue.Count == 0)
        {
            throw new InvalidOperationException($"No fix result configured for {checkId}.");
        }

        var replacement = queue.Dequeue();
        // Builds a new array, so a list already returned by EvaluateAsync keeps its old entries.
        _currentChecks = _currentChecks
            .Select(check => check.Id == checkId ? replacement : check)
            .ToArray();
        return Task.FromResult(replacement);
    }
}
