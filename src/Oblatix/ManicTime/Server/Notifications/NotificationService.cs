/*
 * Keeps notifications in notifications.json in the data folder; the one operation removes every
 * notification of a user and leaves the rows unchanged when that user has none.
 */
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId);

public class NotificationService(DataFolder dataFolder)
{
    private readonly JsonStore<Notification> _store = new(dataFolder, "notifications.json");

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        _store.Change(rows => rows.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}
