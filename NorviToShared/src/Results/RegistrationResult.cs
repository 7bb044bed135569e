/*
 * Outcome of registration: success flag plus a message.
 */
namespace NorviTo.Shared.Results
{
    public class RegistrationResult
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
