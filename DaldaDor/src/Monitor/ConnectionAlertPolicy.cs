namespace DaldaDor.Monitor;

/// <summary>One notification: a title and a line of plain text.</summary>
public sealed record AlertMessage(string Title, string Body);

/// <summary>
/// Decides whether a notification is owed each time the connection is checked, given
/// everything said so far and how long the bad period has lasted. No window and no timer
/// in here, so it is tested by handing it times.
/// </summary>
public sealed class ConnectionAlertPolicy
{
    /// <summary>At most this many give a flapping connection its own line before it is summarised.</summary>
    public const int MaxPerHour = 4;

    public const string ProblemTitle = "Connection problem";
    public const string RestoredTitle = "Connection restored";
    public const string SummaryBody = "More connection problems; see Monitor.";

    /// <summary>Whether the first check has been seen.</summary>
    private bool _seenProbe;

    /// <summary>Whether the too-many-to-say-again line has been sent this hour.</summary>
    private bool _summarySent;

    /// <summary>When the current bad period started, or no bad period.</summary>
    private DateTimeOffset? _outageStart;

    /// <summary>Whether a problem has been announced this bad period.</summary>
    private bool _problemAlertSent;

    /// <summary>The worst reading seen in this bad period.</summary>
    private HealthStatus _worst = HealthStatus.Poor;

    /// <summary>What the announced problem was, so that a worse period is said once.</summary>
    private HealthStatus _alertedAt;

    /// <summary>Whether the announced problem has been said to be worsening.</summary>
    private bool _escalationSent;

    /// <summary>When problem notifications were sent, for the hourly limit.</summary>
    private readonly Queue<DateTimeOffset> _sent = new();

    /// <summary>
    /// Returns a notification to show, or null. The outage start identifies the bad period, so a
    /// changed start means a new one.
    /// </summary>
    public AlertMessage? Probe(HealthStatus status, DateTimeOffset outageStart, DateTimeOffset now, AlertOptions options)
    {
        // A different outage, however brief the one before it was, begins again.
        if (_outageStart != outageStart)
        {
            ClearOutage();
            _outageStart = outageStart;
        }

        // Relies on HealthStatus ordering from better to worse, so the larger value is the worse
        // reading.
        _worst = (HealthStatus)Math.Max((int)_worst, (int)status);

        // The very first check can already be bad, and that is not worth a word.
        if (!_seenProbe)
        {
            _seenProbe = true;
            return null;
        }

        // Fair and Good never alert; Poor alerts only when the option for it is on.
        if (!options.Enabled || status < HealthStatus.Poor || status == HealthStatus.Poor && !options.OnPoor)
            return null;

        // A blip of a second or two is not a problem: wait for the connection to stay down.
        if (now - outageStart < TimeSpan.FromMinutes(options.EffectiveThresholdMinutes))
            return null;

        // Anything past Poor, such as internet down or offline, counts as worse.
        bool escalation = status > HealthStatus.Poor;

        // The state is only marked announced when the message really goes out, so a rate-limited
        // first alert is tried again on the next check.
        if (!_problemAlertSent)
            return Send(new(ProblemTitle, ProblemBody(status, now - outageStart)), now,
                () => { _problemAlertSent = true; _alertedAt = status; });

        // It started as something poor and got worse: that is a fresh announcement.
        if (!_escalationSent && escalation && _alertedAt == HealthStatus.Poor)
            return Send(new(ProblemTitle, ProblemBody(status, now - outageStart)), now,
                () => _escalationSent = true);

        // Once announced, and escalated where that applies, the same bad period says nothing more.
        return null;
    }

    /// <summary>The connection is healthy again; the worst it was is gone, so a new bad period counts afresh.</summary>
    public AlertMessage? Recovered(DateTimeOffset outageStart, DateTimeOffset now, AlertOptions options)
    {
        // Read before clearing, because ClearOutage forgets both the period and the worst reading.
        bool announced = _outageStart == outageStart && _problemAlertSent;
        HealthStatus worst = _worst;
        ClearOutage();
        // A recovery counts as a seen check, so the next bad reading is not treated as the first.
        _seenProbe = true;

        // A dip that was never announced gets no recovery notice either.
        if (!announced || !options.Enabled || !options.OnRecovery)
            return null;

        // Whole minutes rounded down, never shown as zero: 90 seconds reads "1 min".
        int minutes = Math.Max(1, (int)(now - outageStart).TotalMinutes);
        return Send(new(RestoredTitle, $"Back after {minutes} min ({Describe(worst)})."), now, null);
    }

    /// <summary>Monitoring is stopping: the current bad period is forgotten.</summary>
    public void Stopped() => ClearOutage();

    /// <summary>New settings: the next check is an initial reading, not a change.</summary>
    public void Reset()
    {
        ClearOutage();
        // Unlike Stopped, this also makes the next check an initial reading that is passed over.
        _seenProbe = false;
    }

    /// <summary>
    /// _alertedAt is left alone; it is only read after _problemAlertSent is set again, which
    /// rewrites it.
    /// </summary>
    private void ClearOutage()
    {
        _outageStart = null;
        _worst = HealthStatus.Poor;
        _problemAlertSent = false;
        _escalationSent = false;
    }

    /// <summary>Old alerts first out of the hourly count, and never two summaries in a row.</summary>
    private AlertMessage? Send(AlertMessage message, DateTimeOffset now, Action? onSent)
    {
        // Entries an hour old or more leave the window: with sends at 10:00 and 10:30, a send at
        // 11:00 drops the first.
        while (_sent.Count > 0 && now - _sent.Peek() >= TimeSpan.FromHours(1))
            _sent.Dequeue();

        if (_sent.Count < MaxPerHour)
        {
            // A real send reopens the summary, so the next run of rate-limited alerts gets one
            // summary too.
            _summarySent = false;
            _sent.Enqueue(now);
            // Callers record state only here, so a summary or a silenced alert does not count as
            // the problem being announced.
            onSent?.Invoke();
            return message;
        }

        // Everything past the limit after the summary is dropped until the hourly window frees a
        // slot.
        if (_summarySent)
            return null;

        _summarySent = true;
        return new(ProblemTitle, SummaryBody);
    }

    private static string Describe(HealthStatus status) => status switch
    {
        HealthStatus.Offline => "no network",
        HealthStatus.InternetDown => "internet down",
        _ => "slow or unstable"
    };

    private static string ProblemBody(HealthStatus status, TimeSpan duration)
    {
        // Same rounding as the recovery text: below one minute still reads "1 min".
        int minutes = Math.Max(1, (int)duration.TotalMinutes);
        return status switch
        {
            HealthStatus.Offline => $"No network connection for {minutes} min.",
            HealthStatus.InternetDown => $"The internet is down for {minutes} min.",
            _ => $"Slow or unstable connection for {minutes} min."
        };
    }
}
