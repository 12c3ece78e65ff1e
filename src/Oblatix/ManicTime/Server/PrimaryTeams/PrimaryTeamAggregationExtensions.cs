/*
 * Groups items by the primary team of their user and drops any item whose team cannot be found.
 * The first overload turns a user into a team through the lookup and passes the result to the
 * second, which does the filtering and grouping.
 */
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
    {
        return source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);

            // A null user, a null primary team id and an id missing from the lookup all give null,
            // so the item is dropped later.
            return user?.PrimaryTeamId == null
                ? null
                : teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
        });
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team> getPrimaryTeam)
    {
        return source.Select(a => new { Item = a, Team = getPrimaryTeam(a) })
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team, a => a.Item);
    }
}
