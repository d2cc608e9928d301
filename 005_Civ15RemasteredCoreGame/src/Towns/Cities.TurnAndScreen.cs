/*
 * Runs one city's turn and its interactive city screen. CountCityEconomy recomputes the city's
 * figures in a fixed sequence: it prepares citizens, optionally adds a conversion to food,
 * produces or draws depending on marker, then works out trade, science, happiness effects and unit
 * support. ProduceInTurn acts on the outcome of ProduceInCity, and EndCityTurn applies order,
 * research, score and upkeep afterwards. RunCityScreen draws every panel, then turns one input
 * into a CityScreenStep that tells its caller what to do next. The methods share state through
 * CityTurn and the CityRound scratch record `round`, whose values live either in plain fields or
 * in a processor frame.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Game.Towns;

/// <summary>
/// Runs a city's turn: economy, production and the city screen.
/// </summary>
public partial class Cities : GameComponent, ICities
{
    /// <summary>
    /// The marker argument picks the mode. With 0, production runs and support costs are counted.
    /// With 1, the screen frames are drawn. Any other value does neither. The method returns false
    /// only when production reports the city lost, and in that case every later step is skipped.
    /// </summary>
    private bool CountCityEconomy(short townIndex, short marker)
    {
        PrepareCitizensAndFactories(townIndex);
        City city = Owner.World.Towns[townIndex];
        // When PresentMakingIndex equals -102, the value from GetSpecialProjectConversion is added
        // to CityTurn.Food. The ushort cast wraps if the sum passes 65535.
        if (city.PresentMakingIndex == -102)
        {
            int conversion = GetSpecialProjectConversion(city);
            CityTurn.Food = (ushort)(CityTurn.Food + conversion);
        }
        // Production runs before the trade and happiness steps, so a lost city stops the count
        // before any of them.
        if (marker == 0 && !ProduceInTurn(townIndex))
            return false;
        if (marker == 1)
            DrawCityScreenFrames();
        // These steps run in a fixed order, and the last four also receive marker.
        CountCorruptionAndTradeRoutes(townIndex);
        SplitTrade(townIndex);
        CountScienceAndContent(townIndex);
        ApplyLuxuries(townIndex, marker);
        ApplyContentImprovements(townIndex, marker);
        ApplyMilitaryHappiness(townIndex, marker);
        ApplyWonderHappiness(townIndex, marker);
        bool supportChanged;
        // The support pass starts over from StartUnitSupport whenever SupportUnit reports a
        // change. It ends only after a full scan of round.Index 0 to 127 with no change. For
        // example, a change at index 5 resets support and rescans indices 0 to 4 before going
        // further.
        do
        {
            StartUnitSupport(townIndex);
            supportChanged = false;
            // round.Index is shared state, so called methods see the current unit index through it
            // rather than through a parameter.
            for (round.Index = 0; (short)round.Index < 128; round.Index++)
            {
                if (SupportUnit(townIndex, marker))
                {
                    supportChanged = true;
                    break;
                }
            }
        } while (supportChanged);
        // Support costs are counted only in the production pass, not when drawing.
        if (marker == 0)
            CountSupportCosts(townIndex);
        return true;
    }

    /// <summary>
    /// Returns false only for CityLost. Every other outcome goes on to the computer-player purchase
    /// check and returns true.
    /// </summary>
    private bool ProduceInTurn(short townIndex)
    {
        switch (ProduceInCity(townIndex))
        {
            case ProductionStep.CityLost:
                return false;
            case ProductionStep.Improvement:
                // The spaceship part and improvement effects are applied only when
                // CompleteImprovement succeeds, but the human production advice runs either way.
                if (CompleteImprovement(townIndex))
                {
                    BuildSpaceshipPart(townIndex);
                    ApplyImprovement(townIndex);
                }
                AdviseHumanProduction(townIndex);
                break;
            case ProductionStep.NotEnough:
                AdviseHumanProduction(townIndex);
                break;
            // SettlersWait is the one non-lost outcome that gives no production advice.
            case ProductionStep.SettlersWait:
                break;
            // The default covers UnitBuilt and any value not listed above.
            default:
                FinishUnitOfCity(townIndex);
                AdviseHumanProduction(townIndex);
                break;
        }
        // Only cities whose owner is not human try a purchase after production.
        if (!Owner.World.IsHuman(CityTurn.Owner))
            BuyForComputerCity(townIndex);
        return true;
    }

    /// <summary>
    /// After drawing, a city not owned by the person participant only waits for a key or click and
    /// then leaves. Otherwise the handlers are tried in turn. Each returns Others when it did not
    /// use the input, which passes it on to the next handler.
    /// </summary>
    private CityScreenStep RunCityScreen(short townIndex, short marker)
    {
        DrawImprovementList(townIndex);
        FinishImprovementList(townIndex);
        DrawProductionBox(townIndex);
        DrawShieldsInBox(townIndex);
        DrawFoodBox(townIndex);
        DrawResourceRows(townIndex);
        DrawTradeRow();
        DrawShortfalls(townIndex);
        DrawResourceQuantities(townIndex);
        DrawCitizensAndRoutes(townIndex);
        DrawCityDotAndPollution(townIndex);
        // CityTurn.Owner is compared with the participant index after a ushort cast, so both sides
        // are unsigned.
        if (CityTurn.Owner != (ushort)Owner.World.PersonParticipantIndex)
        {
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            return CityScreenStep.Leave;
        }
        DrawExitAndBuyButtons(townIndex);
        WaitForCityScreenInput();
        CityScreenStep step = ReadCityScreenInput(townIndex);
        if (step != CityScreenStep.Others)
            return step;
        step = HandleCityScreenButtons(townIndex);
        if (step != CityScreenStep.Others)
            return step;
        // A key value of 97 activates the units in the city and asks for a redraw.
        if (round.Key == 97)
        {
            ActivateUnitsInCity();
            return CityScreenStep.Redraw;
        }
        // When PickImprovementToSell returns true, the specialist, cursor and list handlers are
        // skipped and control goes straight to SellImprovement.
        if (!PickImprovementToSell(townIndex))
        {
            step = ToggleSpecialist(townIndex);
            if (step != CityScreenStep.Others)
                return step;
            if (round.Key == 112)
            {
                // If the cursor move fails, the screen restarts. Otherwise the tile under the
                // cursor is toggled.
                if (!MoveCityMapCursor(townIndex))
                    return CityScreenStep.Restart;
                return ToggleCityTile(townIndex, marker);
            }
            step = HandleListAndRename(townIndex);
            if (step == CityScreenStep.Others)
                return HandleCityScreenClicks(townIndex, marker);
            // A Sell result from the list handler falls through to SellImprovement below, and any
            // other non-Others result is returned as is.
            if (step != CityScreenStep.Sell)
                return step;
        }
        // A successful sale restarts the screen. A failed one treats the input as a pointer click.
        if (SellImprovement(townIndex))
            return CityScreenStep.Restart;
        return HandleCityScreenClicks(townIndex, marker);
    }

    /// <summary>
    /// The pointer position is tested in order: top-left strip for citizens, lower area for units,
    /// then the map band. Example for pointer (200, 56): the first test fails since 200 is not
    /// below 200. The unit test fails since 56 is below 116. The point is inside 24..103, so
    /// DrawHorizontal = 200/16 - 10 = 2 and DrawVertical = (56-24)/16 - 2 = 0.
    /// </summary>
    private CityScreenStep HandleCityScreenClicks(short townIndex, short marker)
    {
        if ((short)Owner.MenuPointerHorizontal < 200 && (short)Owner.MenuPointerVertical < 20)
            return ClickCitizen(townIndex);
        if ((short)Owner.MenuPointerHorizontal >= 100 && (short)Owner.MenuPointerHorizontal < 9600
            && (short)Owner.MenuPointerVertical >= 116 && ClickUnitOfCity())
            return CityScreenStep.Redraw;
        // Any click above 24 or at 104 and below that reached this point leaves the screen.
        if ((short)Owner.MenuPointerVertical < 24 || (short)Owner.MenuPointerVertical >= 104)
            return CityScreenStep.Leave;
        // Integer division truncates, and a negative result wraps in the ushort cast. For example,
        // horizontal 100 gives 6 - 10 = -4, stored as 65532.
        round.DrawHorizontal = (ushort)((short)Owner.MenuPointerHorizontal / 16 - 10);
        round.DrawVertical = (ushort)((short)(Owner.MenuPointerVertical - 24) / 16 - 2);
        return ToggleCityTile(townIndex, marker);
    }

    /// <summary>
    /// Civil order and celebration are skipped when CityTurn.Owner is 0. Research is always
    /// applied. Upkeep is paid only when ApplyScoreAndPollution returns true.
    /// </summary>
    private void EndCityTurn(short townIndex)
    {
        if (CityTurn.Owner != 0)
        {
            ApplyCivilOrder(townIndex);
            ApplyCelebration(townIndex);
        }
        ApplyResearch();
        if (ApplyScoreAndPollution(townIndex))
            PayImprovementUpkeep(townIndex);
    }

    /// <summary>
    /// Others means a handler did not use the input. Redraw, Restart and Leave tell the caller how
    /// to continue. Sell is used inside RunCityScreen to reach SellImprovement.
    /// </summary>
    private enum CityScreenStep
    {
        Others,
        Redraw,
        Restart,
        Leave,
        Sell,
    }
    /// <summary>
    /// This is the outcome of ProduceInCity, read by ProduceInTurn. Only CityLost stops the economy
    /// count.
    /// </summary>
    private enum ProductionStep
    {
        UnitBuilt,
        NotEnough,
        Improvement,
        SettlersWait,
        CityLost,
    }
    /// <summary>
    /// Holds scratch values for the city turn and the city screen. The first group of properties is
    /// backed by plain fields. The later group reads and writes even offsets of a FrameWords frame
    /// built over the processor.
    /// </summary>
    private sealed class CityRound
    {
        private readonly FrameWords frame;
        private ushort content;
        private ushort factoryPower;
        private ushort workersGained;
        private ushort target;
        private ushort distance;
        private ushort improvementCount;
        private ushort cursorHorizontal;
        private ushort cursorOn;
        private ushort newUnit;
        private ushort item;
        private ushort cursorVertical;
        private ushort changeBlinks;
        private ushort mapViewHorizontal;
        private ushort tileHorizontal;
        private ushort best;
        private ushort listFlags;
        private ushort amount;
        private ushort bestFood;
        private ushort mapViewVertical;
        private ushort tileVertical;
        private ushort tileValue;
        private ushort bestValue;
        private ushort horizontal;
        private ushort listStart;
        private ushort productionPrice;
        private ushort pollution;
        private ushort bestWeighted;
        private ushort vertical;
        private ushort unitsAway;
        private ushort value;
        private ushort index;
        private ushort workersHigh;
        private ushort workersLow;
        private ushort key;
        private ushort measure;
        private ushort drawHorizontal;
        private ushort factoryBonus;
        private ushort unitHorizontal;
        private ushort drawVertical;
        private ushort listEnd;
        private ushort unitVertical;
        private ushort advisorPick;
        private ushort approach;
        private ushort selected;
        private ushort shieldsKept;
        private ushort continent;

        public CityRound(CentralProcessor processor)
        {
            frame = new FrameWords(processor, 268, 0, 0);
        }

        public ushort Content { get => content; set => content = value; }
        public ushort FactoryPower { get => factoryPower; set => factoryPower = value; }
        public ushort WorkersGained { get => workersGained; set => workersGained = value; }
        public ushort Target { get => target; set => target = value; }
        public ushort Distance { get => distance; set => distance = value; }
        public ushort ImprovementCount { get => improvementCount; set => improvementCount = value; }
        public ushort CursorHorizontal { get => cursorHorizontal; set => cursorHorizontal = value; }
        public ushort CursorOn { get => cursorOn; set => cursorOn = value; }
        public ushort NewUnit { get => newUnit; set => newUnit = value; }
        public ushort Item { get => item; set => item = value; }
        public ushort CursorVertical { get => cursorVertical; set => cursorVertical = value; }
        public ushort ChangeBlinks { get => changeBlinks; set => changeBlinks = value; }
        public ushort MapViewHorizontal { get => mapViewHorizontal; set => mapViewHorizontal = value; }
        public ushort TileHorizontal { get => tileHorizontal; set => tileHorizontal = value; }
        public ushort Best { get => best; set => best = value; }
        public ushort ListFlags { get => listFlags; set => listFlags = value; }
        public ushort Amount { get => amount; set => amount = value; }
        public ushort BestFood { get => bestFood; set => bestFood = value; }
        public ushort MapViewVertical { get => mapViewVertical; set => mapViewVertical = value; }
        public ushort TileVertical { get => tileVertical; set => tileVertical = value; }
        public ushort TileValue { get => tileValue; set => tileValue = value; }
        public ushort BestValue { get => bestValue; set => bestValue = value; }
        public ushort Horizontal { get => horizontal; set => horizontal = value; }
        public ushort ListStart { get => listStart; set => listStart = value; }
        public ushort ProductionPrice { get => productionPrice; set => productionPrice = value; }
        public ushort Pollution { get => pollution; set => pollution = value; }
        public ushort BestWeighted { set => bestWeighted = value; }
        public ushort Vertical { get => vertical; set => vertical = value; }
        public ushort UnitsAway { get => unitsAway; set => unitsAway = value; }
        public ushort Value { get => value; set => this.value = value; }
        public ushort Index { get => index; set => index = value; }
        public ushort WorkersHigh { get => workersHigh; set => workersHigh = value; }
        public ushort WorkersLow { get => workersLow; set => workersLow = value; }
        public ushort Key { get => key; set => key = value; }
        public ushort Measure { get => measure; set => measure = value; }
        public ushort DrawHorizontal { get => drawHorizontal; set => drawHorizontal = value; }
        public ushort FactoryBonus { get => factoryBonus; set => factoryBonus = value; }
        public ushort UnitHorizontal { get => unitHorizontal; set => unitHorizontal = value; }
        public ushort DrawVertical { get => drawVertical; set => drawVertical = value; }
        public ushort ListEnd { get => listEnd; set => listEnd = value; }
        public ushort UnitVertical { get => unitVertical; set => unitVertical = value; }
        public ushort AdvisorPick { get => advisorPick; set => advisorPick = value; }
        public ushort Approach { get => approach; set => approach = value; }
        public ushort Selected { get => selected; set => selected = value; }
        public ushort ShieldsKept { get => shieldsKept; set => shieldsKept = value; }
        public ushort Continent { get => continent; set => continent = value; }
        /// <summary>
        /// From here on, properties keep no storage of their own. Each get and set goes to the
        /// frame at the given offset, so the value lives in the processor frame rather than in this
        /// object.
        /// </summary>
        public ushort MartialLawUnits { get => Frame(2); set => SetFrame(2, value); }
        public ushort TileFood { get => Frame(4); set => SetFrame(4, value); }
        public ushort IconHorizontal { get => Frame(6); set => SetFrame(6, value); }
        public ushort Specialists { get => Frame(8); set => SetFrame(8, value); }
        public ushort TradeKept { get => Frame(10); set => SetFrame(10, value); }
        public ushort TileShields { get => Frame(12); set => SetFrame(12, value); }
        public ushort CityTileTaken { get => Frame(22); set => SetFrame(22, value); }
        public ushort WonderRows { get => Frame(64); set => SetFrame(64, value); }
        public ushort IconVertical { get => Frame(66); set => SetFrame(66, value); }
        public ushort ShieldsPerRow { get => Frame(68); set => SetFrame(68, value); }
        public ushort TileTrade { get => Frame(70); set => SetFrame(70, value); }
        public ushort SettlerFood { get => Frame(72); set => SetFrame(72, value); }
        public ushort CostFactor { get => Frame(74); set => SetFrame(74, value); }
        public ushort OtherCity { get => Frame(76); set => SetFrame(76, value); }
        public ushort UnitsDrawn { get => Frame(78); set => SetFrame(78, value); }
        public ushort Workers { get => Frame(80); set => SetFrame(80, value); }
        public ushort CityTileNeighbour { set => SetFrame(142, value); }
        public ushort Found { get => Frame(264); set => SetFrame(264, value); }

        /// <summary>
        /// Frame and SetFrame are public, so callers can reach offsets that have no named property.
        /// </summary>
        public ushort Frame(int distance) => frame.Frame(distance);

        public void SetFrame(int distance, ushort value) => frame.SetFrame(distance, value);
    }
}
