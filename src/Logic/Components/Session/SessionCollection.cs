using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The profiles, the selected profile and one session per profile, with the FIFO queues of session
/// additions, removals and selections that Setup feeds and SessionCollectionLogic drains. A queued
/// null ends a pass's dequeue loop.
/// </summary>
public class SessionCollection
{
    private readonly ConcurrentQueue<Profile?> _sessionAdditions = new();
    private readonly ConcurrentQueue<ISessionLogic?> _sessionRemovals = new();
    private readonly ConcurrentQueue<Profile?> _sessionSelections = new();
    private List<Profile> _profiles = [];

    public event Action? OnStartProfileSwitch;

    /// <summary>
    /// Raised with the incoming session before it becomes current.
    /// </summary>
    public event Action<ISessionLogic?>? OnSessionChanging;

    public ISessionLogic? CurrentSessionLogic
    {
        get;
        set
        {
            OnSessionChanging?.Invoke(value);
            field = value;
        }
    }

    public List<ISessionLogic> SessionLogics { get; } = [];

    /// <summary>
    /// Replaced, never changed in place, so it can be read while setup runs.
    /// </summary>
    public IEnumerable<Profile> Profiles => _profiles;

    public Profile? SelectedProfile { get; private set; }

    /// <summary>
    /// Replaces the profile list; each profile whose id is new is queued for a session.
    /// </summary>
    public void SetProfiles(IEnumerable<Profile> profiles)
    {
        var previous = _profiles;
        _profiles = profiles.ToList();
        SelectedProfile = _profiles.FirstOrDefault(profile => profile.ExtractedId == SelectedProfile?.ExtractedId);
        foreach (var profile in _profiles.Where(profile => previous.All(known => known.ExtractedId != profile.ExtractedId)))
        {
            _sessionAdditions.Enqueue(profile);
        }
    }

    public void QueueSessionSelection(Profile? profile)
    {
        SelectedProfile = profile;
        _sessionSelections.Enqueue(profile);
        OnStartProfileSwitch?.Invoke();
    }

    /// <summary>
    /// Queues the profile's session, if it has one, for removal.
    /// </summary>
    public void QueueSessionRemoval(Profile profile)
    {
        if (TryGetSessionLogic(profile, out var session))
        {
            _sessionRemovals.Enqueue(session);
        }
    }

    public bool HasQueuedSessionSelections() => !_sessionSelections.IsEmpty;

    public bool TryDequeueSessionAddition(out Profile? profile)
    {
        return _sessionAdditions.TryDequeue(out profile);
    }

    public bool TryDequeueSessionRemoval(out ISessionLogic? session)
    {
        return _sessionRemovals.TryDequeue(out session);
    }

    public bool TryDequeueSessionSelection(out Profile? profile)
    {
        return _sessionSelections.TryDequeue(out profile);
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic? session)
    {
        session = SessionLogics.FirstOrDefault(session => session.Profile?.ExtractedId == profile.ExtractedId);
        return session != null;
    }

    /// <summary>
    /// The sessions of the profile's group, or its own session when it has no group.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessions)
    {
        sessions = SessionLogics.Where(session => session.Profile?.ExtractedId == profile.ExtractedId ||
                                                  (profile.Grouping != null && session.Profile?.Grouping?.GroupId == profile.Grouping.GroupId)).ToList();
        return sessions.Count > 0;
    }

    /// <summary>
    /// The selected profile, else the best-weighted one, never the excluded one.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile(Profile? excluded = null)
    {
        var candidates = _profiles.Where(profile => profile.ExtractedId != excluded?.ExtractedId).ToList();
        return candidates.FirstOrDefault(profile => profile.ExtractedId == SelectedProfile?.ExtractedId) ??
               candidates.OrderByDescending(profile => profile.Grouping?.Weight ?? 0).FirstOrDefault();
    }

    public async Task ClearSessionsAsync()
    {
        CurrentSessionLogic = null;
        foreach (var session in SessionLogics.ToList())
        {
            SessionLogics.Remove(session);
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }
}
