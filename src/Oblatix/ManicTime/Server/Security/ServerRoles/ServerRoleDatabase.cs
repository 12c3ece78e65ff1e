/*
 * Stores server roles in one JSON file and answers whether a role lets a user perform an
 * operation, server-wide or within one team; membership changes rewrite the file through the
 * store.
 */
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// A member without TeamId holds the role's operations server-wide; with TeamId, for that team's members.
/// </summary>
public record ServerRoleMember(int UserId, int? TeamId = null);

public record ServerRole(int Id, string Name, Operation[] Operations, ServerRoleMember[] Members)
{
    /// <summary>
    /// Example: a member (5, null) grants user 5 for any team or none, while (5, 3) grants only
    /// when teamId is 3.
    /// </summary>
    public bool Grants(int userId, Operation operation, int? teamId) =>
        Operations.Contains(operation) && Members.Any(a => a.UserId == userId && (a.TeamId == null || a.TeamId == teamId));
}

public class ServerRoleDatabase(DataFolder dataFolder)
{
    private readonly JsonStore<ServerRole> _store = new(dataFolder, "roles.json");

    public ServerRole[] GetAll() => _store.GetAll();

    public Task AddMemberAsync(int roleId, ServerRoleMember member, CancellationToken cancellationToken)
    {
        _store.Change(rows =>
        {
            // Record equality skips a member with the same user and team already present; an
            // unknown roleId changes no row.
            for (var i = 0; i < rows.Count; i++)
                if (rows[i].Id == roleId && !rows[i].Members.Contains(member))
                    rows[i] = rows[i] with { Members = [.. rows[i].Members, member] };
        });
        return Task.CompletedTask;
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        _store.Change(rows =>
        {
            // Drops both server-wide and team-scoped memberships of the user from every role.
            for (var i = 0; i < rows.Count; i++)
                rows[i] = rows[i] with { Members = rows[i].Members.Where(a => a.UserId != userId).ToArray() };
        });
        return Task.CompletedTask;
    }
}
