/*
 * Computes one city's per-turn trade, corruption, science, taxes, luxuries, happy and unhappy
 * counts and unit support, and draws the matching parts of the city screen.
 * CountCorruptionAndTradeRoutes sets corruption and adds trade-route income. SplitTrade then
 * divides the net trade, and CountScienceAndContent applies science bonuses and sets the starting
 * unhappy count. ApplyLuxuries, ApplyContentImprovements, ApplyMilitaryHappiness and
 * ApplyWonderHappiness then adjust the mood, each calling ReshuffleCitizens and, when marker is 1
 * on screen tab 1, drawing one more row of citizens. The military and wonder stages read
 * round.Horizontal and round.Vertical, which only CountCorruptionAndTradeRoutes sets here, and
 * StartUnitSupport must reset the counters before SupportUnit runs for each unit index.
 */
using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using static Civ_1_5_Remastered.GameModel.State.CityStructure;

namespace Civ_1_5_Remastered.Core.Game.Towns;

/// <summary>
/// City-center citizen, trade, corruption, content/happy, and unit-support pipeline helpers.
/// </summary>
public partial class Cities : GameComponent, ICities
{
  /// <summary>
  /// Unit records are read through Pull, PullSigned and KindField using the participant, unit index
  /// and field number. Field 3 is compared with 255 and 26, field 11 with the home town index, and
  /// fields 1 and 2 are used as map coordinates.
  /// </summary>
  private readonly UnitMemory troops;
  /// <summary>
  /// Scratch state shared by every stage: loop indexes, the city's coordinates, icon and unit
  /// drawing cursors and intermediate values. Several methods leave fields in it on purpose for
  /// later stages.
  /// </summary>
  private CityRound round;

  /// <summary>
  /// Moves laborers off the worked tile with the lowest weighted yield into entertainers until the city can be handled.
  /// </summary>
  public Boolean CalmCity(short townIndex)
  {
    var town = Owner.World.Towns[townIndex];
    // Each pass turns at most one laborer into an entertainer, so the loop runs at most TrueExtent
    // + 1 times before the final check.
    for (var attempt = 0; attempt <= town.TrueExtent; attempt++)
    {
      // A non-negative result from HandleCity, read as a short, means the city can be handled as
      // it is, so no more laborers are moved.
      if ((short)HandleCity(townIndex, -1) >= 0)
      {
        return true;
      }

      // Joins the two 16-bit halves into one word. The low 20 bits flag worked tiles for slots 0
      // to 19, and the bits from 26 up hold the specialist count.
      var markers = ((UInt32)town.LaborerMarkersHigh << 16) | town.LaborerMarkersLow;
      var specialistLevel = (int)(markers >> 26);
      var chosenSlot = -1;
      var lowestPenaltyTier = Int32.MaxValue;

      // The weighted value below uses the result for kind 0 twice plus those for kinds 1 and 2.
      // For example, values 2, 1 and 0 give a tier of 5. The strict comparison keeps the lowest
      // slot index when two tiers are equal.
      for (var slotIndex = 0; slotIndex < 20; slotIndex++)
      {
        if (((int)(markers & 0xFFFFF) & (1 << slotIndex)) == 0)
        {
          continue;
        }

        var tileX = town.Place.X + Owner.TownDeltas[slotIndex].X;
        var tileY = town.Place.Y + Owner.TownDeltas[slotIndex].Y;
        var tileTier = (2 * MayCityWorkTile(tileX, tileY, 0))
          + MayCityWorkTile(tileX, tileY, 1)
          + MayCityWorkTile(tileX, tileY, 2);
        if (tileTier < lowestPenaltyTier)
        {
          lowestPenaltyTier = tileTier;
          chosenSlot = slotIndex;
        }
      }

      // No worked tile is left to give up, so the city cannot be calmed this way.
      if (chosenSlot < 0)
      {
        return false;
      }

      // Keeping only bits 0 to 25 drops the old count before the new one is written. For example,
      // with a count of 2 and slot 5 chosen, bit 5 is cleared and the top bits become 3.
      markers = (markers & 0x3FFFFFF & ~(0x1u << chosenSlot))
        | ((UInt32)(specialistLevel + 1) << 26);
      town.LaborerMarkersLow = (UInt16)markers;
      town.LaborerMarkersHigh = (UInt16)(markers >> 16);
        // The new specialist sits at position specialistLevel, the count before the increment, and
        // is typed as an entertainer.
        town.SpecialistMarkers = CitizenSpecialistRules.SetSpecialistType(
        town.SpecialistMarkers,
        specialistLevel,
        CitizenSpecialistRules.SpecialistType.LowGrowthEntertainer);
    }

    // Reached when every pass failed, so this is the last chance for the city to be handled.
    return HandleCity(townIndex, -1) >= 0;
  }

  public Cities(IGameEngine owner)
  : base(owner)
  {
    // Both helpers work over the same processor as the owning engine.
    troops = new UnitMemory(owner.Processor);
    round = new CityRound(owner.Processor);
  }

  /// <summary>
  /// Returns the city tile index for the given location.
  /// Returns 65535 when there is none.
  /// </summary>
  public UInt16 ObtainCityTileIndex(Int16 horizontalLocation, Int16 verticalLocation)
  {
    // The journal scope records this call for the length of the method.
    using var scope = this.Processor.Journal.Scope($"ObtainCityTileIndex({horizontalLocation}, {verticalLocation})");
    var index = CitizenSpecialistRules.FindCityTileIndex(horizontalLocation, verticalLocation);
    // A negative index from the rules means no city tile, which is returned as 65535.
    return index >= 0 ? (UInt16)index : (UInt16)65535;
  }

