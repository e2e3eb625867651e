using System;

namespace belvarex.SettlementNotifier;

/// <summary>Поселение: Id, тип и имя.</summary>
public sealed record NotifierSettlement(string Id, string Type, string Name);
