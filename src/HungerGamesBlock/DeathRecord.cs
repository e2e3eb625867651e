/*
 * Holds one death entry: a name and a timestamp.
 */
using ProtoBuf;

namespace belvarex.HungerGamesBlock;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DeathRecord
{
    public string Name { get; set; }

    public long Ts { get; set; }
}
