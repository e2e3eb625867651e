/*
 * Server contract for player mail: list a mailbox, mark a mail read or claim it by id, and send an
 * entry to a player by uid and name.
 */
using System.Threading.Tasks;
using Vintagestory.API.Server;

namespace belvarex.Mail;

public interface IMailBackend
{
    Task<MailListPacket> GetMailAsync(IServerPlayer player);

    Task<MailStatus> MarkReadAsync(IServerPlayer player, string mailId);

    Task<MailStatus> ClaimAsync(IServerPlayer player, string mailId);

    Task<bool> SendAsync(string playerUid, string playerName, MailEntryPacket entry);
}
