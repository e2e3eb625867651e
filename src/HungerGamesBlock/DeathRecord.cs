/*
 * Holds one death entry: a name and a timestamp.
 */
namespace belvarex.HungerGamesBlock;

public class DeathRecord
{
    public string Name { get; set; }

    public long Ts { get; set; }
}
