/*
 * Immutable record of a link health state with optional heartbeat, rate and drop figures.
 */
using System;

namespace Fenbetix.Core.Link;

public sealed record LinkHealthSnapshot(
    LinkHealthState State,
    TimeSpan? HeartbeatAge,
    double? FramesPerSecond,
    double? RecentDropPercent);
