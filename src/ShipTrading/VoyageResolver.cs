/*
 * Decides how one voyage ends for a group of trade orders that share a route, a policy and a ship.
 * Resolve makes one failure roll for the whole group. It then makes a wreck roll and, when some
 * order is uninsured, one shared loss ratio. Each order is then wrecked, paid in full, refunded
 * its deposit, or paid a reduced share through the payout callback. A private ship that survives
 * then loses condition and may break down, and one weighted event colours every order's journal
 * entry. All randomness comes from the injected rng, so a fixed sequence of draws gives a
 * repeatable result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace belvarex.ShipTrading;

/// <summary>
/// Логика исхода плавания, детерминированная через инъекцию <c>rng</c>.
/// </summary>
public sealed class VoyageResolver
{
    private readonly ShipTradingConfig _config;
    /// <summary>
    /// Draws happen in a fixed order: failure, then wreck (drawn whenever the voyage failed, even
    /// for imperial ships), group loss, breakdown, and the event pick. Reordering them changes the
    /// results of seeded runs.
    /// </summary>
    private readonly Func<double> _rng;
    private readonly Func<long> _now;

    public VoyageResolver(ShipTradingConfig config, Func<double> rng, Func<long> now)
    {
        _config = config;
        _rng = rng;
        _now = now;
    }

    /// <summary>
    /// Mutates the given orders and, for a private ship, the ship itself, then returns them with
    /// one log entry per order. orders must hold at least one item, because the route and the
    /// policy are read from orders[0]. payout receives the order, the surviving fraction of cargo,
    /// and a flag that is true only on an unfailed voyage.
    /// </summary>
    public VoyageResult Resolve(
        TradeShip? ship,
        ShipModifiers mods,
        List<TradeOrder> orders,
        Func<TradeOrder, float, bool, List<StackDef>> payout)
    {
        // Маршрут и политика общие для всех партий — берём от первой.
        var first = orders[0];
        // A missing route is allowed: the failure roll then starts from 0.15, and the journal
        // falls back to the order's RouteId.
        var route  = _config.Route(first.RouteId);
        var policy = _config.PolicyFor(first.Policy);

        // A null ship and an imperial ship both count as non-private. For them wear is zero, and
        // wrecks and condition loss are ruled out.
        bool privateShip = ship is { IsImperial: false };
        // Wear is the missing fraction of a track, so a hull at 0.7 gives 0.3. Hull wear feeds the
        // wreck, loss and breakdown chances, while crew wear feeds only the failure chance.
        float hullWear = privateShip ? 1f - ship!.Hull : 0f;
        float crewWear = privateShip ? 1f - ship!.Crew : 0f;

        // ---------- Один бросок риска на всю группу партий ----------
        float failChance = (route?.BaseFailChance ?? 0.15f)
                         * policy.FailChanceMult
                         + mods.FailChanceDelta     // узлы/спецы (может быть + или −)
                         + crewWear * _config.WearFailScale;
        // Example: base 0.15 with policy multiplier 1, no node delta, crew at 0.8 and
        // WearFailScale 0.5 gives 0.15 + 0.1 = 0.25. The node floor is applied after this clamp,
        // so it can still lift the chance.
        failChance = Math.Clamp(failChance, 0.05f, 0.95f);

        // Нижняя граница шанса провала от узлов.
        if (mods.MinFailChanceFloor > 0)
            failChance = Math.Max(failChance, mods.MinFailChanceFloor);

        bool failed  = _rng() < failChance;
        bool wrecked = failed
                    && _rng() < (_config.WreckChanceOnFail + hullWear * _config.WearWreckScale)
                    && privateShip;   // крушение — только у частного судна

        // Доля потери на группу при провале без крушения, если хоть одна партия без страховки.
        float groupLossRatio = failed && !wrecked && orders.Any(o => !o.Insured)
            ? Math.Clamp(0.4f + (float)_rng() * 0.2f + hullWear * _config.WearLossScale, 0f, 0.9f)
            : 0f;

        foreach (var order in orders)
        {
            // A wreck takes all cargo of every order, insured or not. It is the only path that
            // sets Failed status; failed but unwrecked orders still arrive.
            if (wrecked)
            {
                order.IsWrecked = true;
                order.LossRatio = 1f;
                order.Status = TradeOrderStatus.Failed;
                order.ArrivingItems = new List<StackDef>();
                continue;
            }

            order.Status = TradeOrderStatus.Arrived;
            if (failed == false)
            {
                order.LossRatio = 0f;
                order.ArrivingItems = payout(order, 1f, true);
            }
            else if (order.Insured)
            {
                // Страховка: возврат того же, что положили.
                order.LossRatio = 0f;
                // Insurance ignores the loss ratio, and the payout callback is not called.
                order.ArrivingItems = StackDef.CloneList(order.DepositedInputs);
            }
            else
            {
                // Example: a draw of 0.5 with no hull wear gives 0.4 + 0.1 = 0.5, so payout gets
                // half the cargo. The ratio is clamped to 0..0.9 and is the same for every
                // uninsured order.
                order.LossRatio = groupLossRatio;
                order.ArrivingItems = payout(order, 1f - groupLossRatio, false);
            }
        }

        // ---------- Износ судна и бросок поломки — один раз на рейс, а не на партию ----------
        bool broken = false;
        // Skipped for imperial ships and after a wreck, so neither case changes the ship's
        // condition or CompletedVoyages.
        if (ship is { IsImperial: false } && !wrecked)
        {
            // Как у failChance: износ до старта усиливает риск поломки в пути.
            float breakdownChance = _config.BreakdownBaseChance * policy.BreakdownChanceMult
                                  + mods.BreakdownChanceDelta
                                  + hullWear * _config.WearBreakdownScale;
            // The chance uses wear from before this voyage, because the wear steps run after it.
            // DisableBreakdown overrides any positive sum.
            breakdownChance = Math.Clamp(breakdownChance, 0f, 0.9f);
            if (mods.DisableBreakdown) breakdownChance = 0f;

            // The policy's breakdown multiplier also scales the per-voyage wear of all three
            // tracks. Only hull wear takes ConditionLossMultiplier.
            ship.Hull  = Wear(ship.Hull,  _config.HullWearPerVoyage  * policy.BreakdownChanceMult * mods.ConditionLossMultiplier);
            ship.Sails = Wear(ship.Sails, _config.SailsWearPerVoyage * policy.BreakdownChanceMult);
            ship.Crew  = Wear(ship.Crew,  _config.CrewWearPerVoyage  * policy.BreakdownChanceMult);

            broken = _rng() < breakdownChance;
            if (broken)
            {
                // A breakdown hits hull and sails by a flat amount on top of normal wear; crew is
                // untouched.
                float breakdownLoss = _config.BreakdownWearHit;
                ship.Hull  = Wear(ship.Hull,  breakdownLoss);
                ship.Sails = Wear(ship.Sails, breakdownLoss);
            }

            // Counts every unwrecked private voyage, failed ones included.
            ship.CompletedVoyages++;
        }

        // Событие одно на рейс.
        var evt = PickEvent();

        return new VoyageResult
        {
            Failed = failed,
            Wrecked = wrecked,
            Broken = broken,
            Orders = orders,
            Logs = orders.Select(o => BuildLogEntry(o, route, ship, failed, evt)).ToList(),
        };
    }

    /// <summary>
    /// Keeps a track within 0..1, so a loss bigger than what remains leaves 0.
    /// </summary>
    private static float Wear(float track, float loss)
        => Math.Clamp(track - loss, 0f, 1f);

    private MicroEventDef? PickEvent()
    {
        var events = _config.Events;
        if (events.Count == 0) return null;
        // Weighted pick in which negative weights count as zero. Example: weights 1 and 3 total 4,
        // and a draw of 0.5 gives r = 2. That falls to 1 after the first event and to −2 after the
        // second, so the second event is chosen. If all weights are zero, the first event is
        // returned.
        double r = _rng() * events.Sum(e => Math.Max(0f, e.Weight));
        foreach (var e in events)
        {
            r -= Math.Max(0f, e.Weight);
            if (r <= 0) return e;
        }
        // Reached only if r stays above zero after every weight, for example through
        // floating-point rounding.
        return events[^1];
    }

    private VoyageLogEntry BuildLogEntry(
        TradeOrder order, RouteDef? route, TradeShip? ship, bool failed, MicroEventDef? evt)
    {
        string routeName = route?.Name ?? order.RouteId;
        string shipName  = ship?.Name ?? "";

        // An empty ship name, as with a null ship, is shown as the localized imperial barge label.
        string Fill(string text)
            => text.Replace("{ship}", shipName.Length > 0 ? shipName : Lang.Get("belvarex:shiptrading-log-imperial-barge"))
                   .Replace("{route}", routeName);

        // Event text replaces the generic title and body. The per-order suffix added next reports
        // the surviving share, so a LossRatio of 0.45 prints 55.
        string body = evt != null
            ? Fill(failed ? evt.FailBody : evt.SuccessBody)
            : failed
                ? Lang.Get("belvarex:shiptrading-log-voyage-fail-body")
                : Lang.Get("belvarex:shiptrading-log-voyage-success-body");

        // Уточнение исхода для конкретной партии.
        if (order.IsWrecked)
            body += " " + Lang.Get("belvarex:shiptrading-log-voyage-wreck-suffix");
        else if (failed && order.Insured)
            body += " " + Lang.Get("belvarex:shiptrading-log-voyage-insured-suffix");
        else if (failed && order.LossRatio > 0)
            body += " " + Lang.Get("belvarex:shiptrading-log-voyage-partial-suffix", ((int)Math.Round((1f - order.LossRatio) * 100)).ToString());

        // IsLoss follows the group result, so an insured order on a failed voyage is marked as a
        // loss while its LossRatio is 0.
        return new VoyageLogEntry
        {
            PlayerUID = order.PlayerUID,
            UnixTs = _now(),
            RouteName = routeName,
            ShipName = shipName,
            Title = evt != null ? Fill(evt.Title)
                  : failed ? Lang.Get("belvarex:shiptrading-log-voyage-fail-title")
                  : Lang.Get("belvarex:shiptrading-log-voyage-success-title"),
            Body = body,
            IsLoss = failed,
            IsWreck = order.IsWrecked,
            LossRatio = order.LossRatio,
            Insured = order.Insured,
        };
    }
}
