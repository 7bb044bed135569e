/*
 * A user's name, member id, hashed password and session token.
 */
namespace NorviTo.Shared.Models
{
    public class User
    {
        public string Username { get; set; }
        public int MemberId { get; set; }
        public string HashedPassword { get; set; }
        public string SessionToken { get; set; }
    }
}
