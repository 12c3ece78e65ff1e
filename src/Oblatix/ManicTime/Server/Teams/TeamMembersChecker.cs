/*
 * Lists the team colleagues the current user may act on for an operation, by joining the user's
 * team-scoped role memberships with the stored teams.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase)
{
    /// <summary>
    /// The other members of the teams for which a team-scoped role membership grants the current user the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        // Server-wide memberships, whose TeamId is null, are left out here and so add no teams.
        var teamIds = serverRoleDatabase.GetAll()
            .Where(a => a.Operations.Contains(operation))
            .SelectMany(a => a.Members)
            .Where(a => a.UserId == userId && a.TeamId != null)
            .Select(a => a.TeamId!.Value)
            .ToHashSet();
        var teams = await teamDatabase.GetAllAsync(cancellationToken);
        // A colleague in two matching teams appears twice, and the current user is always
        // excluded.
        return teams.Where(a => teamIds.Contains(a.Id))
            .SelectMany(a => a.Members)
            .Where(a => a.UserId != userId)
            .ToArray();
    }
}
