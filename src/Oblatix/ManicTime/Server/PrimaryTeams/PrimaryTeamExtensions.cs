/*
 * A team qualifies only if the user is one of its members and has no environment id.
 */
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    public static bool CanBePrimaryTeamForUser(this Team team, int userId)
    {
        return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
    }
}
