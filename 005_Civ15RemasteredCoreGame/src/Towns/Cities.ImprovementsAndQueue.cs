using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Game.Towns;

public partial class Cities : GameComponent, ICities
{
    private bool CompleteImprovement(short townIndex)
    {
        City val = Owner.World.Towns![(int)townIndex];
        if (SpecialProjects.IsSpecialProject(val.PresentMakingIndex))
        {
            return false;
        }
        short als = (short)CityTurn.Owner;
        if ((short)(Tables!.BuildingWordAt((ushort)(-val.PresentMakingIndex * 30), 24) * (short)round!.CostFactor) > val.MaterialsTally)
        {
            return false;
        }
        round!.Value = (ushort)(-val.PresentMakingIndex);
        short num3 = (short)round!.Value;
        // Numbers above 24 are wonders. The wonder slot is the number minus 24, and a slot holding
        // -1 is unclaimed, so the first town to finish takes it and later finishers get the
        // sentinel.
        if (num3 > 24)
        {
            if (Owner.World!.MarvelTownIndex![(int)(num3 - 24)] != -1)
            {
                round!.Value = (ushort)65535;
            }
            else
            {
                Owner.World!.MarvelTownIndex![(int)(num3 - 24)] = townIndex;
                Owner.UnitOperations!.AttachReplayContent((ushort)10, (byte)CityTurn.Owner, (byte)(num3 - 24));
            }
        }
        else if (TestImprovement(townIndex, num3))
        {
            round!.Value = (ushort)65535;
        }
        // 65535 in round.Value is the "nothing completed" sentinel. AdviseHumanProduction later
        // treats it as a cue to pick something new even when materials remain.
        if (round!.Value == 65535)
        {
            return false;
        }
        GameMessage m;
        if (num3 == 41)
        {
            m = Message("Sensors report a\nNUCLEAR WEAPONS test\nnear ");
            m = m.City(townIndex);
            m.Text("!\n");
            Owner.Services!.PerformSound(36, 0);
            Owner.Paper!.ShowNewspaper(-1);
            Owner.Services!.PerformSound(1, 0);
        }
        // Only improvements 1 to 21 get a structure bit. Numbers 22 to 24 are spaceship parts and
        // are never marked, so they can be built again.
        if (num3 < 22)
        {
            uint num5 = (uint)(1 << (byte)(num3 - 1 & 255));
            val.StructureMarkersLow |= (ushort)num5;
            val.StructureMarkersHigh |= (ushort)(num5 >> 16);
        }
        val.MaterialsTally -= (short)(Tables!.BuildingWord(-val.PresentMakingIndex, 24) * (short)round!.CostFactor);
        bool flag2 = Owner.World.IsHuman((int)als);
        // Computer towns finishing an ordinary improvement or part switch production at once and
        // skip the announcement and queue handling below.
        if (!flag2 && num3 <= 24)
        {
            if (num3 == 1)
            {
                val.PresentMakingIndex = -2;
            }
            val.PresentMakingIndex = (sbyte)(byte)Owner.Advisors!.PickCityProduction(als, townIndex);
            StartMakingUnit(val, als);
            return true;
        }
        bool flag3 = als == Owner.World!.PersonParticipantIndex && AdvanceProductionQueue(townIndex);
        if (flag2)
        {
            // For the human owner Again becomes 1 only when the queue supplied no next item.
            CityTurn.Again = (ushort)(!flag3 ? 1 : 0);
        }
        else
        {
            Owner.World!.ChartSight![val.Place!.X, val.Place!.Y] = -1;
        }
        m = EmptyMessage();
        m = m.City(townIndex);
        m.Text(" builds\n");
        Owner.Words!.Append(GameTables.BuildingRecordText(num3));
        Owner.Words!.Append(".\n");
        if (flag3)
        {
            Owner.Words!.Append("Next: " + ProductionName(val.PresentMakingIndex) + ".\n");
        }
        bool flag4 = false;
        if (als == Owner.World!.PersonParticipantIndex && (Owner.World!.SessionPreferenceMarkers & 8) != 0 && (num3 <= 21 || num3 > 24) && (val.ConditionMarker & 0x10) == 0 && num3 != 1)
        {
            flag4 = Owner.Startup!.AskForDisk((ushort)1, (ushort)0) != 0;
        }
        if (flag4)
        {
            Owner.CityScene!.ShowCityScreen(townIndex, (short)round!.Value);
        }
        else
        {
            Owner.Paper!.ShowNewspaper(townIndex);
        }
        val.MaterialsTally = 0;
        // On success round.Value is left holding the improvement number. BuildSpaceshipPart and
        // ApplyImprovement read it from there, so they must run after this and before anything
        // else overwrites round.Value.
        return true;
    }

