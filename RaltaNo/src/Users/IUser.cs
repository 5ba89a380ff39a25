/*
 * Exposes a user's alias and username and checks role membership.
 */
namespace RaltaNo.Users
{
    public interface IUser
    {
        string Alias { get; }
        string Username { get; }
        bool IsInRole(string role);
    }
}