  private void DrawCityHeaderAndMap(Int16 townIndex)
  {
    var town = Owner.World.Towns[townIndex];

    // Unit objects are created from the city's list before drawing, so later unit drawing can find
    // them.
    Owner.UnitOperations.CreateUnitsFromCityList(townIndex);
    // Clears the whole 320 by 200 screen to colour 0 before drawing the frames.
    Owner.Services.FloodBox(base.Screen.Box, 0, 0, 320, 200, 0);
    DrawFrame(2, 1, 208, 21);
    // Sums 1 through TrueExtent, so a city of size 4 shows 1+2+3+4 = 10 as its population value.
    round.Value = 0;
    for (round.Index = 1; town.TrueExtent >= round.Index; ++round.Index)
      round.Value += round.Index;
    DrawingBox.TypefaceIndex = 2;
    EmptyMessage().City(townIndex);
    Owner.Words.Uppercase();
    Owner.Words.Append(" (Pop:");
    Owner.Helpers.FormatPopulation((Int16)round.Value);
    Owner.Words.Append(")");
    Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 104, 2, 15);
    DrawFrame(127, 23, 208, 104);
    // Places the view so the city tile sits 5 columns from the left and 3 rows from the top.
    MapView.Horizontal = (UInt16)(town.Place.X - 5);
    MapView.Vertical = (UInt16)(town.Place.Y - 3);
    Owner.MapOperations.DrawMapTile(town.Place.X, town.Place.Y);

