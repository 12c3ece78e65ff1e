/*
 * Joins a user type and key with a colon, e.g. "a" and "b" give "a:b".
 */
namespace Oblatix.ManicTime.Shared.Authentication;

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
