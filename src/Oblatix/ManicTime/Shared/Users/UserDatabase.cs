/*
 * Keeps users in a JSON file in the data folder. Every read loads all rows and filters them with
 * UserDatabaseQuery.Matches. All list reads go through GetAsync, so GetAllUsersAsync and
 * GetUsersAsync also leave out users marked deleted. Writes pass a change delegate to the store.
 * The returned tasks are already complete and ignore the cancellation token.
 */
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

public class UserDatabase(DataFolder dataFolder) : IUserDatabase
{
    private readonly JsonStore<ServerUser> _store = new(dataFolder, "users.json");

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        Task.FromResult(_store.GetAll().Where(query.Matches).ToArray());

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// Calling this with no ids gives an empty UserIds array, which matches no user rather than all
    /// users.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    /// <summary>
    /// A user with UserId 0 is added under the next free id; any other replaces the row with its id.
    /// </summary>
    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken) =>
        Task.FromResult(_store.Change(rows => JsonStore<ServerUser>.Save(rows, user, a => a.UserId, (a, id) => a with { UserId = id })));

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Removes the row outright, unlike ServerUser.Delete, which only sets a flag. An unknown
        // id removes nothing.
        _store.Change(rows => rows.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}
