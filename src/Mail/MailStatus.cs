/*
 * Granted is the default zero value; numeric values follow declaration order.
 */
namespace belvarex.Mail;

// Outcome of a server-backed mail operation
public enum MailStatus
{
    Granted,
    AlreadyClaimed,
    Expired,
    Revoked,
    Unavailable,
    Read
}
