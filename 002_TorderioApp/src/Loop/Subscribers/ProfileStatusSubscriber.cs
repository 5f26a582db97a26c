/*
 * Hands each loop tick straight to ProfileStatus.WriteAsync, leaving the cancellation token
 * unused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Diagnostics;

namespace Torderio.App.Loop.Subscribers;

/// <summary>
/// Rewrites the profile status snapshot every 5 minutes.
/// </summary>
public sealed class ProfileStatusSubscriber : LoopSubscriber
{
    /// <summary>
    /// The first write comes one minute after start, and later writes come every five minutes.
    /// </summary>
    public ProfileStatusSubscriber()
        : base("Profile Status", TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1))
    { }

    public override Task Action(CancellationToken ct) => ProfileStatus.WriteAsync();
}