    for (round.Index = 0; round.Index < CityTurn.Tiles; round.Index++)
    {
      var tileHorizontal = (Int16)(town.Place.X + Owner.TownDeltas[(Int16)round.Index].X);
      var tileVertical = (Int16)(town.Place.Y + Owner.TownDeltas[(Int16)round.Index].Y);
      round.TileHorizontal = (UInt16)tileHorizontal;
      round.TileVertical = (UInt16)tileVertical;
      var visibleRegionCover = (Int16)CityTurn.Owner;
      // A tile is drawn when the city's owner is not the human player, or when the human player's
      // bit in ChartSight is set for that tile. Tiles the player has not seen stay blank.
      if (visibleRegionCover != Owner.World.PersonParticipantIndex || (Owner.World.ChartSight[tileHorizontal, tileVertical] & (1 << (visibleRegionCover & 0xFF))) != 0)
      {
        round.Value = Owner.MapOperations.ObtainTileOwner(tileHorizontal, tileVertical);
        // Tiles owned by another participant are repainted as plain map, while unowned tiles and
        // the owner's own tiles are drawn and may get a marker.
        if (round.Value != (UInt16)65535 && round.Value != (UInt16)visibleRegionCover)
        {
          Owner.MapOperations.RepaintMapTile(tileHorizontal, tileVertical);
        }
        else
        {
          Owner.MapOperations.DrawMapTile(tileHorizontal, tileVertical);
          // The tile's offset from the city picks a frame entry below 0x8E. For example, dx = 1
          // and dy = -1 give 10 - 2 = 8, which reads Frame(0x86). A nonzero entry draws a 15 by 15
          // box at the tile's screen position, at 16 pixels per tile from screen point 80, 8.
          var crossbarMask = (UInt16)(10 * Owner.TownDeltas[(Int16)round.Index].X + Owner.TownDeltas[(Int16)round.Index].Y * 2);
          if (round.Frame(0x8E - crossbarMask) != (UInt16)0)
          {
            Owner.Dialogs.DrawBox((tileHorizontal - (Int16)MapView.Horizontal) * 16 + 80, (tileVertical - (Int16)MapView.Vertical) * 16 + 8, 15, 15, 12);
          }
        }
      }
    }
  }

  private void DrawCityScreenFrames()
  {
    this.DrawFrame(2, 67, 124, 104);
    this.DrawFrame(95, 106, 227, 197);
    // The four tab labels are 32 or 33 pixels wide and sit side by side along y 106 to 114.
    this.DrawLabelBox(95, 106, 128, 114, GameTexts.TextInformation, (Byte)9);
    this.DrawLabelBox(129, 106, 160, 114, GameTexts.TextHappy, (Byte)9);
    this.DrawLabelBox(161, 106, 193, 114, GameTexts.TextMap, (Byte)9);
    this.DrawLabelBox(194, 106, 226, 114, GameTexts.TextView, (Byte)9);
    // Highlights the chosen tab by swapping colour 9 for 15, starting at x = 33 × tab + 96. For
    // example, tab 2 starts at 162.
    this.Owner.VideoCard.SubstituteHue(this.Screen.Box, 33 * (Int16)this.CityTurn.ScreenTab + 96, 107, 32, 7, (Byte)9, (Byte)15);
    // Only tab 2 shows the mini map.
    if (this.CityTurn.ScreenTab != (ushort)2)
      return;
    this.DrawMiniMap();
  }

  private void CountCorruptionAndTradeRoutes(Int16 townIndex)
  {
    var city = this.Owner.World.Towns[townIndex];
    var targetOwnerId = (Int16)this.CityTurn.Owner;
    var owner = this.Owner.World.Participants[targetOwnerId];

    // The city's coordinates are kept in round for the later military and wonder stages, which
    // look up units and continents at this spot.
    round.Horizontal = (UInt16)city.Place.X;
    round.Vertical = (UInt16)city.Place.Y;
    this.CityTurn.Corruption = 0;
    // Under RegimeKind 3, the palace distance is forced to 10 before corruption is computed.
    if ((Int32)owner.RegimeKind == (Int32)(Byte)3)
      this.CityTurn.PalaceDistance = (UInt16)10;
    this.CityTurn.Corruption = (UInt16)CorruptionRules.Corruption(
      this.CityTurn.Trade,
      this.CityTurn.PalaceDistance,
      owner.RegimeKind,
      city.Has(Courthouse),
      city.Has(CityStructure.Palace));
    // Root commerce is the city's trade minus its corruption before any route income. It is what
    // other cities read for their routes with this one.
    city.RootCommerce = (SByte)((UInt32)(Byte)this.CityTurn.Trade - (UInt32)(Byte)this.CityTurn.Corruption);
    // Up to three route slots are checked, and a slot holding 255 is empty.
    for (round.Item = 0; (UInt32)round.Item < 3U; ++round.Item)
    {
      round.OtherCity = (Byte)city.CommerceTownIndices[(int)round.Item];
      if ((Int32)round.OtherCity != (Int32)byte.MaxValue)
      {
        var other = this.Owner.World.Towns[round.OtherCity];
        // Route income is the partner's root commerce plus this city's trade plus 4, divided by 8
        // for a foreign partner or 16 for one of the same owner. For example, 20 + 12 + 4 = 36
        // gives 4 foreign or 2 domestic. Trade grows inside the loop, so later routes see earlier
        // route income.
        var commerceBase = (Int16)((Int32)other.RootCommerce + (Int32)this.CityTurn.Trade + 4);
        commerceBase = other.ParticipantIndex != targetOwnerId ? (Int16)((Int32)commerceBase / 8) : (Int16)((Int32)commerceBase / 16);
        this.CityTurn.Trade = (UInt16)((Int32)this.CityTurn.Trade + (Int32)commerceBase);
      }
    }
    // Leaves the loop index at 3 for any later reader of round.Item.
    round.Item = 3;
  }

  private void SplitTrade(Int16 townIndex)
  {
    var city = this.Owner.World.Towns[townIndex];
    var ownerId = (Int16)this.CityTurn.Owner;
    var owner = this.Owner.World.Participants[ownerId];

    // Corruption is recomputed because trade now includes the route income added by
    // CountCorruptionAndTradeRoutes.
    this.CityTurn.Corruption = (UInt16)CorruptionRules.Corruption(
      this.CityTurn.Trade,
      this.CityTurn.PalaceDistance,
      owner.RegimeKind,
      city.Has(Courthouse),
      city.Has(CityStructure.Palace));

    var trade = (Int16)this.CityTurn.Trade;
    var corruption = (Int16)this.CityTurn.Corruption;
    // Luxuries take the share left after the research and levy ratios, in tenths of net trade and
    // rounded. For example, trade 20, corruption 4, levy 4 and research 5 give (1 × 16 + 5) / 10 =
    // 2. Taxes then give (4 × 16 + 5) / 10 = 6, capped at 20 - 2 - 4, and science gets the
    // remaining 8.
    this.CityTurn.Luxuries = (UInt16)this.Owner.Helpers.ClampValue(
      ((10 - owner.ResearchLevyRatio - owner.LevyRatio) * (trade - corruption) + 5) / 10,
      0,
      trade);
    this.CityTurn.Taxes = (UInt16)this.Owner.Helpers.ClampValue(
      (owner.LevyRatio * (trade - corruption) + 5) / 10,
      0,
      trade - (Int16)this.CityTurn.Luxuries - corruption);
    // Science takes whatever is left, so the four parts add up to trade before the specialist and
    // building bonuses.
    this.CityTurn.Science = (UInt16)(this.CityTurn.Trade - this.CityTurn.Luxuries - this.CityTurn.Taxes - this.CityTurn.Corruption);
    // Each specialist of types 1, 2 and 3 adds 2 to taxes, science and luxuries respectively.
    this.CityTurn.Taxes += (UInt16)(TallySpecialists(1) * 2);
    this.CityTurn.Science += (UInt16)(TallySpecialists(2) * 2);
    this.CityTurn.Luxuries += (UInt16)(TallySpecialists(3) * 2);

    // Each of the two structure bits adds half of the current luxuries and taxes. The second bit
    // builds on the first, so taxes of 8 become 12 and then 18.
    UInt16[] bonusMarkers = [16, 512];
    foreach (var marker in bonusMarkers)
    {
      if ((city.StructureMarkersLow & marker) != (UInt16)0)
      {
        this.CityTurn.Luxuries += (UInt16)((Int16)this.CityTurn.Luxuries / 2);
        this.CityTurn.Taxes += (UInt16)((Int16)this.CityTurn.Taxes / 2);
      }
    }

    // When the city is building the -100 project, its spare shields are added to taxes.
    if (city.PresentMakingIndex == -100)
    {
      var crossbarMask = this.GetSpecialProjectConversion(city);
      this.CityTurn.Taxes += (UInt16)crossbarMask;
    }
  }

  private Int32 GetSpecialProjectConversion(City town)
  {
    // Bit 0 of ConditionMarker stops any conversion.
    if ((town.ConditionMarker & 1) != 0)
      return 0;
    // Half of the shields above unit upkeep, never below zero. For example, 9 shields with upkeep
    // 3 give 3.
    return Math.Max(0, (Int16)this.CityTurn.Shields - (Int16)this.CityTurn.UnitUpkeep) / 2;
  }

  private void CountScienceAndContent(Int16 townIndex)
  {
    var city = this.Owner.World.Towns[townIndex];
    var ownerId = (Int16)this.CityTurn.Owner;
    var owner = this.Owner.World.Participants[ownerId];

    // Science builds up in round.Value, while each bonus is taken from the unchanged base in
    // CityTurn.Science.
    round.Value = this.CityTurn.Science;
    // Each structure bit adds half the base, plus a third more if wonder effect 12 applies. With
    // both bits and the wonder, science of 12 becomes 12 + 6 + 4 + 6 + 4 = 32.
    UInt16[] bonusMarkers = [32, 2048];
    foreach (var marker in bonusMarkers)
    {
      if ((city.StructureMarkersLow & marker) != (UInt16)0)
      {
        round.Value += (UInt16)((Int16)this.CityTurn.Science / 2);
        if (this.PlayerEnjoysWonderEffect(ownerId, 12) != 0)
          round.Value += (UInt16)((Int32)this.CityTurn.Science / 3);
      }
    }

    // The city holding wonder 10 doubles everything added so far. The -101 project conversion
    // below comes after the doubling and is not doubled.
    if (this.ObtainWonderCityIdentifier(10) == (UInt16)townIndex)
      round.Value *= (UInt16)2;

    if (city.PresentMakingIndex == -101)
    {
      var crossbarMask = this.GetSpecialProjectConversion(city);
      round.Value += (UInt16)crossbarMask;
    }

    this.CityTurn.Science = round.Value;
    // Happy is reset here so each later stage starts from zero happy citizens.
    this.CityTurn.Happy = (UInt16)0;
    if (ownerId == this.Owner.World.PersonParticipantIndex)
    {
      // Because of operator order, this is (-(2 × hardness - 14) / 2) × (RegimeKind / 2 + 2).
      // Hardness 2 and RegimeKind 3 give 5 × 3 = 15. A hardness of 7 gives 0, which leads to the
      // exception.
      var divisor = (Int16)(-(this.Owner.World.HardnessTier * 2 - 14) / 2 * ((int)owner.RegimeKind / 2 + 2));
      if (divisor == 0)
        throw new Exception("Division by zero");
      // For example, with divisor 15, town 4 and 20 towns, (4 + 20 - 15) / 15 = 0. Owning more
      // towns raises this term.
      var zoneQuotient = (Int16)(((Int16)(townIndex % divisor) + (Int16)owner.TownTally - divisor) / divisor);
      // With that 0, TrueExtent 6 and hardness 2, the starting unhappy count is 0 + 6 + 2 - 6 = 2.
      round.Content = (UInt16)(zoneQuotient + (Int16)city.TrueExtent + (Int16)this.Owner.World.HardnessTier - 6);
    }
    else
    {
      // Other participants start with three citizens fewer than the city's size as unhappy.
      round.Content = (UInt16)(city.TrueExtent - 3);
    }

    this.CityTurn.Unhappy = round.Content;
    this.CityTurn.ExcessUnhappy = (UInt16)0;
    // Extra unhappiness beyond the city's size is kept separately and the count is capped at the
    // size. The test reads Unhappy as signed, so a negative start is left unchanged.
    if (city.TrueExtent < (Int16)this.CityTurn.Unhappy)
    {
      this.CityTurn.ExcessUnhappy = (UInt16)((Int32)this.CityTurn.Unhappy - (Int32)(UInt16)city.TrueExtent);
      this.CityTurn.Unhappy = (UInt16)city.TrueExtent;
    }

    // Each stage ends by calling ReshuffleCitizens with round.Specialists, before its row is
    // drawn, so each row shows the counts after that stage.
    this.ReshuffleCitizens(townIndex, round.Specialists);
  }

  private void ApplyLuxuries(Int16 townIndex, Int16 marker)
  {
    // On the happiness tab, the first row of citizens is drawn at y 116. A divider line goes 2
    // pixels above the next row, which comes 16 pixels lower.
    if ((Int32)marker == 1 && this.CityTurn.ScreenTab == (ushort)1)
    {
      round.IconVertical = (UInt16)116;
      this.DrawCitizenIcons(townIndex, (short)100, (short)round.IconVertical, round.Specialists, 92);
      round.IconVertical += (UInt16)16;
      this.Owner.VideoCard.RenderLine(this.Screen.Box, (Int16)100, (short)round.IconVertical - (Int16)2, 222, (short)round.IconVertical - (Int16)2, (Byte)1);
    }

    // Luxuries buy one happy citizen for every two, so 7 luxuries give 3 happy.
    this.CityTurn.Happy = (UInt16)((Int16)this.CityTurn.Luxuries / 2);
    this.ReshuffleCitizens(townIndex, round.Specialists);
    // The luxury row with sprite 14 is drawn only when luxuries made someone happy.
    if ((Int32)marker != 1 || this.CityTurn.ScreenTab != (ushort)1 || (int)this.CityTurn.Happy == 0)
      return;
    this.DrawCitizenIcons(townIndex, (short)100, (short)round.IconVertical, round.Specialists, 92);
    this.Owner.Services.DrawPictureToScreen(this.Screen.Box, 208, (Int16)round.IconVertical + (Int16)4, this.Tables.SpritePicture((UInt16)14));
    round.IconVertical += (UInt16)16;
    this.Owner.VideoCard.RenderLine(this.Screen.Box, (Int16)100, (short)round.IconVertical - (Int16)2, 222, (short)round.IconVertical - (Int16)2, (Byte)1);
  }

  private void ApplyContentImprovements(Int16 townIndex, Int16 marker)
  {
    var city = this.Owner.World.Towns[townIndex];
    var ownerId = (Int16)this.CityTurn.Owner;
    var drawTile = (Int32)marker == 1 && this.CityTurn.ScreenTab == (ushort)1;
    // Icons for this row start at x 208, and DrawContentIcon moves 16 pixels left after each one.
    round.IconHorizontal = (UInt16)208;

    // Unhappy is unsigned, and the building reductions here are applied without a floor.
    if (city.Has(PoliceStation))
    {
      this.CityTurn.Unhappy -= (UInt16)3;
      if (drawTile)
        this.DrawContentIcon(14);
    }

    // The satellite radio building only counts once technology 29 is known. It removes 4 unhappy,
    // or 6 with wonder effect 9.
    if (this.Owner.Advisors.PlayerKnowsTechnology(ownerId, (Int16)29) != 0)
    {
      if (city.Has(SatRadioNetwork))
      {
        var relief = (UInt16)(this.PlayerEnjoysWonderEffect(ownerId, 9) != 0 ? 6 : 4);
        this.CityTurn.Unhappy -= relief;
      }

      if (drawTile && city.Has(SatRadioNetwork))
        this.DrawContentIcon(11);
    }

    // The temple removes 2 with technology 26, otherwise 1 with technology 25. Wonder effect 6
    // adds 2 more with technology 26 or 1 without, so a temple with both removes 4.
    if (city.Has(Temple))
    {
      if (this.Owner.Advisors.PlayerKnowsTechnology(ownerId, (Int16)26) != 0)
        this.CityTurn.Unhappy -= (UInt16)2;
      else if (this.Owner.Advisors.PlayerKnowsTechnology(ownerId, (Int16)25) != 0)
        --this.CityTurn.Unhappy;
      if (this.PlayerEnjoysWonderEffect(ownerId, 6) != 0)
      {
        var relief = (UInt16)(this.Owner.Advisors.PlayerKnowsTechnology(ownerId, (Int16)26) != 0 ? 2 : 1);
        this.CityTurn.Unhappy -= relief;
      }

      if (drawTile)
        this.DrawContentIcon(4);
    }

    this.ReshuffleCitizens(townIndex, round.Specialists);
    // The building row is drawn only if at least one of the structure bits in mask 9224 is set.
    if ((Int32)marker != 1 || this.CityTurn.ScreenTab != (ushort)1 || (city.StructureMarkersLow & 9224) == 0)
      return;
    this.DrawCitizenIcons(townIndex, (short)100, (short)round.IconVertical, round.Specialists, 92);
    round.IconVertical += (UInt16)16;
    this.Owner.VideoCard.RenderLine(this.Screen.Box, (Int16)100, (short)round.IconVertical - (Int16)2, 222, (short)round.IconVertical - (Int16)2, (Byte)1);
  }

  private void DrawContentIcon(Int16 icon)
  {
    // Icons fill the row from right to left.
    this.DrawResourceIcon(icon, (short)round.IconHorizontal, (short)round.IconVertical);
    round.IconHorizontal -= (UInt16)16;
  }

  private void ApplyMilitaryHappiness(Int16 townIndex, Int16 marker)
  {
    var city = this.Owner.World.Towns[townIndex];
    var ownerId = (Int16)this.CityTurn.Owner;
    var owner = this.Owner.World.Participants[ownerId];
    var drawTile = (Int32)marker == 1 && this.CityTurn.ScreenTab == (ushort)1;
    round.IconHorizontal = (UInt16)208;

    // RegimeKind below 4 lets up to three suitable units on the city tile each remove one unhappy
    // citizen. Higher kinds instead add unhappiness for units away.
    if ((Int32)owner.RegimeKind < 4)
    {
      round.MartialLawUnits = (UInt16)0;
      round.UnitsAway = (UInt16)0;
      // Walks the unit chain on the city tile through field 10. It stops at 65535, on returning to
      // the first unit, or after 32 units.
      round.Value = this.Owner.MapOperations.ObtainUnitAtTile((int)(Int16)round.Horizontal, (int)(Int16)round.Vertical);
      round.NewUnit = round.Value;
      while ((UInt16)65535 != round.NewUnit)
      {
        ++round.MartialLawUnits;
        if ((Int16)round.MartialLawUnits >= (Int16)32)
          break;
        var createdUnitId = (Int16)round.NewUnit;
        if (this.troops.KindField(ownerId, createdUnitId, 20) != 0)
        {
          ++round.UnitsAway;
          // At most three counted units are drawn, 2 pixels apart, moving left.
          if (drawTile && (Int16)round.UnitsAway <= (Int16)3)
          {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, (Int16)round.IconHorizontal, (Int16)round.IconVertical - (Int16)1, this.Tables.SpritePicture((UInt32)(this.troops.Pull(ownerId, (int)createdUnitId, 3) + (int)ownerId * 32 + 64)));
            round.IconHorizontal -= (UInt16)2;
          }
        }

        round.NewUnit = (UInt16)this.troops.PullSigned(ownerId, (int)createdUnitId, 10);
        if (round.NewUnit == round.Value)
          round.NewUnit = (UInt16)65535;
      }
      for (round.NewUnit = (UInt16)0; (UInt32)round.NewUnit < 2U; ++round.NewUnit)
      {
        // The two Unfamiliar slots count too while anyone is unhappy. A slot holding 255 is empty,
        // and the low 6 bits are the unit kind.
        if ((int)this.CityTurn.Unhappy != 0 && (byte)city.Unfamiliar[round.NewUnit] != byte.MaxValue && (int)this.Tables.UnitKindWord(city.Unfamiliar[round.NewUnit] & 0x3F, 20) != 0)
          ++round.UnitsAway;
      }

      round.NewUnit = (UInt16)2;
      // The relief is capped at 3 and never exceeds the current unhappy count, so this branch
      // cannot push Unhappy below zero.
      if ((Int16)round.UnitsAway > (Int16)3)
        round.UnitsAway = (UInt16)3;
      this.CityTurn.Unhappy -= (UInt16)this.Owner.Helpers.ClampValue((int)(Int16)round.UnitsAway, 0, (int)(Int16)this.CityTurn.Unhappy);
    }
    else
    {
      // Each unit away costs 1 unhappy unless wonder effect 16 applies, and RegimeKind 5 adds 1
      // more. For example, kind 5 without the wonder and 3 units away gives +6.
      round.Value = this.PlayerEnjoysWonderEffect(ownerId, 16) >= 1 ? (UInt16)0 : (UInt16)1;
      if ((Int32)owner.RegimeKind == 5)
        ++round.Value;
      if ((int)round.Value != 0)
      {
        var awayPenalty = (Int16)((Int16)round.Value * (Int16)this.CityTurn.AttackersAway);
        this.CityTurn.Unhappy += (UInt16)awayPenalty;
        if (drawTile)
        {
          // One sprite 13 is drawn for each unhappy citizen added, 2 pixels apart.
          for (round.NewUnit = (UInt16)0; (int)awayPenalty > (int)(Int16)round.NewUnit; ++round.NewUnit)
          {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, (Int16)round.IconHorizontal, (Int16)round.IconVertical + (Int16)4, this.Tables.SpritePicture((UInt16)13));
            round.IconHorizontal -= (UInt16)2;
          }
        }
      }
    }

    this.ReshuffleCitizens(townIndex, round.Specialists);
    if ((Int32)marker != 1 || this.CityTurn.ScreenTab != (ushort)1)
      return;
    this.DrawCitizenIcons(townIndex, (short)100, (short)round.IconVertical, round.Specialists, 92);
    round.IconVertical += (UInt16)16;
    this.Owner.VideoCard.RenderLine(this.Screen.Box, (Int16)100, (short)round.IconVertical - (Int16)2, 222, (short)round.IconVertical - (Int16)2, (Byte)1);
  }

  private void ApplyWonderHappiness(Int16 townIndex, Int16 marker)
  {
    var ownerId = (Int16)this.CityTurn.Owner;
    // The happy-minus-unhappy difference is saved before the wonders apply, so the row is drawn
    // only if a wonder changed it.
    round.Value = (UInt16)((Int32)this.CityTurn.Happy - (Int32)this.CityTurn.Unhappy);
    if (this.PlayerEnjoysWonderEffect(ownerId, 2) != 0)
      ++this.CityTurn.Happy;
    if (this.PlayerEnjoysWonderEffect(ownerId, 21) != 0)
      ++this.CityTurn.Happy;
    // The city holding wonder 11 has no unhappy citizens.
    if (this.ObtainWonderCityIdentifier(11) == (UInt16)townIndex)
      this.CityTurn.Unhappy = (UInt16)0;
    // Wonder effect 13 removes 2 unhappy only in cities on the same continent as the town that
    // holds that wonder.
    if (this.PlayerEnjoysWonderEffect(ownerId, 13) != 0)
    {
      var godMaopTown = this.Owner.World.MarvelTownIndex[13];
      var marvelContinent = this.Owner.MapOperations.ObtainContinentIdentifier(this.Owner.World.Towns[godMaopTown].Place.X, this.Owner.World.Towns[godMaopTown].Place.Y);
      if ((int)this.Owner.MapOperations.ObtainContinentIdentifier((int)(Int16)round.Horizontal, (int)(Int16)round.Vertical) == (int)marvelContinent)
        this.CityTurn.Unhappy -= (UInt16)2;
    }

    this.ReshuffleCitizens(townIndex, round.Specialists);
    if ((Int32)marker == 1 && this.CityTurn.ScreenTab == (ushort)1 && (Int32)(ushort)((UInt32)this.CityTurn.Happy - (UInt32)this.CityTurn.Unhappy) != (int)round.Value)
    {
      this.DrawCitizenIcons(townIndex, (short)100, (short)round.IconVertical, round.Specialists, 92);
      this.Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextWonders, (short)190, (short)round.IconVertical + (Int16)5, 15);
      round.IconVertical += (UInt16)16;
      this.Owner.VideoCard.RenderLine(this.Screen.Box, (Int16)100, (short)round.IconVertical - (Int16)2, 222, (short)round.IconVertical - (Int16)2, (Byte)1);
    }

    // When bit 1 of DiagonalMarkers is clear, both counts are cleared after the rows are drawn, so
    // the figures shown differ from those kept.
    if ((this.Owner.World.DiagonalMarkers & 2) == 0)
    {
      this.CityTurn.Unhappy = (UInt16)0;
      this.CityTurn.Happy = (UInt16)0;
    }
  }

  private void StartUnitSupport(Int16 townIndex)
  {
    // Must run before the per-unit SupportUnit calls, because SupportUnit adds to these counters.
    round.UnitsDrawn = (UInt16)0;
    this.CityTurn.SpecialSlots = (UInt16)0;
    this.Turn.UnitSupportCount = (UInt16)0;
    this.CityTurn.UnitUpkeep = (UInt16)0;
    this.CountSpecialSlots(townIndex);
    // Start positions for the supported-unit grid on the left panel and for the citizen rows on
    // the right.
    round.DrawHorizontal = (UInt16)8;
    round.DrawVertical = (UInt16)69;
    round.UnitHorizontal = (UInt16)100;
    round.UnitVertical = (UInt16)116;
  }

  private Boolean SupportUnit(Int16 townIndex, Int16 marker)
  {
    var city = this.Owner.World.Towns[townIndex];
    var ownerId = (Int16)this.CityTurn.Owner;
    var index = (Int16)round.Index;
    // Only a live unit whose home city is this town counts. A field 3 value of 255 marks an empty
    // slot.
    if (Byte.MaxValue != this.troops.Pull(ownerId, (int)index, 3) && (int)this.troops.PullSigned(ownerId, (int)index, 11) == (int)townIndex)
    {
      if ((int)this.troops.PullSigned(ownerId, (int)index, 3) < 26)
      {
        ++this.CityTurn.SpecialSlots;
        // A unit costs upkeep once the count passes the city's size, or always when RegimeKind is
        // above 1 and bit 1 of DiagonalMarkers is set. For example, a size-3 city under kind 0
        // pays for its fourth unit.
        if ((Int16)city.TrueExtent < (Int16)this.CityTurn.SpecialSlots || (byte)1 < (int)this.Owner.World.Participants[ownerId].RegimeKind && (this.Owner.World.DiagonalMarkers & 2) != 0)
          ++this.CityTurn.UnitUpkeep;
      }

      // With marker 0, a true return tells the caller a unit was destroyed.
      if ((int)marker == 0 && this.DisbandUnsupportedUnit(townIndex))
        return true;
      if ((int)marker == 1)
        this.DrawSupportedUnit(townIndex);
    }

    // Runs for every index, including units that do not belong to this city.
    this.DrawUnitInCity(marker);
    return false;
  }

  private Boolean DisbandUnsupportedUnit(Int16 townIndex)
  {
    var city = this.Owner.World.Towns[townIndex];
    var ownerId = (Int16)this.CityTurn.Owner;
    var personPid = this.Owner.World.PersonParticipantIndex;
    // When shields cover upkeep, it only goes on for a non-human owner with RegimeKind 4 or more,
    // bit 0 of ConditionMarker set, and (index + RoundTally) divisible by 8.
    var richEnoughToSupport = (Int16)this.CityTurn.Shields >= (Int16)this.CityTurn.UnitUpkeep;
    if (richEnoughToSupport)
    {
      if ((city.ConditionMarker & 1) == 0 || (byte)(round.Index + this.Owner.World.RoundTally) % (byte)8 != 0 || ownerId == personPid || this.Owner.World.Participants[ownerId].RegimeKind < (Byte)4)
        return false;
    }

    // Searches all 128 unit slots for this city's qualifying unit farthest from it. Best starts at
    // 65535, which is -1 as Int16, so a unit at distance 0 can still be chosen, and ties keep the
    // lower slot.
    round.Found = (UInt16)65535;
    round.Best = (UInt16)65535;
    for (round.Selected = (UInt16)0; (Int32)round.Selected < 128; ++round.Selected)
    {
      var selected = (Int16)round.Selected;
      if (Byte.MaxValue != this.troops.Pull(ownerId, (int)selected, 3) && (int)this.troops.PullSigned(ownerId, (int)selected, 11) == (int)townIndex && (int)this.troops.PullSigned(ownerId, (int)selected, 3) < 26)
      {
        round.Distance = (UInt16)this.Owner.Helpers.ObtainDistance(city.Place.X, (int)this.troops.PullSigned(ownerId, (int)selected, 1), city.Place.Y, (int)this.troops.PullSigned(ownerId, (int)selected, 2));
        if ((Int16)round.Distance > (Int16)round.Best)
        {
          round.Best = round.Distance;
          round.Found = round.Selected;
        }
      }
    }

    round.Selected = (UInt16)128;
    var victimId = (Int16)round.Found;
    if (richEnoughToSupport)
    {
      // If LateGameNudge is set and this owner has found less science than the human player,
      // pressure is set instead of disbanding. Otherwise a distant unit passing the field 14 and
      // field 3 checks is destroyed and bit 0 of ConditionMarker is cleared.
      if (this.Turn.LateGameNudge != (UInt16)0 && this.Owner.World.Participants[ownerId].FoundScienceTally < this.Owner.World.Participants[personPid].FoundScienceTally)
        this.Turn.DemocracyPressure = (UInt16)64537;
      else if ((int)(Int16)round.Best > 0 && (int)this.troops.KindField(ownerId, (int)victimId, 14) == 0 && (int)this.troops.Pull(ownerId, (int)victimId, 3) != 0)
      {
        this.Owner.UnitOperations.DestroyUnit(ownerId, victimId);
        city.ConditionMarker &= (Byte)254;
      }

      return false;
    }

    // The human player is told which unit was lost. The unit's name is picked from the text table
    // by its kind.
    if ((int)ownerId == (int)personPid)
    {
      var message = this.EmptyMessage();
      message = message.City(townIndex);
      message.Text(" can't support\n");
      this.Owner.Words.Append((UInt16)((int)this.troops.TroopKind(ownerId, (int)victimId) * 34 + 4394));
      this.Owner.Words.Append(".\n Unit Disbanded.\n");
      this.Screen.DialogStyle = (UInt16)3;
      this.Owner.TurnHooks.ShowDialog((UInt16)47622, (Int16)100, (Int16)80);
    }

    // Destroys the farthest unit, and the true return lets the caller react to the removal.
    this.Owner.UnitOperations.DestroyUnit(ownerId, (Int16)round.Found);
    return true;
  }

  private void DrawSupportedUnit(Int16 townIndex)
  {
    var city = this.Owner.World.Towns[townIndex];
    var ownerId = (Int16)this.CityTurn.Owner;
    var index = (Int16)round.Index;
    var owner = this.Owner.World.Participants[ownerId];
    if ((Int32)this.troops.PullSigned(ownerId, (int)index, 3) < 26)
    {
      // UnitUpkeep is a running total, so once one unit costs upkeep, every later unit drawn gets
      // sprite 9.
      if ((int)this.CityTurn.UnitUpkeep != 0)
        this.Owner.Services.DrawPictureToScreen(this.Screen.Box, round.DrawHorizontal + (Int16)8, round.DrawVertical + (Int16)12, this.Tables.SpritePicture((UInt32)9));
      // Units with field 3 equal to 0 get sprite 8 once, or twice when RegimeKind is 2 or higher.
      if ((int)this.troops.Pull(ownerId, (int)index, 3) == 0)
      {
        this.Owner.Services.DrawPictureToScreen(this.Screen.Box, (Int16)round.DrawHorizontal, round.DrawVertical + (Int16)12, this.Tables.SpritePicture((UInt32)8));
        if ((int)owner.RegimeKind >= 2)
          this.Owner.Services.DrawPictureToScreen(this.Screen.Box, round.DrawHorizontal + (Int16)2, round.DrawVertical + (Int16)12, this.Tables.SpritePicture((UInt32)8));
      }
      else
      {
        // Uses the same per-unit multiplier as ApplyMilitaryHappiness, so the icons match the
        // unhappiness counted there.
        round.Value = this.PlayerEnjoysWonderEffect(ownerId, 16) >= 1 ? (UInt16)0 : (UInt16)1;
        if ((Int32)owner.RegimeKind == 5)
          ++round.Value;
        // The unhappy mark is drawn when the unit causes unhappiness away and either field 14 is 1
        // or the unit is not on the city tile.
        if ((Int32)owner.RegimeKind >= 4 && (int)round.Value != 0 && MilitaryUnhappinessRules.CausesUnhappinessAway((int)this.troops.Pull(ownerId, (int)index, 3), (int)this.troops.KindField(ownerId, (int)index, 20)) && ((int)this.troops.KindField(ownerId, (int)index, 14) == 1 || (int)this.troops.Pull(ownerId, (int)index, 1) != (Byte)(SByte)city.Place.X || (int)this.troops.Pull(ownerId, (int)index, 2) != (Byte)(SByte)city.Place.Y))
        {
          this.Owner.Services.DrawPictureToScreen(this.Screen.Box, (Int16)round.DrawHorizontal, round.DrawVertical + (Int16)12, this.Tables.SpritePicture((UInt32)13));
          if ((Int16)round.Value > (Int16)1)
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, round.DrawHorizontal + (Int16)2, round.DrawVertical + (Int16)12, this.Tables.SpritePicture((UInt32)13));
        }
      }
    }

    // The unit's sprite is chosen from field 3 plus 32 per owner plus 64, the same as in the
    // martial-law row.
    this.Owner.Services.DrawPictureToScreen(this.Screen.Box, (Int16)round.DrawHorizontal, (Int16)round.DrawVertical, this.Tables.SpritePicture((UInt32)(this.troops.Pull(ownerId, (int)index, 3) + (int)ownerId * 32 + 64)));
    this.DrawMiniMapDot(this.troops.Pull(ownerId, (int)index, 1), this.troops.Pull(ownerId, (int)index, 2), (Byte)7);
    // Units are laid out 16 pixels apart and wrap to a new row at x 112. After the second row, y
    // moves back up 24, so rows go 69, 85, 77, 93 → 69 and later rows overlap earlier ones.
    round.DrawHorizontal += (UInt16)16;
    if ((Int16)round.DrawHorizontal < (Int16)112)
      return;
    round.DrawHorizontal = (UInt16)8;
    round.DrawVertical += (UInt16)16;
    if ((Int16)round.DrawVertical <= (Int16)85)
      return;
    round.DrawVertical -= (UInt16)24;
  }
}
