/*
 * Unread is the zero value, so a default entry counts as unread.
 */
namespace belvarex.Mail;

// Player-facing lifecycle of a mail in their mailbox
public enum MailEntryState
{
    Unread,
    Read,
    Claimed,
    Expired,
    Revoked
}
