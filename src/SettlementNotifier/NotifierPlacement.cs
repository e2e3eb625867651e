using Vintagestory.API.MathTools;

namespace belvarex.SettlementNotifier;

/// <summary>
/// Позиция блока, которую сервер помнит за поселением.
/// </summary>
public sealed record NotifierPlacement(string SettlementId, int X, int Y, int Z)
{
    /// <summary>Сравнение позиции по X, Y, Z, целочисленно, без допуска.</summary>
    public bool IsAt(BlockPos pos) => pos.X == X && pos.Y == Y && pos.Z == Z;
}
