using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Extensions;

/// <summary>
/// Picks the session of a profile group to make current.
/// </summary>
public static class SessionSelectionExtensions
{
    private static readonly TimeSpan UnavailableFor = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Tries the members by weight, fallbacks (weight 0) last, skipping those found unavailable in
    /// the last minute, and takes the first whose controller is reachable. On a local network
    /// problem, or when none is reachable, the best-weighted member is taken.
    /// </summary>
    public static async Task<ISessionLogic?> SelectSessionLogicAsync(this List<ISessionLogic> group, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (group.Count == 1)
        {
            return group[0];
        }

        // An abort ends the wait at once; the loop goes on on a pool thread, not on the aborting one.
        var aborted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var registration = cancellationToken.Register(() => aborted.TrySetResult());
        var byWeight = group.OrderByDescending(session => session.Profile?.Grouping?.Weight ?? 0).ToList();
        foreach (var session in byWeight.Where(session => now - session.UnavailableAt >= UnavailableFor))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var check = session.IsControllerReachable(cancellationToken);
            await Task.WhenAny(check, aborted.Task).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var reachable = await check.ConfigureAwait(false);
            if (reachable != false)
            {
                return reachable == true ? session : byWeight[0];
            }
        }

        return byWeight[0];
    }

    /// <summary>
    /// A random member other than the excluded one, each as likely as its weight; fallbacks only
    /// when no other member is left.
    /// </summary>
    public static ISessionLogic? SelectSessionLogicOnWeight(this List<ISessionLogic> group, Random random, ISessionLogic? excluded)
    {
        var candidates = group.Where(session => session != excluded).ToList();
        var weighted = candidates.Where(session => session.Profile?.Grouping?.Weight > 0).ToList();
        if (weighted.Count == 0)
        {
            return candidates.FirstOrDefault();
        }

        var pick = random.Next(weighted.Sum(session => session.Profile!.Grouping!.Weight));
        return weighted.First(session => (pick -= session.Profile!.Grouping!.Weight) < 0);
    }
}
