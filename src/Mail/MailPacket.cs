/*
 * protobuf-net contracts exchanged on the mail channel: the client sends requests, mark-read and
 * claim packets, the server replies with the full mail list and claim results.
 * ImplicitFields.AllPublic serialises every public member without explicit tags, so both sides
 * must use the same class definitions.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace belvarex.Mail;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RequestMailPacket { }

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MailItemPacket
{
    public const string ItemType = "item";
    public const string BlockType = "block";

    public string Code { get; set; } = "";
    /// <summary>item | block</summary>
    public string Type { get; set; } = ItemType;
    /// <summary>
    /// Defaults to a single unit when not set.
    /// </summary>
    public int Quantity { get; set; } = 1;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MailAttachmentPacket
{
    public int Coins { get; set; }
    
    public List<MailItemPacket> Items { get; set; } = new();
    
    /// <summary>
    /// Excluded from serialisation as it is computed; non-positive coins with no items count as
    /// empty.
    /// </summary>
    [ProtoIgnore]
    public bool IsEmpty => this.Coins <= 0 && this.Items.Count == 0;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MailEntryPacket
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Sender { get; set; } = "";
    public long CreatedAtUnix { get; set; }
    public long ExpiresAtUnix { get; set; }
    /// <summary>(int)<see cref="MailEntryState"/>.</summary>
    public int State { get; set; }
    public bool Broadcast { get; set; }
    /// <summary>
    /// Starts as an empty attachment, so readers can check IsEmpty without a null test.
    /// </summary>
    public MailAttachmentPacket Attachment { get; set; } = new();
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MailListPacket
{
    public List<MailEntryPacket> Entries { get; set; } = new();
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MarkReadPacket
{
    public string MailId { get; set; } = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimMailPacket
{
    public string MailId { get; set; } = "";
}

/// <summary>Ответ на Claim: клиент выводит причину отказа из (int)<see cref="MailStatus"/>.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MailActionResultPacket
{
    public string MailId { get; set; } = "";
    /// <summary>
    /// Holds a MailStatus as int; the client treats anything but Granted or Read as a refusal.
    /// </summary>
    public int Status { get; set; }
}
