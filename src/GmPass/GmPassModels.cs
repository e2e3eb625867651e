/*
 * Serializable shapes for the password store: one account per player uid, and the file that holds
 * a key string and the accounts keyed by uid.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace belvarex.GmPass;

// Superseded by the GmPassAccount in GmPassModSystem.cs, the record the store and rules use.
#if false
public sealed class GmPassAccount
{
    public string PlayerUid = "";

    public string PlayerName = "";

    public string PasswordHash = "";

    public long CreatedUtc;

    public long ChangedUtc;
}
#endif

public sealed class GmPassFile
{
    public int Version = 1;

    public string PrivateKey = "";

    public Dictionary<string, GmPassAccount> Accounts = new();
}
