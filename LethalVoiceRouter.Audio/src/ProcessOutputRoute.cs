/*
 * Points both output roles of a process at one endpoint and can later put back the endpoints it
 * found before the first change. Those earlier endpoints are saved through the backup and also
 * kept in memory, so a route built later on the same backup loads them in its constructor and can
 * still restore them. Every write goes through ChangeEndpoints, which on failure writes back the
 * values read just before. If that rollback also fails, both failures are reported together.
 */
namespace LethalVoiceRouter.Audio;

public interface IProcessAudioPolicy
{
    string? GetEndpoint(int role);
    void SetEndpoint(int role, string? endpointId);
}

public interface IProcessAudioBackup
{
    string[]? Load();
    void Save(string[] endpoints);
    void Clear();
}

public sealed class ProcessOutputRoute
{
    private readonly IProcessAudioPolicy policy;
    private readonly IProcessAudioBackup backup;
    private string?[]? original;

    public ProcessOutputRoute(IProcessAudioPolicy policy, IProcessAudioBackup backup)
    {
        this.policy = policy;
        this.backup = backup;
        original = backup.Load();
        // A loaded backup must hold exactly one entry per role (0 and 1). Any other length stops
        // construction rather than restoring a partial set.
        if (original != null && original.Length != 2)
        {
            throw new System.IO.InvalidDataException("The game output recovery file is invalid.");
        }
    }

    public void Apply(string endpointId)
    {
        Apply(endpointId, false);
    }

    public void Apply(string endpointId, bool force)
    {
        string?[] current = ReadEndpoints();
        // True only when both roles already equal endpointId. With force set, both set calls still
        // run even then.
        bool alreadyApplied = System.Linq.Enumerable.All(current, endpoint => endpoint == endpointId);
        if (alreadyApplied && !force)
        {
            return;
        }

        // The backup is taken once, at the first real change, and later Apply calls keep it.
        // Restore therefore returns to the settings from before any routing, not to the previous
        // target. Nothing is saved when the roles already match, since there is nothing to undo.
        if (original == null && !alreadyApplied)
        {
            backup.Save(current);
            original = current;
        }

        ChangeEndpoints(new[] { endpointId, endpointId }, current, force);
    }

    public void ReapplyCurrent()
    {
        string?[] current = ReadEndpoints();
        // Writes each role's present value back to itself, with the set calls forced.
        ChangeEndpoints(current, current, true);
    }

    public void Restore()
    {
        if (original == null)
        {
            return;
        }

        // Only roles that differ from the saved values are written. The backup is cleared only
        // after that succeeds, so a failed restore keeps the saved values for another try.
        ChangeEndpoints(original, ReadEndpoints(), false);
        backup.Clear();
        original = null;
    }

    private string?[] ReadEndpoints()
    {
        return new[] { policy.GetEndpoint(0), policy.GetEndpoint(1) };
    }

    private void ChangeEndpoints(string?[] desired, string?[] current, bool force = false)
    {
        try
        {
            for (int role = 0; role < 2; role++)
            {
                if (force || current[role] != desired[role])
                {
                    policy.SetEndpoint(role, desired[role]);
                }
            }
        }
        catch (System.Exception exception)
        {
            var failures = new System.Collections.Generic.List<System.Exception> { exception };
            // The rollback writes every role back to the value read before the change, whether or
            // not that role was touched.
            for (int role = 0; role < 2; role++)
            {
                try
                {
                    policy.SetEndpoint(role, current[role]);
                }
                catch (System.Exception restoreFailure)
                {
                    failures.Add(restoreFailure);
                }
            }

            if (failures.Count > 1)
            {
                throw new System.AggregateException("Failed to change game output and restore the previous settings.", failures);
            }

            // When the rollback succeeded, the original exception is rethrown unchanged.
            throw;
        }
    }
}