    private bool TestImprovement(short townIndex, short improvement)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        // Improvement n uses bit n-1 across both words. Example: improvement 18 is bit 17, which
        // lands as bit 1 of the high word.
        uint num = (uint)(1 << (byte)(improvement - 1 & 255));
        return (num & val.StructureMarkersLow) != 0 || ((num >> 16) & val.StructureMarkersHigh) != 0;
    }

    private void BuildSpaceshipPart(short townIndex)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        short als = (short)CityTurn.Owner;
        short num = Owner.World!.PersonParticipantIndex;
        short num2 = (short)round!.Value;
        if (num2 < 22 || num2 > 24 || (Owner.World!.StarshipMarkers & 1 << (als & 255)) != 0)
        {
            return;
        }
        if (als == num)
        {
            Owner.RocketScreen!.AttachSpaceshipPart(als, (ushort)(num2 - 22));
            return;
        }
        // For a computer owner, a nonzero Best refunds this part's cost into the town and moves
        // production on to the next part number. The part it just finished is effectively rebuilt
        // as the following one.
        round!.Best = Owner.RocketScreen!.ComputeSpaceshipSuccess(als, (short)(ushort)(num2 - 22));
        if (round!.Best != 0 && num2 < 24)
        {
            ushort num3 = (ushort)(Tables!.BuildingWordAt((ushort)(num2 * 30), 24) * (short)round!.CostFactor);
            val.MaterialsTally += (short)num3;
            if (val.PresentMakingIndex <= -22 && val.PresentMakingIndex >= -24)
            {
                val.PresentMakingIndex = (sbyte)(byte)(-num2 - 1);
            }
            round!.Best = (ushort)(round!.Best - 1);
        }
        short best = (short)round!.Best;
        bool flag;
        // Without a refund, a computer launch needs the human to know technology 40 and a victory
        // ratio of at least 40. Above 75 it always launches. Otherwise it launches if the human
        // outranks it, or if the human has launched and this ship would arrive no later.
        if ((Owner.World.StarshipMarkers & 1 << (als & 255)) != 0 || Owner.World.ComputerStarshipVictoryRatio < 40 || best != 0)
        {
            flag = best != 0;
        }
        else if (Owner.Advisors!.PlayerKnowsTechnology(num, 40) == 0)
        {
            flag = false;
        }
        else if (Owner.World.ComputerStarshipVictoryRatio > 75)
        {
            flag = true;
        }
        else
        {
            Player human = Owner.World.Participants![num];
            Player rival = Owner.World.Participants![als];
            if (human.Standing > rival.Standing)
            {
                flag = true;
            }
            else if ((Owner.World.StarshipMarkers & 1 << (num & 255)) != 0 && (short)(ushort)(rival.StarshipArrivalSeason - Owner.World!.Season) <= (short)(ushort)(human.StarshipArrivalSeason - Owner.World!.Season))
            {
                flag = true;
            }
            else
            {
                flag = ((ushort)Owner.World.StarshipMarkers & (ushort)(1 << (byte)((num & 255) + 8 & 255))) != 0 && rival.Gold > 1000;
            }
        }
        if (flag)
        {
            Owner.RocketScreen!.FireSpaceship(als);
        }
    }

    private void ApplyImprovement(short townIndex)
    {
        City val = Owner!.World!.Towns![(int)townIndex];
        short num = (short)CityTurn.Owner;
        short num2 = Owner.World!.PersonParticipantIndex;
        short num3 = (short)round!.Value;
        if (num3 == 1)
        {
            // Bit 0 is cleared in every town of this owner, so at most one of them keeps it
            // afterwards.
            for (ushort num4 = 0; num4 < 128; num4++)
            {
                round!.OtherCity = num4;
                City val2 = Owner.World!.Towns![(int)num4];
                if (val2.ParticipantIndex == num)
                {
                    val2.StructureMarkersLow &= 0xFFFE;
                    val2.StructureMarkersHigh &= 0xFFFF;
                }
            }
            round!.OtherCity = 128;
            bool flag = num == num2 || (Owner.World!.Participants![num2].Relations![num] & 0x40) != 0;
            if (flag)
            {
                Owner.Words!.Clear();
                if (num != num2)
                {
                    Message("Diplomats report:\n").Style(1);
                }
                Owner.Words!.Append(Tables!.CivilizationNameAt((ushort)(num << 1)));
                Owner.Words!.Append(" capital\nmoved to ");
                Owner.Conquest!.ObtainCityLabel(townIndex);
                Owner.Words!.Append(".\n");
                Screen!.DialogStyle = 5;
                Owner.TurnHooks!.ShowDialog((ushort)47622, 80, 80);
            }
            Owner.World.Participants![num].HorizontalBegin = (short)val.Place!.X;
            val.StructureMarkersLow |= 1;
            val.StructureMarkersHigh |= 0;
        }
        if (num3 == 38)
        {
            Owner.Startup!.ShowMouseCursorFully();
            Owner.Advisors!.UncoverTechnology(num, 0);
            Owner.Advisors!.UncoverTechnology(num, 0);
            Owner.Startup!.HideMouseCursorToSavedLevel();
        }
        if (num3 == 43 && num == num2)
        {
            for (ushort num5 = 0; num5 < 128; num5++)
            {
                round!.OtherCity = num5;
                City val3 = Owner.World!.Towns![(int)num5];
                if (val3.ConditionMarker != byte.MaxValue && val3.ParticipantIndex != num)
                {
                    val3.ShownExtent = val3.TrueExtent;
                    ChartSightGrid val4 = Owner.World!.ChartSight!;
                    int x = val3.Place!.X;
                    int y = val3.Place!.Y;
                    // The owner's sight bit is ORed into each foreign town tile, leaving other
                    // players' bits as they were.
                    val4[x, y] = (sbyte)(val4[x, y] | (sbyte)(byte)(1 << (num & 0x1F)));
                    Owner.MapOperations!.KeepKnownTileImprovements(val3.Place!.X, val3.Place!.Y);
                }
            }
            round!.OtherCity = 128;
        }
    }

    private void AdviseHumanProduction(short townIndex)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        short num = (short)CityTurn.Owner;
        // Proceeds only for the human owner with marker bit 0x10 set and no special project. It
        // also needs either no stored materials, or a building whose completion was refused
        // (round.Value still 65535).
        if (num != Owner.World!.PersonParticipantIndex || (val.ConditionMarker & 0x10) == 0 || SpecialProjects.IsSpecialProject(val.PresentMakingIndex) || (val.MaterialsTally != 0 && (val.PresentMakingIndex >= 0 || round!.Value != 65535)))
        {
            return;
        }
        round!.Value = Owner.Advisors!.PickCityProduction(num, townIndex);
        DrawingBox!.TypefaceIndex = 2;
        // A pick of 99 keeps current production and drops bit 0x10, so the advisor is not offered
        // again.
        if (round!.Value == 99)
        {
            val.ConditionMarker &= 239;
            return;
        }
        CityTurn.Again = 0;
        StopMakingUnit(val, num);
        val.PresentMakingIndex = (sbyte)(byte)round!.Value;
        StartMakingUnit(val, num);
    }

    private void BuyForComputerCity(short townIndex)
    {
        City city = Owner.World!.Towns![(int)townIndex];
        if (SpecialProjects.IsSpecialProject(city.PresentMakingIndex))
        {
            return;
        }
        short owner = (short)CityTurn.Owner;
        Player player = Owner.World!.Participants![(int)owner];
        if ((city.ConditionMarker & 0x10) != 0)
        {
            Owner.Computer!.PickNewCityProduction(townIndex);
        }
        // Each rule below overwrites Amount instead of adding to it, so the last rule that applies
        // wins. Only the rich-treasury bonus adds on top.
        round!.Amount = 0;
        ushort num = Owner.MapOperations!.ObtainContinentIdentifier((short)round!.Horizontal, (short)round!.Vertical);
        round!.Approach = (ushort)((num < player.Landmasses!.Length) ? player.Landmasses[num].Approach : 0);
        ushort approach = round!.Approach;
        if ((approach == 1 || approach == 2 || approach == 5) && round!.Value != 0 && city.PresentMakingIndex >= 0 && Tables!.UnitKindWord(city.PresentMakingIndex, 30) == approach)
        {
            round!.Amount = (ushort)(player.Gold / 64);
        }
        if (((ushort)Owner.World.StarshipMarkers & (ushort)(1 << (byte)((Owner.World!.PersonParticipantIndex & 255) + 8 & 255))) != 0 && -city.PresentMakingIndex >= 22 && -city.PresentMakingIndex <= 24)
        {
            round!.Amount = (ushort)(player.Gold / 128);
        }
        if ((city.ConditionMarker & 1) != 0 && city.PresentMakingIndex < 0 && city.MaterialsTally != 0)
        {
            // The missing building cost is capped between zero and an eighth of the treasury.
            round!.Amount = (ushort)Owner.Helpers!.ClampValue((short)Tables!.BuildingWord(-city.PresentMakingIndex, 24) * (short)round!.CostFactor - city.MaterialsTally, 0, player.Gold / 8);
        }
        // ObtainTileOwner returning -1 makes the +1 wrap to zero.
        if ((ushort)(Owner.MapOperations!.ObtainTileOwner((short)round!.Horizontal, (short)round!.Vertical) + 1) == 0 || (city.ConditionMarker & 0x10) != 0)
        {
            if (city.PresentMakingIndex >= 0 && city.MaterialsTally != 0)
            {
                BuyShortfall(townIndex, player.Gold / 3);
            }
        }
        if (city.PresentMakingIndex == -1 && city.MaterialsTally != 0)
        {
            round!.Amount = (ushort)Owner.Helpers!.ClampValue((short)Tables!.BuildingWord(-city.PresentMakingIndex, 24) * (short)round!.CostFactor - city.MaterialsTally, 0, player.Gold / 3);
        }
        if (city.ConditionMarker == 25 && player.LiveTroops![25] == 0 && city.MaterialsTally != 0)
        {
            BuyShortfall(townIndex, player.Gold / 4);
        }
        if (player.Gold > 2000)
        {
            round!.Amount = (ushort)(round!.Amount + (ushort)(player.Gold / 512));
        }
        city.MaterialsTally += (short)round!.Amount;
        // Every material point bought costs two gold. Example: 3000 gold with a matching unit
        // gives 3000/64 = 46 plus 3000/512 = 5, so 51 materials for 102 gold.
        player.Gold -= (short)(ushort)(round!.Amount << 1);
        city.ConditionMarker &= 239;
    }

    private void BuyShortfall(short townIndex, int limit)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        round!.Amount = (ushort)Owner.Helpers!.ClampValue((short)Tables!.UnitKindWord(val.PresentMakingIndex, 24) * (short)round!.CostFactor - val.MaterialsTally, 0, limit);
    }

    public string ProductionName(sbyte making)
    {
        string result = making switch
        {
            -100 => "Wealth",
            -101 => "Research",
            -102 => "Food",
            >= 0 => Processor!.PullText(CentralProcessor.AsLinearAddress(Processor!.SegmentData.Word, GameTables.UnitText(making))),
            _ => Processor!.PullText(CentralProcessor.AsLinearAddress(Processor!.SegmentData.Word, GameTables.BuildingRecordText(-making))),
        };
        return result;
    }

    public void ManageProductionQueue(short townIndex)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        RemasterExtras extras = Owner.World!.Extras!;
        short ownerIndex = val.ParticipantIndex;
        byte[] array = Owner.VideoCard!.CaptureClassicScreen();
        while (true)
        {
            // The screen captured before the loop is restored on every pass, so each redraw of the
            // menu starts from a clean town screen.
            Owner.VideoCard!.RestoreClassicScreen(array);
            int num = extras.QueueCount(townIndex, val);
            string text = "Production queue (built after\nthe current item):\n";
            for (int i = 0; i < num; i++)
            {
                text = text + " Remove " + (i + 1) + ". " + ProductionName(extras.QueueItem(townIndex, val, i)) + "\n";
            }
            text += " Add an item...\n Clear the queue\n Done\n";
            // Menu lines are: 0 to count-1 remove that item, count adds, count+1 clears, count+2
            // is Done. Add is disabled at five items and Clear is disabled when the queue is
            // empty.
            Menu!.DisabledLines = 0;
            if (num >= 5)
            {
                Menu!.DisabledLines |= (ushort)(1 << num);
            }
            if (num == 0)
            {
                Menu!.DisabledLines |= (ushort)(1 << num + 1);
            }
            Owner.Startup!.ShowMouseCursor();
            DrawingBox!.TypefaceIndex = 1;
            ushort num2 = Owner.Dialogs!.ShowMenu(text, 96, 40, 1);
            Owner.Startup!.HideMouseCursor();
            if (num2 == ushort.MaxValue || num2 == num + 2)
            {
                Owner.VideoCard!.RestoreClassicScreen(array);
                break;
            }
            if (num2 < num)
            {
                extras.RemoveAt(townIndex, val, (int)num2);
            }
            else if (num2 == num)
            {
                // PickCityProduction changes the town's current item and markers. Both are saved
                // and restored so that adding to the queue leaves the item in progress untouched.
                sbyte presentMakingIndex = val.PresentMakingIndex;
                byte conditionMarker = val.ConditionMarker;
                val.ConditionMarker &= 239;
                Owner.Startup!.ShowMouseCursor();
                ushort num3 = Owner.Advisors!.PickCityProduction(ownerIndex, townIndex);
                Owner.Startup!.HideMouseCursor();
                val.ConditionMarker = conditionMarker;
                val.PresentMakingIndex = presentMakingIndex;
                // Cancelled picks and the codes 98 and 99 are not real items and are never queued.
                if (!Owner.Advisors!.LastPickCancelled && num3 != 99 && num3 != 98)
                {
                    extras.Enqueue(townIndex, val, (sbyte)(byte)num3);
                }
            }
            else
            {
                extras.ClearQueue(townIndex);
            }
        }
    }

    private bool AdvanceProductionQueue(short townIndex)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        RemasterExtras extras = Owner.World!.Extras!;
        short ownerIndex = val.ParticipantIndex;
        // Items that can no longer be built are dropped. The first buildable one becomes current,
        // and false means the queue ran dry.
        while (extras.QueueCount(townIndex, val) > 0)
        {
            sbyte b = extras.Dequeue(townIndex, val);
            if (CanBuildQueued(townIndex, b))
            {
                StopMakingUnit(val, ownerIndex);
                val.PresentMakingIndex = b;
                StartMakingUnit(val, ownerIndex);
                return true;
            }
        }
        return false;
    }

    private bool CanBuildQueued(short townIndex, sbyte making)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        short als = val.ParticipantIndex;
        if (SpecialProjects.IsSpecialProject(making))
        {
            return true;
        }
        if (making >= 0)
        {
            // Units must be below 28 and have their technology known. Units whose word 14 is 2
            // also need marker bit 2 on the town.
            return making < 28 && Owner.Advisors!.PlayerKnowsTechnology(als, (short)Tables!.UnitKindWord(making, 32)) != 0 && ((val.ConditionMarker & 2) != 0 || Tables!.UnitKindWord(making, 14) != 2);
        }
        short num = (short)(-making);
        if (num < 1 || Owner.Advisors!.PlayerKnowsTechnology(als, (short)Tables!.BuildingWord(num, 28)) == 0)
        {
            return false;
        }
        // Improvements up to 21 are refused if already present. Parts 22 to 24 are always allowed,
        // and wonders only while their slot is unclaimed.
        if (num <= 24)
        {
            if (num <= 21)
            {
                return !TestImprovement(townIndex, num);
            }
            return true;
        }
        return Owner.World!.MarvelTownIndex![num - 24] == -1;
    }

    private void DrawImprovementList(short townIndex)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        DrawingBox!.TypefaceIndex = 2;
        DrawFrame(211, 1, 317, 97);
        round!.Selected = 2;
        round!.Vertical = 2;
        round!.WonderRows = 0;
        round!.ImprovementCount = 0;
        // Only the first page lists the town's wonders. Wonder slot k is drawn under the
        // zero-based index k+23.
        if (round!.ListStart == 0)
        {
            for (ushort num = 0; num < 21; num++)
            {
                round!.Item = num;
                if (Owner.World!.MarvelTownIndex![num + 1] == townIndex)
                {
                    round!.Value = (ushort)(num + 24);
                    DrawImprovementName(round!.Value, 63, true);
                    round!.WonderRows = Processor!.IncrementWord(round!.WonderRows);
                }
            }
            round!.Item = 21;
        }
        round!.ListEnd = 0;
        round!.Item = round!.ListStart;
        while ((short)round!.Item < 24)
        {
            ushort item = round!.Item;
            uint num2 = (uint)(1 << (byte)(item & 0xFF));
            if ((ushort)((num2 >> 16 & val.StructureMarkersHigh) | (num2 & val.StructureMarkersLow)) != 0)
            {
                // At row 16, after 14 rows starting from 2, the list stops. It sets ListFlags bit
                // 2 and records ListEnd so a later page resumes from that item.
                if ((short)round!.Selected >= 16)
                {
                    round!.ListFlags = (ushort)((round!.ListFlags | 2) & 0xFFFE);
                    round!.ListEnd = round!.Item;
                    break;
                }
                round!.ImprovementCount = (ushort)(round!.ImprovementCount + 1);
                Owner.Services!.DrawPictureToScreen(Screen!.Box, 309, (short)round!.Vertical + 1, Tables!.SpritePicture(11));
                DrawImprovementName(item, 56, false);
            }
            round!.Item = (ushort)(round!.Item + 1);
        }
    }

    /// <summary>
    /// improvement is zero-based, one below the numbering used for structure bits. The icon gets
    /// the +1.
    /// </summary>
    private void DrawImprovementName(ushort improvement, ushort width, bool shrinkFirst)
    {
        Owner.Words!.Set(GameTables.BuildingText((ushort)improvement));
        // Wonders are uppercased before shrinking so the width is measured on the final text.
        // Other names are shrunk first.
        if (shrinkFirst)
        {
            Owner.Words!.Uppercase();
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, width);
        }
        else
        {
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, width);
            Owner.Words!.Uppercase();
        }
        Owner.TextPainter!.DrawTextToPrimaryScreen(Owner.Words!.ToString(), 253, (short)round!.Vertical + 2, 15);
        DrawResourceIcon((short)(improvement + 1), (short)((round!.Selected & 1) != 0 ? 213 : 233), (short)((short)round!.Vertical - 2));
        round!.Vertical = (ushort)(round!.Vertical + 6);
        round!.Selected = Processor!.IncrementWord(round!.Selected);
    }

    private void FinishImprovementList(short townIndex)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        Owner.VideoCard!.RenderLine(Screen!.Box, 231, 0, 250, 0, 0);
        Owner.VideoCard!.RenderLine(Screen!.Box, 231, 1, 250, 1, 1);
        if ((round!.ListFlags & 2) != 0)
        {
            DrawLabelBox(287, 88, 315, 96, GameTexts.TextMore, 9);
        }
        Owner.VideoCard!.SubstituteHue(Screen!.Box, 309, 2, 8, 96, 14, 12);
        if (val.PresentMakingIndex >= 0)
        {
            // Unit prices are read from 34-byte records at data offset 4394, field 24.
            round!.ProductionPrice = Processor!.PullWord(Processor!.SegmentData.Word, (ushort)(val.PresentMakingIndex * 34 + 4394 + 24));
        }
        else if (SpecialProjects.IsSpecialProject(val.PresentMakingIndex))
        {
            // Special projects get a price of 1, which keeps the price-1 terms in
            // DrawProductionBox from going negative.
            round!.ProductionPrice = 1;
        }
        else
        {
            round!.ProductionPrice = Tables!.BuildingWordAt(-val.PresentMakingIndex * 30, 24);
        }
    }

    private void DrawProductionBox(short townIndex)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        short num = (short)CityTurn.Owner;
        // Example: price 60 and 50 materials give (59/10)+1 = 6 shields per row, and DrawVertical
        // = 59/6*8+8 = 80.
        round!.ShieldsPerRow = (ushort)Owner.Helpers!.ClampValue((short)((((short)round!.ProductionPrice - 1) / 10) + 1), (short)(((val.MaterialsTally - 1) / 100) + 1), 99);
        short num2 = (short)round!.CostFactor;
        // Checked before the 80 / CostFactor division below.
        if (num2 == 0)
        {
            throw new Exception("Division by zero");
        }
        round!.Value = (ushort)(80 / num2);
        short num3 = (short)round!.ShieldsPerRow;
        short num4 = (short)(num2 * (short)round!.Value);
        round!.DrawHorizontal = (ushort)((short)((num3 * 8) - 8) / num3 + num4);
        round!.DrawVertical = (ushort)((((short)round!.ProductionPrice - 1) / num3 * 8) + 8);
        Owner.Services!.FloodBox(Screen!.Box, 230, 99, 90, (short)round!.DrawVertical + 19, 1);
        if (num == Owner.World!.PersonParticipantIndex)
        {
            DrawLabelBox(231, 106, 263, 114, (GameText)(ushort)((val.ConditionMarker & 0x10) != 0 ? 9775 : 9781), 9);
            // The queue label is drawn in style 10 while the queue holds items.
            DrawLabelBox(265, 106, 283, 114, new GameText((ushort)0, "QUE"), (ushort)((Owner.World!.Extras!.QueueCount(townIndex, val) > 0) ? 10 : 9));
            DrawLabelBox(300, 106, 317, 114, GameTexts.TextBuy, 9);
        }
        if (val.PresentMakingIndex >= 0)
        {
            // Unit pictures are indexed by unit + owner*32 + 64.
            Owner.Services!.DrawPictureToScreen(Screen!.Box, 284, 100, Tables!.SpritePicture((byte)val.PresentMakingIndex + (num << 5) + 64));
            return;
        }
        if (val.PresentMakingIndex == -100)
        {
            Owner.Words!.Set("Wealth");
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, 86);
            Owner.TextPainter!.DrawCenteredTextToPrimaryScreen(Owner.Words!.ToString(), 274, 100, 15);
            return;
        }
        if (val.PresentMakingIndex == -101)
        {
            Owner.Words!.Set("Research");
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, 86);
            Owner.TextPainter!.DrawCenteredTextToPrimaryScreen(Owner.Words!.ToString(), 274, 100, 15);
            return;
        }
        if (val.PresentMakingIndex == -102)
        {
            Owner.Words!.Set("Food");
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, 86);
            Owner.TextPainter!.DrawCenteredTextToPrimaryScreen(Owner.Words!.ToString(), 274, 100, 15);
            return;
        }
        Owner.Words!.Set(GameTables.BuildingRecordText(-val.PresentMakingIndex));
        Owner.BlockText!.ShrinkTextToWidth((ushort)47622, 86);
        Owner.TextPainter!.DrawCenteredTextToPrimaryScreen(Owner.Words!.ToString(), 274, 100, 15);
    }

    private void DrawShieldsInBox(short townIndex)
    {
        City city = Owner.World!.Towns![(int)townIndex];
        FillBoxWithMotif(231, 116, 88, (short)round!.DrawVertical + 1);
        if (!SpecialProjects.IsSpecialProject(city.PresentMakingIndex))
        {
            ushort index;
            for (index = 0; city.MaterialsTally > index; index++)
            {
                round!.Index = index;
                // A row holds CostFactor*ShieldsPerRow shields. Example: factor 2 and 6 per row
                // put 12 on a row, so shield 13 starts the next row at x 232, y 125.
                Owner.Services!.DrawPictureToScreen(Screen!.Box, (short)round!.Index % ((short)round!.CostFactor * (short)round!.ShieldsPerRow) * (short)round!.Value / (short)round!.ShieldsPerRow + 232, (short)round!.Index / ((short)round!.CostFactor * (short)round!.ShieldsPerRow) * 8 + 117, Tables!.SpritePicture(9));
            }
            round!.Index = index;
        }
    }

    private void DrawFoodBox(short townIndex)
    {
        City val = Owner.World!.Towns![(int)townIndex];
        // Grain spacing is 80/size, clamped to 1..8, and 1 for size 0 so nothing divides by zero.
        // Example: size 4 gives 8.
        round!.Value = (val.TrueExtent == 0) ? (ushort)1 : (ushort)Owner.Helpers!.ClampValue(80 / val.TrueExtent, 1, 8);
        short cf = (short)round!.CostFactor;
        if (cf == 0)
        {
            throw new Exception("Division by zero");
        }
        round!.DrawVertical = (ushort)(80 / cf);
        Owner.Services!.FloodBox(Screen!.Box, 2, 106, 91, (short)((short)round!.CostFactor * (short)round!.DrawVertical) + 12, 1);
        Owner.TextPainter!.DrawTextToPrimaryScreen(GameTexts.TextFoodStorage, 8, 108, 15);
        FillBoxWithMotif(3, 115, (short)(val.TrueExtent * (short)round!.Value) + 9, (short)(((short)round!.CostFactor * (short)round!.DrawVertical) + 2));
        if (val.Has(CityStructure.Granary))
        {
            Owner.VideoCard!.RenderLine(Screen!.Box, 5, 155, (short)(val.TrueExtent * (short)round!.Value) + 9, 155, 1);
        }
        ushort index = 0;
        while (true)
        {
            round!.Index = index;
            // Grain drawn is capped at (size+1)*CostFactor, in rows of size+1. Example: size 4 and
            // factor 2 give at most 10, in rows of 5 spaced 40 apart.
            if ((short)Owner.Helpers!.ClampValue(val.GrainTally, 0, (val.TrueExtent + 1) * (short)round!.CostFactor) <= (short)index)
            {
                break;
            }
            short num = (short)(val.TrueExtent + 1);
            Owner.Services!.DrawPictureToScreen(Screen!.Box, (short)round!.Index % num * (short)round!.Value + 4, (short)((short)round!.Index / num) * (short)round!.DrawVertical + 116, Tables!.SpritePicture(8));
            index++;
        }
    }
}
