/*
 * Resolves what happens when a diplomat unit reaches a foreign city, and the related bribe, revolt
 * and animation effects. DiplomatArrivesAtCity builds the six-line mission menu, lets the human
 * pick or fixes the computer's choice, and then dispatches to StealTechnology, SabotageCity or
 * InciteRevolt. InciteRevolt charges gold and calls ComputeInciteCost, which passes a city to
 * Revolt. Revolt hands the city and the nearby garrison to the new owner. BuyUnit prices a lone
 * unit and hands it to OfferBribe. All of these share the engine's world tables and the Words text
 * buffer, which messages are built into before a dialog shows them.
 */
using Civ_1_5_Remastered.Core.Shared;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Processing;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.GameModel.Rules;

namespace Civ_1_5_Remastered.Core.Game.Diplomacy
{
    public class DiplomatMissions(IGameEngine owner) : GameComponent(owner), IDiplomatMissions
    {
        /// <summary>
        /// Entry point when a diplomat of participantIndex reaches town townIndex. The decision
        /// index matches the menu lines from 0 (embassy) to 5 (meet king), and the switch below
        /// runs the chosen mission.
        /// </summary>
        public void DiplomatArrivesAtCity(short townIndex, short participantIndex, short troopIndex)
        {
            using var callFrame = this.Processor.Journal.Scope($"DiplomatArrivesAtCity({townIndex}, {participantIndex}, {troopIndex})");
            short personParticipantIndex;
            City city;
            short ownerIndex;
            ushort personTroopIndex;
            ushort decision;
            personParticipantIndex = this.Owner.World.PersonParticipantIndex;
            city = this.Owner.World.Towns[townIndex];
            ownerIndex = city.ParticipantIndex;
            // Flat byte offset of this troop's record: 12 bytes per troop and 1536 (128 × 12) per
            // participant. For example, participant 2, troop 5 gives 60 + 3072 = 3132.
            personTroopIndex = (ushort)(12 * troopIndex + ((ushort)1536 * participantIndex));
            // Byte 6 of the troop record is set to 255 before any mission runs.
            this.Troops.AssignAt((int)personTroopIndex, 6, (byte)255);
            this.Message(this.Tables.CivilizationName(participantIndex))
                .Text(" diplomat arrives\nin ")
                .City(townIndex)
                .Text("...\n Establish Embassy\n Investigate City\n Steal Technology\n Industrial Sabotage\n Incite a Revolt\n Meet with King\n");
            if (participantIndex == personParticipantIndex) // Human
            {
                // Bit 64 of a relation word marks an existing embassy. Embassy is greyed out (bit
                // 0) when one exists or when the city belongs to participant 0.
                if (((this.Owner.World.Participants[personParticipantIndex].Relations[ownerIndex] & 64) != 0) || (ownerIndex == 0))
                {
                    this.Menu.DisabledLines = 1;
                }
                // Each bit of DisabledLinesLow greys one menu line: bit 2 (value 4) is Steal
                // Technology. City bit 32 is the flag StealTechnology sets after a successful
                // theft, so a city can only be robbed once.
                if ((city.ConditionMarker & 32) != 0)
                    this.Menu.DisabledLinesLow = (byte)((byte)this.Menu.DisabledLines | 4);
                // Bit 4 (value 16) greys Incite a Revolt in a city with this palace structure.
                if (city.Has(CityStructure.PalaceOne))
                    this.Menu.DisabledLinesLow = (byte)((byte)this.Menu.DisabledLines | 16);
                // Bit 5 (value 32) greys Meet with King when the owner is participant 0, which
                // also has no embassy option.
                if (ownerIndex == 0)
                {
                    this.Menu.DisabledLinesLow = (byte)((byte)this.Menu.DisabledLines | 32);
                }
                decision = this.Owner.TurnHooks.ShowDialog((ushort)47622, 80, 80);
            }
            else // Computer
            {
                // Computer diplomats always try to steal technology. The one exception is when
                // they enter the human's city and the human's relation toward them has bit 2 set.
                // In that case the diplomat is removed without acting.
                decision = 2;
                if (ownerIndex == personParticipantIndex)
                {
                    if ((this.Owner.World.Participants[personParticipantIndex].Relations[participantIndex] & 2) != 0)
                    {
                        this.Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
                        return;
                    }
                }
            }

            switch (decision)
            {
                case 0: // Embassy!
                {
                    this.Owner.World.Participants[personParticipantIndex].Relations[ownerIndex] |= 64;
                    this.Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
                    this.Owner.Briefings.ShowIntelligenceReport(ownerIndex);
                    break;
                }
                case 1: // Investigate!
                {
                    this.Owner.Advisors.RenewCityScreen(townIndex);
                    this.Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
                    break;
                }
                case 2: // Steal Technology
                {
                    StealTechnology(townIndex, participantIndex, troopIndex, ownerIndex);
                    break;
                }
                case 3: // Industrial Sabotage
                {
                    SabotageCity(townIndex, participantIndex, troopIndex);
                    break;
                }
                case 4: // Incite Revolt!
                {
                    InciteRevolt(townIndex, participantIndex, troopIndex, ownerIndex);
                    break;
                }
                case 5: // Meet King!
                {
                    // Position bytes 1 and 2 of the diplomat's record are passed to the audience.
                    // Against participant 0 nothing is launched, but byte 4 is still cleared.
                    if (ownerIndex != 0)
                    {
                        this.Owner.Audience.LaunchAudience(ownerIndex, (sbyte)this.Troops.PullAt((int)personTroopIndex, 1), (sbyte)this.Troops.PullAt((int)personTroopIndex, 2), 1);
                    }
                    this.Troops.AssignAt((int)personTroopIndex, 4, (byte)0);
                    break;
                }
            }
        }

