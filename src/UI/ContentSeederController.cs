/*
 * Exposes the admin HTTP API behind the dashboard: a status read, a dry run, and seed, reseed,
 * delete and cancel commands. Seed and reseed first check the definition id. Reseed and delete
 * then settle what happens to editor pages under seeded content before handing off to
 * LaunchBackgroundOperation. That method reserves the operation monitor, runs the command through
 * a mediator from a fresh scope on the thread pool, and reports the outcome back to the monitor.
 * The monitor is the shared state: it holds the running operation and its cancellation token,
 * which Cancel and the status read consult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Application;
using RenleTra.Optimizely.ContentSeeder.Orchestration;

namespace RenleTra.Optimizely.ContentSeeder.UI;

/// <summary>
/// Drives the seeder from the editor UI. Requires the <c>cmsadmin</c> policy.
///
/// Long-running operations (seed, reseed, delete-all) go through the operation monitor and run on
/// a background scope, so they carry on while no browser is connected and a second start is
/// refused while one is running. A request-scope mediator must not be captured and reused later —
/// a fresh scope is created per operation instead.
/// </summary>
[ApiController]
[Route("api/contentseeder")]
[Authorize(Policy = "episerver:cmsadmin")]
public sealed class ContentSeederController : ControllerBase
{
    private readonly ISeedTracker _seedTracker;
    private readonly IMediator _mediator;
    private readonly IContentGenerationProvider _textProvider;
    private readonly IImageContentFactory _imageFactory;
    /// <summary>
    /// Used both for the per-operation scopes of background runs and for a short-lived scope in
    /// GetStatus.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Holds the current operation and its cancellation token; TryBegin refuses a second start
    /// while one is running.
    /// </summary>
    private readonly SeedOperationMonitor _operationMonitor;
    private readonly EditorContentGuard _editorContentGuard;
    private readonly ILogger<ContentSeederController> _logger;

    /// <summary>Wires the controller to the seeder and to the operation monitor that runs it.</summary>
    public ContentSeederController(
        ISeedTracker seedTracker,
        IMediator mediator,
        IContentGenerationProvider textProvider,
        IImageContentFactory imageFactory,
        IServiceScopeFactory serviceScopeFactory,
        SeedOperationMonitor operationMonitor,
        EditorContentGuard editorContentGuard,
        ILogger<ContentSeederController> logger)
    {
        _seedTracker = seedTracker;
        _mediator = mediator;
        _textProvider = textProvider;
        _imageFactory = imageFactory;
        _serviceScopeFactory = serviceScopeFactory;
        _operationMonitor = operationMonitor;
        _editorContentGuard = editorContentGuard;
        _logger = logger;
    }

    /// <summary>Reports what has been seeded, per definition, plus the running operation and which providers are wired up.</summary>
    [HttpGet("status")]
    public async Task<ActionResult<ContentSeederStatus>> GetStatus(CancellationToken ct)
    {
        // The tracker's overall status is the base; the fields below are laid over a copy of it
        // with a with-expression.
        var status = await _seedTracker.GetStatusAsync(ct).ConfigureAwait(false);

        var ids = await _mediator.SendAsync<IReadOnlyList<string>>(new GetDefinitionIdsQuery(), ct)
            .ConfigureAwait(false);
        var changed = await _mediator.SendAsync<IReadOnlyList<string>>(new GetChangedDefinitionsQuery(), ct)
            .ConfigureAwait(false);

        // Keyed by definition id with ordinal comparison; ToDictionary throws if the tracker
        // returns the same id twice.
        var seeded = (await _seedTracker.GetDefinitionStatusesAsync(ct).ConfigureAwait(false))
            .ToDictionary(s => s.SeedDefinitionId, StringComparer.Ordinal);

        // One entry per known definition id, in the order the query returns them. A tracked id
        // keeps its tracker status, an untracked one gets an all-zero status, and tracker entries
        // for ids no longer defined are dropped. Example: ids [a, b] with the tracker holding a
        // and c gives a (tracked) and b (zeros). IsChanged is then set from the changed list.
        var definitions = ids
            .Select(id => (seeded.TryGetValue(id, out var s)
                ? s
                : new SeedDefinitionStatus(id, 0, 0, 0, null, false, false)) with
            {
                IsChanged = changed.Contains(id),
            })
            .ToList();

        bool supportsSections;
        // ISectionSeeder is resolved from its own scope, which is disposed as soon as the flag is
        // read.
        using (var scope = _serviceScopeFactory.CreateScope())
        {
            supportsSections = scope.ServiceProvider.GetRequiredService<ISectionSeeder>().SupportsSections;
        }

        // Operation is a snapshot of the monitor at this moment; a run that starts or ends just
        // after shows on the next call.
        return Ok(status with
        {
            SupportsSections = supportsSections,
            Operation = _operationMonitor.Current,
            ChangedDefinitions = changed.ToArray(),
            Providers = new SeederProviders(Describe(_textProvider), Describe(_imageFactory)),
            Definitions = definitions,
        });
    }

    /// <summary>
    /// Runs the dry-run query on the request's mediator and returns its result directly; it does
    /// not go through the operation monitor, so it is not refused while another operation runs.
    /// </summary>
    [HttpPost("dryrun")]
    public async Task<ActionResult<RenleTra.Optimizely.ContentSeeder.Definitions.DryRunResult>> DryRun([FromQuery] string? definitionId, CancellationToken ct)
    {
        if (await UnknownDefinitionAsync(definitionId, ct) is { } unknown)
            return unknown;

        var result = await _mediator.SendAsync(new DryRunQuery(definitionId), ct).ConfigureAwait(false);
        return Ok(result);
    }

    [HttpPost("seed")]
    public async Task<IActionResult> Seed([FromQuery] string? definitionId, CancellationToken ct)
    {
        if (await UnknownDefinitionAsync(definitionId, ct) is { } unknown)
            return unknown;

        // The lambda resolves IMediator from the background scope it is given, not the injected
        // _mediator, which belongs to the request.
        return LaunchBackgroundOperation(Name("Seed", definitionId),
            (scope, stop) => scope.ServiceProvider.GetRequiredService<IMediator>()
                .SendAsync<OperationCompleted>(new SeedCommand(definitionId), stop).AsTask());
    }

    [HttpPost("reseed")]
    public async Task<IActionResult> Reseed([FromQuery] string? definitionId, [FromQuery] string? editorContent, [FromQuery] int? moveTargetId, CancellationToken ct)
    {
        // The id is checked before the editor-content guard, so an unknown id gets 400 before any
        // report is made or any page is moved.
        if (await UnknownDefinitionAsync(definitionId, ct) is { } unknown)
            return unknown;

        if (await ChooseEditorContentAsync(definitionId, editorContent, moveTargetId, ct) is { } blocked)
            return blocked;

        return LaunchBackgroundOperation(Name("Reseed", definitionId),
            (scope, stop) => scope.ServiceProvider.GetRequiredService<IMediator>()
                .SendAsync<OperationCompleted>(new ReseedCommand(definitionId), stop).AsTask());
    }

    [HttpPost("delete")]
    public async Task<IActionResult> Delete([FromQuery] string? definitionId, [FromQuery] string? editorContent, [FromQuery] int? moveTargetId, CancellationToken ct)
    {
        // May return 422, 400 or 500 without launching; when it returns null, any requested move
        // of editor pages has already been done.
        if (await ChooseEditorContentAsync(definitionId, editorContent, moveTargetId, ct) is { } blocked)
            return blocked;

        return LaunchBackgroundOperation(Name("Delete", definitionId),
            (scope, stop) => scope.ServiceProvider.GetRequiredService<IMediator>()
                .SendAsync<OperationCompleted>(new DeleteAllCommand(definitionId), stop).AsTask());
    }

    /// <summary>
    /// Asks the running operation to stop. Content created so far is kept. When no operation is
    /// running, the caller gets 409 Conflict.
    /// </summary>
    [HttpPost("cancel")]
    public IActionResult Cancel()
    {
        // Read before RequestCancel so the log names the operation that was asked to stop.
        var running = _operationMonitor.Current.Name;

        if (!_operationMonitor.RequestCancel())
            return Conflict("No operation is running.");

        _logger.LogInformation("ContentSeeder: {User} asked the running {Operation} operation to stop.",
            User.Identity?.Name ?? "Someone", running);

        // 202 only means the stop was requested; the background task records the end in the
        // monitor once the operation observes the token.
        return Accepted();
    }

    /// <summary>Whether Delete would take the editor's own pages with it, and the other pages they could be moved onto.</summary>
    [HttpGet("editor-content")]
    public async Task<IActionResult> EditorContent([FromQuery] string? definitionId, CancellationToken ct)
    {
        var report = await _editorContentGuard.ReportAsync(definitionId, ct).ConfigureAwait(false);
        return Ok(report);
    }

    /// <summary>
    /// Checks what deleting the seeded content would take with it: the editor's own pages under it.
    /// Nothing has been deleted when this returns a result.
    ///
    /// With no known choice given, the result is <c>StatusCode(422)</c> with the report as its body —
    /// the editor UI reads it and offers the options. "anyway" proceeds with the delete; "move"
    /// moves the editor's content onto <paramref name="moveTargetId"/> first.
    /// </summary>
    private async Task<IActionResult?> ChooseEditorContentAsync(string? definitionId, string? choice, int? moveTargetId, CancellationToken ct)
    {
        var report = await _editorContentGuard.ReportAsync(definitionId, ct).ConfigureAwait(false);
        // With no editor pages under the seeded content there is nothing to decide, so the caller
        // proceeds whatever choice was sent.
        if (report.Pages.Count == 0)
            return null;

        // Choices match exactly and case-sensitively; "Anyway" or a missing value falls through to
        // the 422 default.
        switch (choice)
        {
            case "anyway":
                _logger.LogWarning("Deleting {Count} editor page(s) under seeded content, as the caller asked.", report.Pages.Count);
                return null;

            // This arm must come before the next one. It rejects a missing target or one that is
            // not among the offered targets. Example: with targets 12 and 40, moveTargetId 13
            // gives 400.
            case "move" when moveTargetId is null
                             || report.Targets.All(t => t.ContentId != moveTargetId):
                return BadRequest("Choose a page from the list to move the editor content under.");

            case "move" when moveTargetId is { } targetId:
                try
                {
                    // The move runs inside the request, before anything is launched; if it throws,
                    // nothing is deleted and the caller gets 500.
                    _editorContentGuard.Move(report.Pages.Select(p => p.ContentId), targetId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not move editor content under page {TargetId}. Nothing was deleted.", targetId);
                    return StatusCode(StatusCodes.Status500InternalServerError,
                        "Could not move the editor content, so nothing was deleted. Check the log for details.");
                }

                _logger.LogInformation("Moved {Count} editor page(s) under page {TargetId} before deleting seeded content.", report.Pages.Count, targetId);
                return null;

            default:
                // The report body lets the UI list the pages and targets and ask again with a
                // choice.
                return StatusCode(StatusCodes.Status422UnprocessableEntity, report);
        }
    }

    /// <summary>Names a provider: its own label when it describes itself, otherwise its type name.</summary>
    private static ProviderInfo Describe(object provider)
        => (provider as IDescribesProvider)?.Describe() ?? new ProviderInfo(provider.GetType().Name, null, false);

    /// <summary>
    /// Builds the operation label for the monitor and logs: ("Seed", "news") gives "Seed news", and
    /// a null id gives just "Seed".
    /// </summary>
    private static string Name(string action, string? definitionId)
        => definitionId == null ? action : $"{action} {definitionId}";

    /// <summary>
    /// A BadRequest when the given id matches no seed definition; null when it does or when no id
    /// is given.
    /// </summary>
    private async Task<ActionResult?> UnknownDefinitionAsync(string? definitionId, CancellationToken ct)
    {
        // A missing id is not an error here; the command receives null as given.
        if (definitionId is null)
            return null;

        var ids = await _mediator.SendAsync<IReadOnlyList<string>>(new GetDefinitionIdsQuery(), ct)
            .ConfigureAwait(false);

        // The match is ordinal, so "News" does not match a definition "news" and yields 400.
        return ids.Contains(definitionId, StringComparer.Ordinal)
            ? null
            : BadRequest($"No seed definition has the id '{definitionId}'.");
    }

    /// <summary>
    /// Runs the operation on a background scope, recording it in the monitor. The scope is created
    /// inside the background task rather than taken from the request, so the mediator's captured
    /// service-provider reference stays alive after the HTTP response has gone.
    /// </summary>
    private IActionResult LaunchBackgroundOperation(
        string name,
        Func<IServiceScope, CancellationToken, Task> operation)
    {
        var userName = User.Identity?.Name;
        // Email lookup falls back in order: the standard email claim, then a plain "email" claim,
        // then the user name if it contains '@'; otherwise it is null.
        var userEmail = User.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value
                        ?? User.FindFirst("email")?.Value
                        ?? (userName != null && userName.Contains('@') ? userName : null);

        // Reserves the monitor before anything runs; when the monitor is already taken, the
        // request gets 409 and no task is started.
        if (!_operationMonitor.TryBegin(name, userEmail, userName))
            return Conflict("An operation is already in progress.");

        // Read after TryBegin so the token belongs to the operation just reserved.
        var token = _operationMonitor.Token;

        // The monitor must hear how it ended (including being cancelled), or the
        // status endpoint would keep reporting the operation as running until the next one started.
        _ = Task.Run(async () =>
        {
            Exception? failure = null;
            try
            {
                // Scope creation sits inside the try, so a failure there also reaches Complete;
                // the scope is disposed asynchronously when the operation finishes or throws.
                await using var scope = _serviceScopeFactory.CreateAsyncScope();
                await operation(scope, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (token.IsCancellationRequested)
            {
                // The editor asked the operation to stop. What was created so far stays.
                failure = ex;
                _logger.LogWarning("ContentSeeder: {Operation} was stopped before it finished. Content created so far is kept; Seed resumes from there.", name);
            }
            catch (Exception ex)
            {
                // Any other failure ends up here and is logged as an error, including a
                // cancellation exception that this token did not cause.
                failure = ex;
                _logger.LogError(ex, "ContentSeeder: Background {Operation} operation failed.", name);
            }
            finally
            {
                // Runs on success, stop and failure alike, passing null or the caught exception.
                _operationMonitor.Complete(failure);
            }
        });

        // Returns at once without awaiting the task; callers follow progress through the status
        // endpoint's Operation field.
        return Accepted();
    }
}
