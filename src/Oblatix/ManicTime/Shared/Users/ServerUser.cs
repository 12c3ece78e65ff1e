/*
 * Defines an immutable user record and a query record that filters users in memory. Every change
 * to a user returns a copy made with a with-expression, so a caller must save the returned copy.
 * The password methods build on each other: Unlock calls ResetPasswordHard and also clears the
 * lock and the mail error, while ResetPassword calls ResetPasswordHard and also clears the reset
 * secret and date. UserDatabaseQuery.Matches is the per-row predicate, and a null criterion
 * applies no filter.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user row. Secrets are stored as the callers give them (hashed or encrypted).
/// </summary>
public record ServerUser
{
    public const string TypeManicTime = "ManicTime";

    /// <summary>
    /// UserId 0 marks an unsaved row, and UserDatabase.SaveAsync gives such a row the next free id.
    /// </summary>
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string? Username { get; init; }
    public string? DisplayName { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public int Version { get; init; }
    public bool Archived { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// CreateNew leaves UserId at 0, so saving the result adds a new row. The reset fields, mail
    /// error, primary team and flags start out null or false.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string? username, string? displayName,
        string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, int version = 1) =>
        new()
        {
            UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, Password = password,
            Token = token, CookieSecret = cookieSecret, LockSecret = lockSecret, Version = version
        };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Unlock sets the new secrets through ResetPasswordHard and then clears LockSecret and
    /// MailError. PasswordResetSecret and PasswordResetDate are kept.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret) with { LockSecret = null, MailError = null };

    public ServerUser Archive() => this with { Archived = true };

    /// <summary>
    /// Deactivate is the same as Archive: it sets only Archived, and Deleted keeps its value.
    /// </summary>
    public ServerUser Deactivate() => Archive();

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Update(string? username, string? displayName, string userKey) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey };

    /// <summary>
    /// Unlike ResetPassword, this leaves a pending reset secret and date in place. The password may
    /// be null.
    /// </summary>
    public ServerUser ResetPasswordHard(string? password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret).RemoveResetPassword();

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}

public record GetOrCreateUserResult(ServerUser User, bool Created);

public record UserDatabaseQuery
{
    /// <summary>
    /// All has no id, type or key filter, includes archived users and excludes users marked
    /// deleted. Tests widen it with a with-expression.
    /// </summary>
    public static readonly UserDatabaseQuery All = new();

    public int[]? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    /// <summary>
    /// Archived users pass unless this is false. Deleted users pass only when
    /// IncludeMarkedAsDeleted is true.
    /// </summary>
    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    /// <summary>
    /// A criterion that is null, or a flag that is true, lets a user through. Example: UserIds
    /// [1,2] with the default flags matches an archived user 2 but not a deleted user 2. An empty
    /// UserIds array matches no one, unlike null.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (UserIds == null || UserIds.Contains(user.UserId))
        && (UserType == null || user.UserType == UserType)
        && (UserKey == null || user.UserKey == UserKey)
        && (IncludeArchived || !user.Archived)
        && (IncludeMarkedAsDeleted || !user.Deleted);
}