        /// <summary>
        /// Decides whether firstParticipantIndex may bribe the unit troopIndex of participantIndex.
        /// Bribery is only possible when the stack holds at most one unit of domain 2.
        /// </summary>
        public void BuyUnit(short participantIndex, short troopIndex, short firstParticipantIndex)
        {
            using var callFrame = this.Processor.Journal.Scope($"BuyUnit({participantIndex}, {troopIndex}, {firstParticipantIndex})");
            var personParticpantIndex = this.Owner.World.PersonParticipantIndex;
            var memory = new UnitMemory(this.Processor);
            if (this.Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, troopIndex, 2) <= 1)
            {
                var distance = this.Owner.Politics.FindNearestCityOfPlayer(participantIndex, memory.PullSigned(participantIndex, (int)troopIndex, 1), memory.PullSigned(participantIndex, (int)troopIndex, 2));
                sbyte kindIndex = memory.TroopKind(participantIndex, (int)troopIndex);
                // Price = (owner gold + 750) / (distance to owner's nearest city + 2) × unit-kind
                // word 24. For example, 250 gold at distance 3 gives 1000 / 5 = 200. With a word
                // value of 10 that is 2000, halved to 1000 for any kind other than 0.
                short price = (short)(CentralProcessor.SignedQuotient((short)(this.Owner.World.Participants[participantIndex].Gold + 750), (short)(distance + 2)) * this.Tables.UnitKindWord(kindIndex, 24));
                if (kindIndex != 0)
                {
                    price = CentralProcessor.SignedQuotient(price, (short)2);
                }
                // A human briber always gets the offer dialog and decides there. A computer briber
                // only proceeds when half its treasury covers the price.
                if ((firstParticipantIndex == personParticpantIndex) || (this.Owner.World.Participants[firstParticipantIndex].Gold / 2 >= price))
                {
                    OfferBribe(participantIndex, troopIndex, firstParticipantIndex, price);
                }
            }
        }

