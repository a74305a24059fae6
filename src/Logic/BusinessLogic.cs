/*
 * Runs the client's top-level state machine on a polling loop: each pass of StartAsync first
 * enters any queued state, then lets the current state process, then sleeps for _processLoopWait
 * milliseconds. The machine starts idle. The status provider's ready event queues the setup state.
 * A valid setup pass moves straight into the profile state, and an invalid session pass queues
 * setup again. Event handlers only write the single queued slot or the run flag, so state changes
 * from events take effect at the start of the next loop pass rather than inside the handler.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Extensions;

namespace Shared.Client.Logic;

public class BusinessLogic : IStateLogic, IAsyncDisposable
{
    /// <summary>
    /// Checked at the top of every loop pass and after each setup pass; once false, the loop ends
    /// after the pass in progress and its sleep.
    /// </summary>
    private bool _keepRunning = true;

    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    /// <summary>
    /// Milliseconds passed to Thread.Sleep between passes; 0 makes the loop run back to back.
    /// </summary>
    private readonly int _processLoopWait;
    private readonly bool _waitForReady;

    /// <summary>
    /// The state being processed; it is replaced only when its DoTransitionAsync accepts the new
    /// state.
    /// </summary>
    private BusinessLogicState _internalState;
    /// <summary>
    /// One pending state at most: a later QueueState overwrites an earlier one, and null means
    /// nothing is pending.
    /// </summary>
    private BusinessLogicState? _queuedState;

    public static BusinessLogic Create(
        SetupLogic setupLogic,
        StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic,
        int processLoopWait,
        bool waitForReady = true)
    {
        return new BusinessLogic(setupLogic, statusProvider, sessionCollectionLogic, processLoopWait, waitForReady);
    }

    public async Task WaitForReady()
    {
        if (_waitForReady)
            return;
        await UpdateInternalStateAsync(new SetupState(this));
    }

    /// <summary>
    /// Subscribes four event handlers; DisposeAsync removes the same four, so the two must be kept
    /// in step when handlers are added.
    /// </summary>
    private BusinessLogic(
        SetupLogic setupLogic,
        StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic,
        int processLoopWait,
        bool waitForReady = true)
    {
        _internalState = new BusinessIdleState(this);
        _processLoopWait = processLoopWait;
        _waitForReady = waitForReady;
        _setupLogic = setupLogic;
        _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;
        _sessionCollectionLogic = sessionCollectionLogic;
        _statusProvider = statusProvider;
        _statusProvider.OnReady += HandleOnReady;
        _statusProvider.OnCleanUpState += HandleOnCleanUpState;
        _statusProvider.OnShutdown += HandleOnShutdown;
    }

    /// <summary>
    /// Stops the loop first, then disposes the session collection, then unsubscribes, so events
    /// arriving during disposal can still queue states but nothing will enter them.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Debug.Log.Debug("Begin dispose");
        Shutdown();
        await _sessionCollectionLogic.DisposeAsync().ConfigureAwait(false);
        _setupLogic.OnSetupWillBeUpdated -= HandleOnSetupWillBeUpdated;
        _statusProvider.OnReady -= HandleOnReady;
        _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
        _statusProvider.OnShutdown -= HandleOnShutdown;
        Debug.Log.Debug("Dispose completed");
        GC.SuppressFinalize(this);
    }

    public void Shutdown()
    {
        _keepRunning = false;
    }

    /// <summary>
    /// Returns only when _keepRunning is seen false at the top of the loop, for example after
    /// Shutdown or the provider's shutdown event.
    /// </summary>
    public async Task StartAsync()
    {
        while (_keepRunning)
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();
            await ProcessAsync(currentTime);
            System.Threading.Thread.Sleep(_processLoopWait);
        }
    }

    #region Business states

    /// <summary>
    /// Queued state goes first so that a state requested by an event since the last pass is entered
    /// before anything is processed.
    /// </summary>
    private async Task ProcessAsync(Time currentTime)
    {
        await UpdateToQueuedStateAsync();
        await _internalState.ProcessAsync(currentTime);
    }

    /// <summary>
    /// A valid setup moves directly, not via the queue, into ProfileState in the same pass; an
    /// invalid setup, or a stop request, leaves the current state to retry on the next pass.
    /// </summary>
    public async Task ProcessSetupAsync(Time currentTime)
    {
        var setupIsValid = await _setupLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        if (!setupIsValid || !_keepRunning)
            return;

        await UpdateInternalStateAsync(new ProfileState(this));
    }

    /// <summary>
    /// A failed session pass only queues SetupState; the current state still ends this pass and
    /// setup is entered at the start of the next one.
    /// </summary>
    public async Task ProcessProfileAsync(Time currentTime)
    {
        var sessionLogicIsValid = await _sessionCollectionLogic.ProcessAsync(currentTime);
        if (!sessionLogicIsValid)
            QueueState(new SetupState(this));
    }

    #endregion

    #region StateLogic

    /// <summary>
    /// Sends the current status when preparing ProfileState, or when preparing SetupState while no
    /// setup has been created and no migration is pending; every other preparation only logs.
    /// </summary>
    public Task PrepareStateAsync(IInternalState internalState)
    {
        Debug.Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");
        if ((internalState is SetupState && !_statusProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate) || internalState is ProfileState)
            _statusProvider.SendCurrentState();

        return Task.CompletedTask;
    }

    public Task DiscardStateAsync(IInternalState internalState)
    {
        Debug.Log.Debug("Discard state '" + internalState.PrintClassName() + "'");
        return Task.CompletedTask;
    }

    private void QueueState(BusinessLogicState queuedState)
    {
        Debug.Log.Debug("Queuing state '" + queuedState.PrintClassName() + "'");
        _queuedState = queuedState;
    }

    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
            return;

        Debug.Log.Debug($"Queued state ['{_queuedState}']");
        var queuedState = _queuedState;
        // Cleared before the transition, so a state queued while it runs is kept; a refused queued
        // state is dropped rather than retried.
        _queuedState = null;
        await UpdateInternalStateAsync(queuedState);
    }

    /// <summary>
    /// When the current state refuses, the current state is kept and newState is discarded, with no
    /// retry.
    /// </summary>
    private async Task UpdateInternalStateAsync(BusinessLogicState newState)
    {
        var transitionOk = await _internalState.DoTransitionAsync(newState);
        if (!transitionOk)
            return;

        Debug.Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");
        _internalState = newState;
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Only the first ready event while idle starts the machine; once past idle, later ready events
    /// queue nothing.
    /// </summary>
    private void HandleOnReady()
    {
        if (_internalState is BusinessIdleState)
            QueueState(new SetupState(this));
    }

    /// <summary>
    /// Drops a pending transition without touching the current state.
    /// </summary>
    private void HandleOnCleanUpState()
    {
        _queuedState = null;
    }

    private void HandleOnShutdown()
    {
        Debug.Log.Debug("Shutdown requested");
        _keepRunning = false;
    }

    /// <summary>
    /// Ignored while idle and while already in setup; from any other state, such as ProfileState,
    /// setup is queued and entered on the next pass.
    /// </summary>
    private void HandleOnSetupWillBeUpdated()
    {
        if (_internalState is BusinessIdleState)
            return;

        if (_internalState is not SetupState)
            QueueState(new SetupState(this));
    }

    #endregion
}

#region State Classes

/// <summary>
/// Base for states tied to one BusinessLogic, whose PrepareStateAsync and DiscardStateAsync see
/// them as IInternalState.
/// </summary>
public abstract class BusinessLogicState : InternalState<BusinessLogic>
{
    protected BusinessLogicState(BusinessLogic logic) : base(logic) { }
}

/// <summary>
/// Starting state: it accepts every transition and does nothing on each pass, so it stays current
/// until a state is queued.
/// </summary>
internal class BusinessIdleState : BusinessLogicState
{
    public BusinessIdleState(BusinessLogic businessLogic) : base(businessLogic) { }

    protected override bool IsValidTransition(IInternalState newState) => true;

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    public override string ToString() => "idle";
}

#endregion
