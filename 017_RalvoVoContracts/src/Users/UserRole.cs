/*
 * Roles a user can hold; an unset UserRole defaults to User, value 0.
 */
namespace RalvoVo.Contracts.Users;

public enum UserRole
{
    User,
    Admin,
}