        /// <summary>
        /// Plays the nuclear fireball at map cell (horizontalLocation, verticalLocation). It does
        /// nothing unless AskForDisk(1, 0) reports the disk available, and it releases the disk
        /// again at the end.
        /// </summary>
        public void DrawExplosion(short horizontalLocation, short verticalLocation)
        {
            using var callFrame = this.Processor.Journal.Scope($"RenderExplosion({horizontalLocation}, {verticalLocation})");
            if (this.Owner.Startup.AskForDisk(1, 0) != 0)
            {
                var pictures = new ushort[28];
                this.Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileNukeFirstPicture, 1);
                for (int index = 0; index < 28; index++)
                {
                    // Cuts 28 frames of 44×44 from a 7-column by 4-row sheet laid out in 45-pixel
                    // cells. Frame 9, for example, comes from column 2, row 1, at pixel (91, 46).
                    pictures[index] = this.Owner.VideoCard.ScreenToPicture(1, (ushort)((index % 7) * 45 + 1), (ushort)((index / 7) * 45 + 1), 44, 44);
                }
                // Converts map cells to screen pixels at 16 per cell, with fixed offsets of 66 and
                // -6. When TunePosition yields 10 and the vertical offset is 5, the point is (226,
                // 74). Both axes are then clamped so the 44-pixel frame stays inside the map area.
                horizontalLocation = (short)((this.Owner.Routing.TunePosition(horizontalLocation - (short)this.MapView.Horizontal) * 16) + 66);
                verticalLocation = (short)(((verticalLocation - this.MapView.Vertical) * 16) - 6);
                horizontalLocation = (short)this.Owner.Helpers.ClampValue(horizontalLocation, 80, 276);
                verticalLocation = (short)this.Owner.Helpers.ClampValue(verticalLocation, 8, 156);
                this.Owner.Services.PerformSound(42, 0);
                // Copies the untouched 44×44 area into the back screen, so each frame can be wiped
                // by copying it back.
                this.Owner.VideoCard.RenderImage(this.Screen.Box, horizontalLocation, verticalLocation, 44, 44, this.Screen.BackScreenBox, horizontalLocation, verticalLocation);
                for (int fireball = 0; fireball < 35; fireball++)
                {
                    // Plays 35 steps: frames 0–27 and then a repeat of frames 21–27. For example,
                    // step 30 shows frame 23.
                    int index = fireball < 28 ? fireball : fireball - 7;
                    this.Owner.Services.DrawPictureToScreenAlternate(this.Screen.Box, horizontalLocation, verticalLocation, pictures[index]);
                    this.Owner.TextPainter.WaitForTime(5);
                    this.Owner.VideoCard.RenderImage(this.Screen.BackScreenBox, horizontalLocation, verticalLocation, 44, 44, this.Screen.Box, horizontalLocation, verticalLocation);
                }
                this.Owner.Helpers.ReleaseResource(pictures[0], 0);
                this.Owner.Startup.AskForDisk(0, 1);
                this.Owner.TurnHooks.ShowCivilizationScenery();
            }
        }

        /// <summary>
        /// Despite the name, this chooses who gains the city in a revolt and then runs Revolt.
        /// Passing -1 asks it to pick the beneficiary. If no rival city scores above zero, nothing
        /// happens.
        /// </summary>
        public void ComputeInciteCost(short townIndex, short participantIndex)
        {
            using var callFrame = this.Processor.Journal.Scope($"ComputeInciteCost({townIndex}, {participantIndex})");
            var city = this.Owner.World.Towns[townIndex];
            var ownerIndex = city.ParticipantIndex;
            var horizontalLocation = (short)city.Place.X;
            var verticalLocation = (short)city.Place.Y;
            short favor = 0;
            ushort enemyIndex = 65535;
            if (participantIndex == -1)
            {
                // Scans all 128 town slots, skipping this town, slots marked 255 and towns of the
                // same owner.
                for (ushort otherIndex = 0; otherIndex < 128; otherIndex++)
                {
                    var other = this.Owner.World.Towns[otherIndex];
                    if ((otherIndex == (ushort)townIndex) || other.ConditionMarker == 255 || other.ParticipantIndex == ownerIndex)
                    {
                        continue;
                    }
                    int distance = this.Owner.Helpers.ObtainDistance(city.Place.X, other.Place.X, city.Place.Y, other.Place.Y);
                    // HandleCity with -1 fills CityTurn with that city's happy and unhappy counts,
                    // which the next line reads.
                    this.Owner.CityOperations.HandleCity((short)otherIndex, -1);
                    // Score = (happy − unhappy) × 32 / distance. For example, 5 happy and 2
                    // unhappy at distance 8 give 96 / 8 = 12. The highest positive score wins, and
                    // ties keep the first town found.
                    short candidate = CentralProcessor.SignedQuotient((short)((this.CityTurn.Happy - this.CityTurn.Unhappy) << 5), (short)distance);
                    if (candidate > favor)
                    {
                        favor = candidate;
                        enemyIndex = otherIndex;
                    }
                }
                if (favor != 0)
                {
                    participantIndex = this.Owner.World.Towns[enemyIndex].ParticipantIndex;
                }
            }
            if (participantIndex != -1)
            {
                Revolt(townIndex, participantIndex, ownerIndex, horizontalLocation, verticalLocation);
            }
        }

        /// <summary>
        /// Plays the city-founding scene for townIndex: a title with the current year, then settler
        /// frames walking across a strip. Any key or mouse press ends it early.
        /// </summary>
        public void ExamineCity(short townIndex)
        {
            using var callFrame = this.Processor.Journal.Scope($"ExamineCity({townIndex})");
            if (this.Owner.Startup.AskForDisk(1, 0) != 0)
            {
                var pictures = new ushort[4];
                this.Owner.Helpers.HaltHueCycling();
                this.Owner.Startup.HideMouseCursor();
                this.Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileSettlersPicture, 0);
                for (int index = 0; index < 4; index++)
                {
                    // Loads four 47×15 settler frames stacked vertically at y = 1, 17, 33 and 49.
                    pictures[index] = this.Owner.VideoCard.ScreenToPicture(1, 1, (ushort)((index << 4) + 1), 47, 15);
                }
                this.Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileHillPictureThird, 0);
                this.Owner.Services.FloodBox(this.Screen.Box, 0, 0, 320, 200, 0);
                this.Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, GameTexts.FileHillPictureFourth, 1);
                this.Owner.VideoCard.RenderImage(this.Screen.BackScreenBox, 0, 0, 320, 200, this.Screen.Box, 0, 0);
                this.EmptyMessage()
                    .City(townIndex)
                    .Text(" founded: ");
                this.Owner.TurnHooks.FormatCurrentYear();
                this.Owner.Words.Append(".");
                this.DrawingBox.TypefaceIndex = 6;
                this.Owner.TextPainter.DrawCenteredTextToPrimaryScreen(this.Owner.Words.ToString(), 160, 4, 0);
                this.DrawingBox.TypefaceIndex = 1;
                // Copies the strip at rows 120–159 to rows 0–39 of the back screen as a clean
                // backdrop for the walking animation.
                this.Owner.VideoCard.RenderImage(this.Screen.BackScreenBox, 0, 120, 320, 40, this.Screen.BackScreenBox, 0, 0);
                this.Owner.TurnLogic.WaitForKey();
                // Each of the 40 steps moves the settlers one pixel right. It restores the
                // backdrop, draws the four figures, and copies the strip to the visible screen.
                for (short coord = 80; coord < 120; coord++)
                {
                    this.Owner.Services.RestoreTimer();
                    this.Owner.VideoCard.RenderImage(this.Screen.BackScreenBox, 0, 0, 320, 40, this.Screen.BackScreenBox, 0, 120);
                    for (short frame = 0; frame < 4; frame++)
                    {
                        // Figure k stands at x = 13k + coord, and its y offsets are 0, 10, 4 and
                        // 14 (10k masked to 4 bits). The frame index (k + coord) & 3 makes each
                        // figure step through the four frames.
                        this.Owner.Services.DrawPictureToScreen(this.Screen.BackScreenBox, (13 * frame) + coord, ((10 * frame) & 15) + 120, pictures[(frame + coord) & 3]);
                    }
                    this.Owner.VideoCard.RenderImage(this.Screen.BackScreenBox, 0, 120, 320, 40, this.Screen.Box, 0, 120);
                    // Busy-waits until the timer reaches 10 beats after the RestoreTimer call at
                    // the start of the step, which paces the animation.
                    do
                    {
                    }
                    while ((short)this.Owner.Timer.Beats < 10);
                    this.Owner.Startup.ReadMouseState();
                    if ((this.Owner.Runtime.KeyAvailable() != 0) || (this.Owner.MenuPointerState != 0))
                    {
                        break;
                    }
                }
                this.Owner.Helpers.ReleaseResource(pictures[0], 21402);
                this.Owner.Startup.AskForDisk(0, 1);
                if (this.Screen.VideoGraphicsMode != 0)
                {
                    this.Owner.Services.FillColors(10, 0, 0, 0);
                }
                this.Owner.Words.Clear();
                // With no key waiting, the scene continues into the city screen. A pending key
                // instead clears the screen and returns to the normal scenery.
                if (this.Owner.Runtime.KeyAvailable() == 0)
                {
                    this.Owner.CityScene.ShowCityScreen(townIndex, -3);
                }
                else
                {
                    this.Owner.Services.FloodBox(this.Screen.Box, 0, 0, 320, 200, 0);
                    this.Owner.TurnHooks.ShowCivilizationScenery();
                }
                this.Owner.Startup.ShowMouseCursor();
                this.Owner.TurnLogic.WaitForKey();
            }
        }

        /// <summary>
        /// Steals one technology from ownerIndex for the diplomat's participant. A human whose
        /// target was already robbed, or who declines the treaty-break prompt, returns with the
        /// unit kept. Computers fall back to sabotage instead.
        /// </summary>
        private void StealTechnology(short townIndex, short participantIndex, short troopIndex, short ownerIndex)
        {
            var personParticipantIndex = this.Owner.World.PersonParticipantIndex;
            var city = this.Owner.World.Towns[townIndex];
            if (participantIndex == personParticipantIndex)
            {
                if ((city.ConditionMarker & 32) != 0)
                {
                    return;
                }
                if (this.Owner.Combat.AffirmBreakTreaty(city.ParticipantIndex) == 65535)
                {
                    return;
                }
                // Once the human confirms, relation flag 2 toward the city owner is cleared before
                // the theft.
                this.Owner.Politics.ClearDiplomacyFlags(personParticipantIndex, city.ParticipantIndex, 2);
            }
            else if ((city.ConditionMarker & 32) != 0)
            {
                SabotageCity(townIndex, participantIndex, troopIndex);
                return;
            }
            this.Owner.Words.Clear();
            // Starts at a random technology and wraps modulo 72, so every index is checked once. A
            // start of 70, for example, checks 70, 71, 0, 1 and so on. The first technology the
            // owner knows and the thief lacks is taken, and participant 0 never gains one.
            ushort currentTech = (ushort)this.Owner.Runtime.Dice.DrawInteger(72);
            for (ushort offsetTech = 0; offsetTech < 72; offsetTech++)
            {
                short technology = (short)((currentTech + offsetTech) % 72);
                if ((participantIndex != 0) && (this.Owner.Advisors.PlayerKnowsTechnology(ownerIndex, technology) != 0) && (this.Owner.Advisors.PlayerKnowsTechnology(participantIndex, technology) == 0))
                {
                    this.Owner.Advisors.EarnTechnology(participantIndex, technology, ownerIndex);
                    this.Message(this.Tables.CivilizationPlural(participantIndex))
                        .Text(" steal\n")
                        .Text(GameTables.TechnologyText(technology))
                        .Text(".\n")
                        .Style(0)
                        .Dialog(80, 80);
                    // Marks the city as robbed, which greys Steal Technology on later visits and
                    // sends later computer diplomats to sabotage.
                    city.ConditionMarker |= 32;
                    break;
                }
            }
            // Words was cleared before the loop and only the success message writes into it. A
            // non-zero first character therefore means a theft happened, and the diplomat is
            // consumed.
            if (this.Owner.Words[0] != 0)
            {
                this.Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
                return;
            }
            // When nothing is left to take, a human's diplomat survives with a notice, while a
            // computer's diplomat turns to sabotage.
            if (participantIndex == personParticipantIndex)
            {
                this.Owner.TurnHooks.ShowDialog((ushort)GameTexts.TextNoNewTechnologyFound, 80, 80);
                return;
            }
            SabotageCity(townIndex, participantIndex, troopIndex);
        }

        /// <summary>
        /// Destroys either one city structure or the current production, reports it, and consumes
        /// the diplomat.
        /// </summary>
        private void SabotageCity(short townIndex, short participantIndex, short troopIndex)
        {
            var city = this.Owner.World.Towns[townIndex];
            uint counter = 0;
            bool selected = false;
            // Structure destruction is tried on a coin flip, or always when the city has no stored
            // materials to lose.
            if ((this.Owner.Runtime.Dice.DrawInteger(2) != 0) || (city.MaterialsTally == 0))
            {
                ushort structureIndex;
                do
                {
                    // Draws random structure indices 0–23, rejecting 0 and structures the city
                    // lacks, for at most 99 draws. If every draw fails, production is sabotaged
                    // instead.
                    structureIndex = (ushort)this.Owner.Runtime.Dice.DrawInteger(24);
                    counter++;
                }
                while ((counter < 99) && ((structureIndex == 0) || !city.HasStructureSignExtended(structureIndex)));
                if (counter < 99)
                {
                    ushort mask = (ushort)(~(ushort)(1 << (byte)structureIndex));
                    city.StructureMarkersLow &= mask;
                    city.StructureMarkersHigh = (ushort)(city.StructureMarkersHigh & (((mask & 32768) != 0) ? 65535 : 0));
                    this.Message(GameTables.BuildingText(structureIndex))
                        .Text(" destroyed\n");
                    selected = true;
                }
            }
            if (!selected)
            {
                city.MaterialsTally = 0;
                // Production codes -100, -101 and -102 are named directly. Other negative codes
                // name a building by the negated index, and non-negative codes name a unit.
                this.Message(city.PresentMakingIndex switch
                {
                    -100 => "Wealth",
                    -101 => "Research",
                    -102 => "Food",
                    < 0 => this.Processor.PullText(CentralProcessor.AsLinearAddress(this.Processor.SegmentData.Word, GameTables.BuildingRecordText(-city.PresentMakingIndex))), // Building
                    _ => this.Processor.PullText(CentralProcessor.AsLinearAddress(this.Processor.SegmentData.Word, GameTables.UnitText(city.PresentMakingIndex))), // Unit
                })
                    .Text(" production sabotaged\n");
            }
            // Both branches finish the same message with the city name, so a single dialog shows
            // the result.
            this.Owner.Words.Append("in ");
            this.Owner.Conquest.ObtainCityLabel(townIndex);
            this.Owner.Words.Append(".\n");
            this.Screen.DialogStyle = 0;
            this.Owner.TurnHooks.ShowDialog((ushort)47622, 80, 80);
            this.Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
        }

        /// <summary>
        /// Offers the player paying for the revolt a dialog to incite or subvert the city of
        /// ownerIndex. If the owner's nearest city lies at distance 0, the mission ends with no
        /// effect.
        /// </summary>
        private void InciteRevolt(short townIndex, short participantIndex, short troopIndex, short ownerIndex)
        {
            var city = this.Owner.World.Towns[townIndex];
            var distance = this.Owner.Politics.FindNearestCityOfPlayer(ownerIndex, city.Place.X, city.Place.Y);
            if (distance == 0) // Nearest of Owner's cities at zero distance
            {
                return;
            }
            // Price = (owner gold + 1000) / (distance + 3) × city size. For example, 500 gold at
            // distance 7 with size 4 gives 150 × 4 = 600. That is halved to 300 when city bit 1 is
            // set.
            short price = (short)(CentralProcessor.SignedQuotient((short)((ushort)this.Owner.World.Participants[ownerIndex].Gold + 1000), (short)(distance + 3)) * city.TrueExtent);
            if ((city.ConditionMarker & 1) != 0)
            {
                price = CentralProcessor.SignedQuotient(price, 2);
            }
            this.Message("Dissidents in ")
                .City(townIndex)
                .Text("\nwill revolt for $")
                .Number(price)
                .Text(".\n");
            // The answer lines appear only if the buyer can pay. Subverting costs double and also
            // needs relation bit 2 toward the owner.
            if (price <= this.Owner.World.Participants[participantIndex].Gold)
            {
                this.Owner.Words.Append(" Forget it.\n Incite revolt\n");
                if ((short)(price << 1) <= this.Owner.World.Participants[participantIndex].Gold && ((this.Owner.World.Participants[participantIndex].Relations[ownerIndex] & 2) != 0))
                {
                    this.Owner.Words.Append(" Subvert city ($x2)\n");
                }
            }
            this.Screen.DialogStyle = 0;
            short choice = (short)this.Owner.TurnHooks.ShowDialog((ushort)47622, 100, 80);
            // Choices below 1, including Forget it, leave gold and the diplomat untouched.
            if (choice < 1)
            {
                return;
            }
            // Only a plain incite (choice 1) breaks a treaty: it clears the owner's flag 2 and
            // starts a vendetta of strength 12.
            if ((choice == 1) && ((this.Owner.World.Participants[ownerIndex].Relations[participantIndex] & 2) != 0))
            {
                this.Owner.Politics.ClearDiplomacyFlags(ownerIndex, participantIndex, 2);
                DiplomacyRules.BeginVendetta(this.Owner.World.Participants, ownerIndex, participantIndex, 12);
            }
            // Multiplying by the choice charges the price once for inciting and twice for
            // subverting.
            this.Owner.World.Participants[participantIndex].Gold -= (short)(price * choice);
            ComputeInciteCost(townIndex, participantIndex);
            this.Owner.MapOperations.RepaintMapTile(city.Place.X, city.Place.Y);
            this.Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
            this.Owner.TurnHooks.DrawStatusBar();
        }

        /// <summary>
        /// Shows the desertion offer to firstParticipantIndex and, if it is accepted, moves the
        /// unit over. The computer accepts without a dialog, since BuyUnit has already checked its
        /// gold.
        /// </summary>
        private void OfferBribe(short participantIndex, short troopIndex, short firstParticipantIndex, short price)
        {
            var personParticipantIndex = this.Owner.World.PersonParticipantIndex;
            var memory = new UnitMemory(this.Processor);
            ushort troopRecord = (ushort)(memory.TroopKind(participantIndex, (int)troopIndex) * 34 + 0x112A);
            this.Message(this.Tables.CivilizationName(participantIndex))
                .Text(" ")
                .Text(troopRecord)
                .Text("\nwill desert for ")
                .Number(price)
                .Text("$.\nTreasury: ")
                .Number(this.Owner.World.Participants[firstParticipantIndex].Gold)
                .Text("$\n");
            // Pay is only listed when the treasury covers the price. Without it, a human cannot
            // return 1, so the function exits.
            if (price <= this.Owner.World.Participants[firstParticipantIndex].Gold)
            {
                this.Owner.Words.Append(" Forget it.\n Pay\n");
            }
            if ((firstParticipantIndex == personParticipantIndex) && (this.Owner.TurnHooks.ShowDialog((ushort)47622, 100, 80) != 1))
            {
                return;
            }
            if (participantIndex == personParticipantIndex)
            {
                this.Owner.MapOperations.FocusMapView(participantIndex, memory.PullSigned(participantIndex, troopIndex, 1) - this.Viewport.MiddleColumn - 1, memory.PullSigned(participantIndex, troopIndex, 2) - this.Viewport.MiddleRow);
                this.Message(this.Tables.CivilizationName(participantIndex))
                    .Text(" ")
                    .Text(troopRecord)
                    .Text(" unit\nbribed by ")
                    .Text(this.Tables.CivilizationPlural(firstParticipantIndex))
                    .Text("!\n")
                    .Style(0)
                    .Dialog(80, 40);
            }
            // The kind is read before DestroyUnit so the replacement can be the same kind of unit.
            short kindIndex = memory.TroopKind(participantIndex, (int)troopIndex);
            this.Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
            this.Owner.World.Participants[participantIndex].LiveTroops[kindIndex]--;
            // Recreates the unit for the buyer at the same cell. If creation fails, the unit is
            // gone but the price is still charged.
            ushort createdTroop = this.Owner.UnitOperations.CreateUnit(firstParticipantIndex, kindIndex, memory.PullSigned(participantIndex, troopIndex, 1), memory.PullSigned(participantIndex, troopIndex, 2));
            if (createdTroop != 65535)
            {
                this.Owner.World.Participants[firstParticipantIndex].LiveTroops[kindIndex]++;
                // Byte 9 of the new unit gets the former owner's bit.
                memory.Assign(firstParticipantIndex, (int)createdTroop, 9, (byte)(memory.Pull(firstParticipantIndex, (int)createdTroop, 9) | (1 << participantIndex)));
            }
            this.Owner.World.Participants[firstParticipantIndex].Gold -= price;
            if (participantIndex == personParticipantIndex)
            {
                this.Owner.MapOperations.RepaintMapTile(memory.PullSigned(participantIndex, troopIndex, 1), memory.PullSigned(participantIndex, troopIndex, 2));
                this.Owner.TurnHooks.DrawStatusBar();
                this.Owner.TextPainter.WaitForTime(30);
            }
        }

        /// <summary>
        /// Transfers townIndex, and the enemy units standing on it or next to it, from ownerIndex
        /// to participantIndex.
        /// </summary>
        private void Revolt(short townIndex, short participantIndex, short ownerIndex, short horizontalLocation, short verticalLocation)
        {
            var city = this.Owner.World.Towns[townIndex];
            sbyte sightBit = (sbyte)(byte)(1 << (byte)participantIndex);
            this.Processor.SegmentExtra.Word = (ushort)0x3772;
            ChartSightGrid sights;
            ushort horizontalIndex;
            ushort verticalIndex;
            sights = this.Owner.World.ChartSight;
            horizontalIndex = (ushort)horizontalLocation;
            verticalIndex = (ushort)verticalLocation;
            // Reveals the city cell and the 20 cells listed in TownDeltas to the new owner by
            // setting its bit in the sight grid.
            sights[horizontalIndex, verticalIndex] = (sbyte)(sights[horizontalIndex, verticalIndex] | sightBit);
            for (int offsetIndex = 0; offsetIndex < 20; offsetIndex++)
            {
                sights = this.Owner.World.ChartSight;
                horizontalIndex = (ushort)(this.Owner.TownDeltas[offsetIndex].X + horizontalLocation);
                verticalIndex = (ushort)(this.Owner.TownDeltas[offsetIndex].Y + verticalLocation);
                sights[horizontalIndex, verticalIndex] = (sbyte)(sights[horizontalIndex, verticalIndex] | sightBit);
            }
            short personParticipantIndex = this.Owner.World.PersonParticipantIndex;
            ushort[] personRelations = this.Owner.World.Participants[personParticipantIndex].Relations;
            // The event is announced when the human owns either side or has an embassy (bit 64)
            // with either. The map is centred only if the human can see the city.
            if ((ownerIndex == personParticipantIndex) || (participantIndex == personParticipantIndex) || ((personRelations[ownerIndex] & 64) != 0) || ((personRelations[participantIndex] & 64) != 0))
            {
                if ((this.Owner.World.ChartSight[city.Place.X, city.Place.Y] & (1 << (byte)personParticipantIndex)) != 0)
                {
                    this.Owner.MapOperations.FocusMapView(personParticipantIndex, city.Place.X - this.Viewport.MiddleColumn - 1, city.Place.Y - this.Viewport.MiddleRow + 1);
                }
                this.Message(this.Tables.CivilizationPlural(ownerIndex))
                    .Text(participantIndex == 0 ? (ushort)21282 : (ushort)21308)
                    .City(townIndex);
                if (participantIndex == 0)
                {
                    this.Owner.Words.Append((ushort)21356);
                }
                else
                {
                    this.Owner.Words.Append(".\n");
                    this.Owner.Words.Append(this.Tables.CivilizationName(participantIndex));
                    this.Owner.Words.Append((ushort)21333);
                }
                this.Owner.TurnHooks.ShowDialog((ushort)47622, 100, 32);
            }
            var sentUnitMemory = new UnitMemory(this.Processor);
            // Checks all 128 unit slots of the old owner. A live unit (byte 3 not 255) converts
            // when it stands on the city, or on an adjacent cell that lacks improvement bit 0.
            for (short sentUnitIndex = 0; sentUnitIndex < 128; sentUnitIndex++)
            {
                int distance = this.Owner.Helpers.ObtainDistance(horizontalLocation, sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 1), verticalLocation, sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 2));
                if ((sentUnitMemory.Pull(ownerIndex, sentUnitIndex, 3) != 255) && ((short)distance <= 1) && ((distance == 0) || ((this.Owner.MapOperations.ObtainTileImprovements(sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 1), sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 2)) & 1) == 0)))
                {
                    sbyte kindIndex = sentUnitMemory.TroopKind(ownerIndex, sentUnitIndex);
                    this.Owner.UnitOperations.DestroyUnit(ownerIndex, sentUnitIndex);
                    this.Owner.MapOperations.MapAssignCityOwner(participantIndex, sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 1), sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 2));
                    this.Owner.MapOperations.TagTileOwned(sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 1), sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 2));
                    ushort createdTroop = this.Owner.UnitOperations.CreateUnit(participantIndex, kindIndex, sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 1), sentUnitMemory.PullSigned(ownerIndex, sentUnitIndex, 2));
                    if (createdTroop != 65535)
                    {
                        // Converted units record the old owner's bit in byte 9 and store the town
                        // in byte 11.
                        sentUnitMemory.Assign(participantIndex, (int)createdTroop, 9, (byte)(sentUnitMemory.Pull(participantIndex, (int)createdTroop, 9) | (byte)(1 << ownerIndex)));
                        sentUnitMemory.Assign(participantIndex, (int)createdTroop, 11, (byte)townIndex);
                    }
                }
            }
            // The preference flags are saved so bits 3 and 15 can be masked off (32759) while the
            // city is seized without the conquest animation. Both values are then restored.
            short selection = this.Owner.World.SessionPreferenceMarkers;
            this.Turn.NoConquestAnimation = 1;
            if (this.Files.FirstMissingDisk <= 1)
                this.Owner.World.SessionPreferenceMarkers = (short)(this.Owner.World.SessionPreferenceMarkers & 32759);
            this.Owner.Conquest.SeizeCity(participantIndex, townIndex, 1);
            this.Turn.NoConquestAnimation = 0;
            this.Owner.World.SessionPreferenceMarkers = selection;
            // The city cell is assigned to the new owner again after SeizeCity returns.
            this.Owner.MapOperations.MapAssignCityOwner(participantIndex, city.Place.X, city.Place.Y);
        }

    }
}
