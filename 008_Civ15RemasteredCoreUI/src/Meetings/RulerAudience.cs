/*
 * Runs a diplomatic audience between the human player and one computer leader. LaunchAudience
 * first weighs landmass forces, index-25 troops and third realms into the private audience fields
 * (danger, tribute, hostility, demand level, common enemy), then walks a fixed chain of dialogs
 * whose conditions read and rewrite those fields. WelcomeEmissary guards each dialog step: its
 * first call per audience may ask whether to receive the emissary and builds the portrait screen,
 * and every later call only returns King.Answer, where 0xFFFF means the emissary was turned away.
 * The portrait side (ShowKingScreen, LoadKingScenery, ChoreographKingSpeaking, AdvanceKingGesture,
 * ChoreographKingLikeness) cuts picture pieces into global word tables and redraws eyes, mouth and
 * advisors from the shared King state. ShowKingDialog saves and restores the lower screen strip
 * around each menu.
 */
using Civ_1_5_Remastered.Core.Shared;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.GameModel;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;
using Civ_1_5_Remastered.Foundation.Support;

namespace Civ_1_5_Remastered.Core.UI.Meetings;

/// <summary>
/// RulerAudience: the audience in which the leader of another civilization
/// meets the human player -- greetings, technology trades, tribute demands,
/// threats and peace talks.
/// </summary>
public class RulerAudience : GameComponent, IRulerAudience
{
    /// <summary>
    /// Unit records of the computer players, read by LogAudience through Exists and PullSigned;
    /// fields 1 and 2 of a slot are passed as the position for the nearest-city lookup.
    /// </summary>
    private readonly UnitMemory troops;
    /// <summary>
    /// Set to 1 by WeighNuclearWeapons when its threat test passes and audienceEnvyEase is below 2;
    /// WeighEnemies keeps hostility only while this is set and audienceEnvyEase is 0.
    /// </summary>
    private ushort audienceNuclearThreat;
    /// <summary>
    /// Result of DiplomacyRules.EnvyEase for the pair; 1 or more lets WeighEnemies drop hostility
    /// despite a nuclear threat, and 2 or more cancels the threat in WeighNuclearWeapons.
    /// </summary>
    private ushort audienceEnvyEase;
    /// <summary>
    /// Gold the leader asks for: summed as signed differences in WeighContinents, scaled by
    /// WeighNuclearWeapons to a multiple of 50 from 0 to 1000, and set to 999 (0x03E7) once
    /// DemandTribute or DemandTechnology has put its demand, which later steps test as a marker.
    /// </summary>
    private ushort audienceTribute;
    /// <summary>
    /// Demand level: starts at 1; 0 suppresses AskForAlliance and DemandTechnology and changes
    /// WelcomeFriendship's text; 2, set whenever hostility survives WeighNuclearWeapons, is
    /// required by DemandTribute.
    /// </summary>
    private ushort audienceDemand;
    /// <summary>
    /// Highest-numbered technology the leader knows and the human lacks, or 0xFFFF for none;
    /// recomputed on each pass of ExchangeTechnologies.
    /// </summary>
    private ushort audienceWantedTechnology;
    /// <summary>
    /// Technology the human knows and the leader lacks with the largest non-negative worth to the
    /// leader (later index wins ties), or 0xFFFF; DemandTechnology asks for it.
    /// </summary>
    private ushort audienceOfferedTechnology;
    /// <summary>
    /// Copy of audienceHostile taken at the start of WeighEnemies, before that method can soften
    /// it; DemandGoldUnderPeace uses it to choose defiance over indifference.
    /// </summary>
    private ushort audienceWasHostile;
    private ushort audienceHostile;
    /// <summary>
    /// Raised by WeighEnemies when bit 0x0002 is already set but hostility had to be withdrawn; if
    /// nothing appeased the leader, LaunchAudience may then put bit 0x100 on the leader's relation.
    /// </summary>
    private ushort audiencePeaceBroken;
    /// <summary>
    /// Exposure of the leader: summed from landmasses where the human's guard beats the leader's
    /// assault, or forced to 0 or 4 by index-25 troops; any nonzero value clears hostility and
    /// demands, and it sizes the gold offered for peace.
    /// </summary>
    private ushort audienceDanger;
    /// <summary>
    /// A third realm with bit 0x0001 set and 0x0002 clear on the leader's side while the human
    /// holds bit 0x0002 toward it; 0xFFFF when none, which makes AskForAlliance return at once.
    /// </summary>
    private ushort audienceCommonEnemy;
    /// <summary>
    /// Round stamp: loaded from the leader's TouchParticipantTimeLeft at launch and set to
    /// RoundTally when a peace offer is accepted; NegotiateUnderPeace disables its third line
    /// within 16 rounds of it, and 0xFFFE quarters the tribute unless bit 0x08 doubles it.
    /// </summary>
    private ushort audienceLastAudience;
    /// <summary>
    /// Set when the human pays reparations, tribute or a technology, or when LogAudience runs; it
    /// blocks the broken-peace penalty at the end of LaunchAudience.
    /// </summary>
    private ushort audienceAppeased;

    public RulerAudience(IGameEngine owner) : base(owner)
    {
        this.troops = new UnitMemory(owner.Processor);
    }

    /// <summary>
    /// Read-only view of audienceHostile used by the dialog conditions; the weighing methods and
    /// accepted dialogs write the field directly.
    /// </summary>
    private ushort HostileValue => audienceHostile;

    /// <summary>The human player's record.</summary>
    private Player Person => Owner.World.Participants[Owner.World.PersonParticipantIndex];

    /// <summary>LaunchAudience -- runs an audience with the leader of another civilization.</summary>
    public void LaunchAudience(short participantIndex, int horizontalLocation, int verticalLocation, ushort occasion)
    {
        using var _ = Processor.Journal.Scope($"LaunchAudience({participantIndex}, {horizontalLocation}, {verticalLocation}, {occasion})");
        // The tile at the given location is updated and repainted before any audience screen
        // appears.
        Owner.MapOperations.KeepKnownTileImprovements(horizontalLocation, verticalLocation);
        Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
        // The leader's previous touch round is saved before occasion 0 overwrites it; the 0xFFFE
        // case and the 16-round menu test both read this saved value.
        this.audienceLastAudience = (ushort)Leader(participantIndex).TouchParticipantTimeLeft;
        NameEmpress(participantIndex);
        if (occasion == 0)
        {
            Leader(participantIndex).TouchParticipantTimeLeft = Owner.World.RoundTally;
        }
        King.EmissaryAudience = 0;
        this.audienceHostile = 0;
        // King.Answer doubles as the emissary answer: with occasion 0 the first WelcomeEmissary
        // call asks the player, any other value skips the question, and 0xFFFF also skips the
        // portrait and makes every later step return at once.
        King.Answer = occasion;
        // Per-audience state is reset here; audienceWasHostile, audiencePeaceBroken and
        // audienceCommonEnemy are rewritten by WeighEnemies and the technology fields by
        // ExchangeTechnologies.
        this.audienceDanger = 0;
        this.audienceTribute = 0;
        this.audienceDemand = 1;
        King.AudienceWelcomed = 0;
        this.audienceAppeased = 0;
        // Order matters: reparations can change the relation bits before the weighing passes read
        // them, and those passes build the danger, tribute and hostility that ExchangeTechnologies
        // and every later dialog test.
        OfferReparations(participantIndex, horizontalLocation, verticalLocation);
        WeighContinents(participantIndex);
        WeighNuclearWeapons(participantIndex);
        WeighEnemies(participantIndex);
        // ExchangeTechnologies returns false only when audienceHostile is 0, occasion is 0, bit
        // 0x0002 is set and danger exceeds 2; then every negotiation step below is skipped.
        if (ExchangeTechnologies(participantIndex, horizontalLocation, verticalLocation, occasion))
        {
            // With bit 0x01 of DiagonalMarkers clear the weighed result is overridden: the leader
            // is hostile with demand level 0, so AskForAlliance, DemandTribute and
            // DemandTechnology all return at once while Threaten may still fire.
            if ((Owner.World.DiagonalMarkers & 0x01) == 0)
            {
                this.audienceHostile = 1;
                this.audienceDemand = 0;
                this.audienceDanger = 0;
                this.audiencePeaceBroken = 0;
            }
            AskForAlliance(participantIndex, horizontalLocation, verticalLocation);
            DemandTribute(participantIndex, horizontalLocation, verticalLocation);
            DemandTechnology(participantIndex, horizontalLocation, verticalLocation);
            Threaten(participantIndex, horizontalLocation, verticalLocation, occasion);
            // OfferTreaty is only reached once hostility has been withdrawn; it returns false
            // after the human turns down the treaty unless the Senate intervenes, even when a
            // later peace offer was accepted, and DeclareWar then re-tests bit 0x0002 itself.
            if (HostileValue == 0
                && !OfferTreaty(participantIndex, horizontalLocation, verticalLocation, occasion))
            {
                DeclareWar(participantIndex);
            }
            // The titles are put back before the friendship greeting, which prints the human's
            // government title from the same table.
            NameEmpressBack(participantIndex);
            // AudienceWelcomed is 0 during the friendship greeting and 1 afterwards;
            // AdvanceKingGesture reads it when patching the eye and mouth step tables.
            King.AudienceWelcomed = 0;
            WelcomeFriendship(participantIndex, horizontalLocation, verticalLocation);
            King.AudienceWelcomed = 1;
            // The peace negotiation menu opens only with bit 0x0002 set and a received emissary;
            // this WelcomeEmissary call asks only if no earlier step did.
            if ((Relation(participantIndex) & 0x0002) != 0
                && WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) != 0xFFFF)
            {
                NegotiateUnderPeace(participantIndex);
            }
            // A peace withdrawn in WeighEnemies that nothing bought off puts bit 0x100 on the
            // leader's relation toward the human when WouldBreakPeace agrees.
            if (this.audiencePeaceBroken != 0 && this.audienceAppeased == 0
                && WouldBreakPeace(participantIndex))
            {
                Owner.World.Participants[participantIndex].Relations[Owner.World.PersonParticipantIndex] |= 0x100;
            }
            // Bit 0x20 is cleared in both directions at the end of every audience that got this
            // far; ExchangeTechnologies stops trading early while it is set on the leader's side.
            Owner.World.Participants[participantIndex].Relations[Owner.World.PersonParticipantIndex] &= 0xFFDF;
            Owner.World.Participants[Owner.World.PersonParticipantIndex].Relations[participantIndex] &= 0xFFDF;
            AdviseAboutLeader(participantIndex);
        }
        // FinishAudience is skipped when the emissary was turned away; the closing resets below
        // run in both cases.
        if (King.Answer != 0xFFFF)
        {
            FinishAudience();
        }
        // Restored again because the branch above may not have run; a second restore writes the
        // same saved values.
        NameEmpressBack(participantIndex);
        King.EmissaryAudience = 0;
        // Answer and Mood are left at 0xFFFF between audiences; the next LaunchAudience replaces
        // Answer with its occasion.
        King.Answer = 0xFFFF;
        King.Mood = 0xFFFF;
    }

    /// <summary>FinishAudience -- ends the audience and returns play to the map.</summary>
    public void FinishAudience()
    {
        using var _ = Processor.Journal.Scope("FinishAudience()");
        // The portrait memory is freed before the main screen is repainted, and typeface 1
        // replaces the leader's typeface chosen in ReceiveEmissary.
        ReleaseKingResources();
        DrawingBox.TypefaceIndex = 1;
        Owner.TurnHooks.RepaintMainScreen();
        King.Mood = 0xFFFF;
        // Answer 0 is copied into EmissaryAudience, clearing both.
        King.Answer = 0;
        King.EmissaryAudience = King.Answer;
    }

    /// <summary>WelcomeEmissary -- receives the leader's emissary once per audience.</summary>
    public ushort WelcomeEmissary(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        using var _ = Processor.Journal.Scope($"WelcomeEmissary({participantIndex}, {horizontalLocation}, {verticalLocation})");
        // EmissaryAudience limits the question and the portrait screen to once per audience; every
        // later call returns the stored answer unchanged, so each dialog step can use this as its
        // guard.
        if (King.EmissaryAudience == 0)
        {
            King.EmissaryAudience = 1;
            if (King.Answer == 0)
            {
                AskToReceiveEmissary(participantIndex, horizontalLocation, verticalLocation);
            }
            if (King.Answer != 0xFFFF)
            {
                ReceiveEmissary(participantIndex);
            }
        }
        return King.Answer;
    }

    /// <summary>
    /// ObtainKingSalutation -- the greeting line with the leader's title and name.
    /// </summary>
    public void ObtainKingSalutation(short participantIndex)
    {
        using var _ = Processor.Journal.Scope($"ObtainKingSalutation({participantIndex})");
        // Word index of the leader's name, two entries per participant, read through
        // PullGlobalWord in each greeting variant.
        ushort wordIndex = (ushort)((participantIndex << 1) + 6562);
        // The opening words differ when bit 0x08 is set on the leader's relation toward the human.
        if ((Owner.World.Participants[participantIndex].Relations[Owner.World.PersonParticipantIndex] & 0x08) != 0)
        {
            Owner.Words.Set((ushort)14769);
        }
        else
        {
            Owner.Words.Set((ushort)14824);
        }
        ushort Regime() => Tables.GovernmentTitle(Owner.World.Participants[participantIndex].RegimeKind);
        // One of four openings at random, the switch covering 0 to 3; each variant ends with a
        // space so "of the" follows directly.
        switch (Owner.Runtime.Dice.DrawInteger(4))
        {
            case 0:
                Owner.Words.Append("the most exalted\n"); Owner.Words.Append(Regime()); Owner.Words.Append(": "); Owner.Words.Append(Processor.PullGlobalWord(wordIndex));
                Owner.Words.Append(" ");
                break;
            case 1:
                Owner.Words.Append(Processor.PullGlobalWord(wordIndex)); Owner.Words.Append(", ruler\nand "); Owner.Words.Append(Regime());
                Owner.Words.Append(" ");
                break;
            case 2:
                Owner.Words.Append("our most wise\n"); Owner.Words.Append(Regime()); Owner.Words.Append(": "); Owner.Words.Append(Processor.PullGlobalWord(wordIndex));
                Owner.Words.Append(" ");
                break;
            case 3:
                Owner.Words.Append("he who makes mortals\ntremble: "); Owner.Words.Append(Processor.PullGlobalWord(wordIndex));
                Owner.Words.Append(" ");
                break;
        }
        Owner.Words.Append("of the "); Owner.Words.Append(Tables.CivilizationPlural(participantIndex)); Owner.Words.Append("...\n");
        // A nonzero troop count at index 25 adds the nuclear warning line.
        if (Owner.World.Participants[participantIndex].LiveTroops[25] != 0)
        {
            Owner.Words.Append("Our words are backed\nwith NUCLEAR WEAPONS!\n");
        }
    }

    /// <summary>LogAudience -- records peace with the leader.</summary>
    public void LogAudience(short participantIndex)
    {
        using var _ = Processor.Journal.Scope($"LogAudience({participantIndex})");
        // Assigns bit 0x0002 for the pair and marks the audience appeased, which blocks the
        // broken-peace penalty in LaunchAudience.
        Owner.Politics.AssignDiplomacyFlags(Owner.World.PersonParticipantIndex, participantIndex, 0x0002);
        this.audienceAppeased = 1;
        // The leader's touch round is pushed 16 rounds past the current one.
        Owner.World.Participants[participantIndex].TouchParticipantTimeLeft = (short)(Owner.World.RoundTally + 16);
        // At HardnessTier 0 only, each existing one of the leader's 128 unit slots is checked: if
        // the city nearest its stored position belongs to the human and Search.FoundDistance after
        // that lookup is 2 or less, the unit is destroyed.
        if (Owner.World.HardnessTier == 0)
        {
            for (short x = 0; x < 128; x++)
            {
                if (this.troops.Exists(participantIndex, x))
                {
                    ushort t = Owner.Helpers.FindNearestCity(this.troops.PullSigned(participantIndex, x, 1), this.troops.PullSigned(participantIndex, x, 2));
                    if (Owner.World.Towns[t].ParticipantIndex == Owner.World.PersonParticipantIndex
                        && (short)Search.FoundDistance <= 2)
                    {
                        Owner.UnitOperations.DestroyUnit(participantIndex, x);
                    }
                }
            }
        }
    }

    private static ushort TechnologyName(ushort scienceIndex) => GameTables.TechnologyText(scienceIndex);

    private Player Leader(int participantIndex) => Owner.World.Participants[participantIndex];

    private ushort Relation(short participantIndex) => Leader(participantIndex).Relations[Owner.World.PersonParticipantIndex];

    /// <summary>
    /// Passes DiplomacyRules.WeighBreakingPeace the pair's peace units, both martial mights and
    /// whether bit 0x08 is set; any non-negative result counts as breaking the peace.
    /// </summary>
    private bool WouldBreakPeace(short participantIndex)
    {
        short person = Owner.World.PersonParticipantIndex;
        var leader = Leader(participantIndex);
        return DiplomacyRules.WeighBreakingPeace(DiplomacyRules.PeaceUnits(Owner.World.Participants, participantIndex, person),
                                                 leader.MartialMight, Person.MartialMight,
                                                 (Relation(participantIndex) & 0x08) != 0) >= 0;
    }

    /// <summary>NameEmpress -- for the leader with portrait 14 the titles read Empress.</summary>
    private void NameEmpress(short participantIndex)
    {
        // Titles 2 and 4 are overwritten for portrait 14 only; NameEmpressBack restores the Turn
        // saved titles, so each path through LaunchAudience pairs the two calls.
        if (Leader(participantIndex).ChiefVisuals == 14)
        {
            Owner.Names.Set(Tables.GovernmentTitleAt(2), "Empress");
            Owner.Names.Set(Tables.GovernmentTitleAt(4), "Empress");
        }
    }

    /// <summary>NameEmpressBack -- on return the saved titles are restored.</summary>
    private void NameEmpressBack(short participantIndex)
    {
        if (Leader(participantIndex).ChiefVisuals == 14)
        {
            Owner.Names.Set(Tables.GovernmentTitleAt(2), Turn.SavedGovernmentTitleMonarchy);
            Owner.Names.Set(Tables.GovernmentTitleAt(4), Turn.SavedGovernmentTitleCommunism);
        }
    }

    private ushort CivilizationNameAddress(short participantIndex) => Tables.CivilizationName(participantIndex);

    /// <summary>ExchangeTechnologies -- the human and the leader offer each
    /// other technologies until a give-and-take is refused.</summary>
    private bool ExchangeTechnologies(short participantIndex, int horizontalLocation, int verticalLocation, ushort occasion)
    {
        short person = Owner.World.PersonParticipantIndex;
        // Each pass rescans all 72 technologies, because the exchange at the bottom of the loop
        // changes who knows what.
        while (true)
        {
            this.audienceOfferedTechnology = 0xFFFF;
            this.audienceWantedTechnology = 0xFFFF;
            short best = 0, leaderKnows = 0, personKnows = 0;
            // Wanted ends as the highest index the leader knows and the human lacks; offered keeps
            // the largest worth to the leader, with >= letting a later index win ties and best
            // starting at 0 leaving negative worths out.
            for (short t = 0; t < 72; t++)
            {
                if (Owner.Advisors.PlayerKnowsTechnology(person, t) != 0) personKnows++;
                if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, t) != 0) leaderKnows++;
                if (Owner.Advisors.PlayerKnowsTechnology(person, t) == 0
                    && Owner.Advisors.PlayerKnowsTechnology(participantIndex, t) != 0)
                {
                    this.audienceWantedTechnology = (ushort)t;
                }
                if (Owner.Advisors.PlayerKnowsTechnology(person, t) != 0
                    && Owner.Advisors.PlayerKnowsTechnology(participantIndex, t) == 0
                    && (short)Owner.Advisors.ObtainTechnologyInformation(participantIndex, (ushort)t) >= best)
                {
                    this.audienceOfferedTechnology = (ushort)t;
                    best = (short)Owner.Advisors.ObtainTechnologyInformation(participantIndex, (ushort)t);
                }
            }
            // With bit 0x20 set or the leader hostile, no trade is offered once the leader knows
            // more than six technologies.
            if (((Relation(participantIndex) & 0x20) != 0 || HostileValue != 0) && leaderKnows > 6)
            {
                break;
            }
            // Trading also stops when the human knows fewer technologies than the leader, nothing
            // is there to take, or the emissary is refused; unless OfferReparations already asked,
            // this call asks the question and loads the portrait.
            if (personKnows < leaderKnows || this.audienceWantedTechnology == 0xFFFF
                || WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) == 0xFFFF)
            {
                break;
            }
            King.Mood = 1;
            Owner.Words.Clear();
            Owner.Codes.Set(3, TechnologyName(this.audienceWantedTechnology));
            Owner.BlockText.ShowTextDialog(GameTexts.TopicExchange);
            King.Speaking = 12;
            // Only menu answer 1 goes ahead with the exchange; any other answer leaves the loop.
            if (ShowKingDialog(47622, 20, 139) != 1)
            {
                break;
            }
            Owner.Startup.HideMouseCursor();
            // The whole 320x200 screen is saved to the back screen before the technology choices
            // and copied back at the bottom of the loop.
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            Owner.Startup.ShowMouseCursor();
            King.Mood = 0xFFFF;
            // ChooseTechnologyToTake runs once in each argument order, with the no-pictures flag
            // set again before each call and the screen style restored after each.
            Turn.CivilopediaWithoutPictures = 1;
            Owner.Conquest.ChooseTechnologyToTake(participantIndex, person);
            RestoreScreenStyle();
            Turn.CivilopediaWithoutPictures = 1;
            Owner.Conquest.ChooseTechnologyToTake(person, participantIndex);
            Owner.Helpers.HaltHueCycling();
            RestoreScreenStyle();
            // A completed exchange withdraws hostility for the rest of the audience.
            this.audienceHostile = 0;
            King.Mood = 1;
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
        }
        // Example: not hostile, occasion 0, bit 0x0002 set and danger 3 gives false; the same with
        // danger 2 gives true.
        return HostileValue != 0 || occasion != 0
            || (Relation(participantIndex) & 0x0002) != 2 || (short)this.audienceDanger <= 2;
    }

    /// <summary>OfferReparations -- if there is VENDETTA the player may pay reparations.</summary>
    private void OfferReparations(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        short person = Owner.World.PersonParticipantIndex;
        ushort how = Relation(participantIndex);
        // Runs only with bit 0x08 set and a received emissary; in that case this is the audience's
        // first WelcomeEmissary call.
        if ((how & 0x08) == 0 || WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) == 0xFFFF)
        {
            return;
        }
        // The grudge units give both the turns shown (four per unit) and the gold price; the other
        // price halves it after rounding down to whole hundreds, so 250 gold gives 250 / 100 * 50
        // = 100.
        int vendetta = DiplomacyRules.GrudgeUnits(how);
        short reparations = (short)DiplomacyRules.ComputeReparations(vendetta, Owner.World.HardnessTier);
        short given = (short)(reparations / 100 * 50);
        short want = -1, best = -1;
        // Want is the technology the human knows and the leader lacks with the largest worth, ties
        // to the later index; best starts at -1, so a worth of -1 or more qualifies.
        for (short t = 0; t < 72; t++)
        {
            if (Owner.Advisors.PlayerKnowsTechnology(person, t) != 0
                && Owner.Advisors.PlayerKnowsTechnology(participantIndex, t) == 0)
            {
                short worth = (short)Owner.Advisors.ObtainTechnologyInformation(participantIndex, (ushort)t);
                if (worth >= best)
                {
                    want = t;
                    best = worth;
                }
            }
        }

        Message("Your treachery is not forgotten!\nOur VENDETTA lasts ").Number(vendetta * 4)
             .Text(" more turns.\nPay reparations and we forget.\n We owe you nothing.\n Pay ")
             .Number(reparations).Text(" gold.\n");
        ushort cantPay1 = 0;
        if (Person.Gold < reparations)
        {
            cantPay1 = 0x0002;
        }
        if (want >= 0)
        {
            Owner.Words.Append(" Give "); Owner.Words.Append(TechnologyName((ushort)want));
            EmptyMessageAppend(" and ", given, " gold.\n");
            if (Person.Gold < given)
            {
                cantPay1 |= 0x0004;
            }
        }
        Menu.DisabledLines = cantPay1;
        King.AudienceWelcomed = 0;
        King.Mood = 2;
        King.Speaking = 12;
        Owner.Services.PerformSound(33, 0);
        ushort answer = ShowKingDialog(47622, 20, 139);
        // Gold is checked again at payment; any other answer, refusal included, returns with the
        // vendetta unchanged.
        if (answer == 1 && Person.Gold >= reparations)
        {
            Person.Gold -= reparations;
            Leader(participantIndex).Gold += reparations;
        }
        else if (answer == 2 && want >= 0 && Person.Gold >= given)
        {
            Person.Gold -= given;
            Leader(participantIndex).Gold += given;
            Owner.Advisors.EarnTechnology(participantIndex, want, person);
        }
        else
        {
            return;
        }
        // After either payment the vendetta ends, bits 0x100 and 0x200 are cleared on the leader's
        // relation, and the audience counts as appeased.
        DiplomacyRules.EndVendetta(Owner.World.Participants, participantIndex, person);
        Leader(participantIndex).Relations[person] &= 0xFCFF;
        this.audienceAppeased = 1;
        King.Mood = 1;
        King.Speaking = 4;
        Owner.Words.Set("Very well. The past is buried.\nLet there be trust between us.\n");
        ShowKingDialog(47622, 20, 139);
    }

    /// <summary>
    /// Appends the amount as base-10 text between the two strings.
    /// </summary>
    private void EmptyMessageAppend(string before, short amount, string after)
    {
        Owner.Words.Append(before);
        Owner.Words.Append(Owner.Runtime.IntegerToText(amount, 10));
        Owner.Words.Append(after);
    }

    /// <summary>AskForAlliance -- the leader asks the human to declare war on his enemy.</summary>
    private void AskForAlliance(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        // Needs a common enemy from WeighEnemies, a received emissary and a nonzero demand level.
        if (this.audienceCommonEnemy == 0xFFFF
            || WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) == 0xFFFF
            || this.audienceDemand == 0)
        {
            return;
        }
        Owner.Words.Clear();
        Owner.Codes.Set(1, Tables.CivilizationPlural((int)this.audienceCommonEnemy));
        // The Codes slot 3 word and the mood follow hostility: a hostile leader gets mood 2 and
        // the sound, otherwise mood 1.
        Owner.Codes.Set(3, (ushort)(HostileValue != 0 ? 14208 : 14215));
        Owner.BlockText.ShowTextDialog(GameTexts.TopicCancel);
        King.Mood = (ushort)(HostileValue != 0 ? 2 : 1);
        King.Speaking = 12;
        if (HostileValue != 0)
        {
            Owner.Services.PerformSound(33, 0);
        }
        if (ShowKingDialog(47622, 20, 139) != 1)
        {
            return;
        }
        // Agreeing withdraws hostility, zeroes the tribute on a coin flip, clears bit 0x0002
        // between the human and the enemy, and begins a vendetta of 6 between them.
        this.audienceHostile = 0;
        if (Owner.Runtime.Dice.DrawInteger(2) != 0)
        {
            this.audienceTribute = 0;
        }
        short enemy = (short)this.audienceCommonEnemy;
        Owner.Politics.ClearDiplomacyFlags(Owner.World.PersonParticipantIndex, enemy, 0x0002);
        DiplomacyRules.BeginVendetta(Owner.World.Participants, enemy, Owner.World.PersonParticipantIndex, 6);
    }

    /// <summary>DemandTribute -- the human either pays the leader or refuses.</summary>
    private void DemandTribute(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        // Asked only at demand level 2 when the human holds strictly more gold than the tribute.
        if (this.audienceTribute == 0 || this.audienceDemand != 2
            || Person.Gold <= (short)this.audienceTribute
            || WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) == 0xFFFF)
        {
            return;
        }
        // The amount is rendered into Words and moved to Codes slot 2 before Words is cleared for
        // the topic text.
        EmptyMessage().Number((short)this.audienceTribute);
        Owner.Codes.Set(2, Owner.Words.ToString());
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicTribute);
        King.AudienceWelcomed = 0;
        King.Mood = 2;
        King.Speaking = 12;
        Owner.Services.PerformSound(33, 0);
        if (ShowKingDialog(47622, 20, 139) == 1)
        {
            short pay = (short)this.audienceTribute;
            Person.Gold -= pay;
            Leader(participantIndex).Gold += pay;
            this.audienceHostile = 0;
            this.audienceAppeased = 1;
            DiplomacyRules.SoftenVendetta(Owner.World.Participants, participantIndex, Owner.World.PersonParticipantIndex);
        }
        // 999 is stored whether or not the human paid, which makes DemandTechnology skip and
        // steers Threaten and WelcomeFriendship.
        this.audienceTribute = 0x03E7;
    }

    /// <summary>DemandTechnology -- the leader demands a technology in tribute.</summary>
    private void DemandTechnology(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        // Runs only when a technology is there to ask for and DemandTribute has not already put
        // its demand.
        if (this.audienceDemand == 0 || this.audienceOfferedTechnology == 0xFFFF
            || this.audienceTribute == 0x03E7
            || WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) == 0xFFFF)
        {
            return;
        }
        Owner.Words.Clear();
        Owner.Codes.Set(3, TechnologyName(this.audienceOfferedTechnology));
        Owner.BlockText.ShowTextDialog(GameTexts.TopicTakeCivilization);
        King.AudienceWelcomed = 0;
        King.Mood = 2;
        King.Speaking = 12;
        Owner.Services.PerformSound(33, 0);
        if (ShowKingDialog(47622, 20, 139) == 1)
        {
            // Handing it over counts like tribute: hostility withdrawn, audience appeased,
            // vendetta softened.
            Owner.Advisors.EarnTechnology(participantIndex, (short)this.audienceOfferedTechnology,
                                         Owner.World.PersonParticipantIndex);
            this.audienceHostile = 0;
            this.audienceAppeased = 1;
            DiplomacyRules.SoftenVendetta(Owner.World.Participants, participantIndex, Owner.World.PersonParticipantIndex);
        }
        this.audienceTribute = 0x03E7;
    }

    /// <summary>Threaten -- the leader threatens the human over the refusals.</summary>
    private void Threaten(short participantIndex, int horizontalLocation, int verticalLocation, ushort occasion)
    {
        ushort text;
        bool withPictures;
        // Three hostile cases in priority order: bit 0x0002 set with tribute above 50, a demand
        // already put (999), or bit 0x0001 clear or a nonzero occasion; the first and third still
        // threaten with a different text and a plain dialog when the emissary is refused, while
        // the second returns.
        if (HostileValue != 0 && (Relation(participantIndex) & 0x0002) != 0 && (short)this.audienceTribute > 50)
        {
            withPictures = WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) != 0xFFFF;
            text = (ushort)(withPictures ? 14249 : 14258);
        }
        else if (HostileValue != 0 && this.audienceTribute == 0x03E7)
        {
            if (WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) == 0xFFFF) return;
            withPictures = true;
            text = 14267;
        }
        else if (HostileValue != 0 && ((Relation(participantIndex) & 0x0001) == 0 || occasion != 0))
        {
            withPictures = WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) != 0xFFFF;
            text = (ushort)(withPictures ? 14275 : 14280);
        }
        else
        {
            return;
        }
        if (withPictures)
        {
            Owner.Services.PerformSound(33, 0);
        }
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog((GameText)text);
        Owner.BlockText.ArrangeTextRow(40);
        if (withPictures)
        {
            King.AudienceWelcomed = 1;
            King.Mood = 2;
            King.Speaking = 12;
            ShowKingDialog(47622, 20, 139);
        }
        else
        {
            Owner.TurnHooks.ShowDialog(47622, 40, 100);
        }
        // Each threat that is shown clears bit 0x0002 between the human and the leader.
        Owner.Politics.ClearDiplomacyFlags(Owner.World.PersonParticipantIndex, participantIndex, 0x0002);
    }

    /// <summary>OfferTreaty -- the human and the leader sign a treaty; false means war.</summary>
    private bool OfferTreaty(short participantIndex, int horizontalLocation, int verticalLocation, ushort occasion)
    {
        short person = Owner.World.PersonParticipantIndex;
        // Nothing is offered when bit 0x0002 is already set on an occasion-0 audience, or when the
        // emissary is refused; both return true so no war is declared.
        if ((Relation(participantIndex) & 0x0002) != 0 && occasion == 0
            || WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) == 0xFFFF)
        {
            return true;
        }
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicPeace);
        King.AudienceWelcomed = 0;
        King.Mood = 0;
        King.Speaking = 12;
        // Answer 1 announces the treaty and records it through LogAudience.
        if (ShowKingDialog(47622, 20, 139) == 1)
        {
            ShowKingMessage(participantIndex);
            LogAudience(participantIndex);
            Leader(participantIndex).TouchParticipantTimeLeft = (short)(Owner.World.RoundTally + 16);
            return true;
        }
        // When the human's RegimeKind is 4 or more and DiplomacyRules.SenateConsents returns false
        // for the relation and the 0x0040 bit of the human's relation, the treaty is signed
        // anyway.
        bool given = (Person.Relations[participantIndex] & 0x0040) != 0;
        if (Person.RegimeKind >= 4 && !DiplomacyRules.SenateConsents(Relation(participantIndex), given))
        {
            Owner.Words.Set("You are overruled by the Senate.\nTreaty signed.\n");
            ShowKingDialog(47622, 20, 139);
            LogAudience(participantIndex);
            return true;
        }
        // After a refusal bit 0x0002 is cleared and up to three offers follow; the 0x000A test is
        // repeated before each later offer, so one that leaves bit 0x0002 or 0x0008 on the
        // leader's relation blocks the rest.
        if ((Relation(participantIndex) & 0x0002) != 0)
        {
            Owner.Politics.ClearDiplomacyFlags(person, participantIndex, 0x0002);
        }
        // The technology offer needs danger 4 or more and a technology the human lacks.
        if ((short)this.audienceDanger >= 4 && this.audienceWantedTechnology != 0xFFFF
            && (Relation(participantIndex) & 0x000A) == 0)
        {
            OfferTechnologyForPeace(participantIndex);
        }
        if ((Relation(participantIndex) & 0x000A) == 0)
        {
            OfferGoldForPeace(participantIndex);
        }
        // The everything offer needs nonzero danger and a leader with at most one town.
        if (this.audienceDanger != 0
            && Leader(participantIndex).TownTally <= 1
            && (Relation(participantIndex) & 0x000A) == 0)
        {
            OfferEverythingForPeace(participantIndex);
        }
        return false;
    }

    private void OfferTechnologyForPeace(short participantIndex)
    {
        Owner.Codes.Set(3, TechnologyName(this.audienceWantedTechnology));
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicGiveCivilization);
        King.Mood = 0;
        King.Speaking = 12;
        if (ShowKingDialog(47622, 20, 139) != 1) return;
        // The full screen is saved before EarnTechnology and copied back afterwards, with hue
        // cycling halted on both sides of the grant.
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        Owner.Startup.ShowMouseCursor();
        Owner.Helpers.HaltHueCycling();
        King.Mood = 0xFFFF;
        Turn.CivilopediaWithoutPictures = 1;
        short person = Owner.World.PersonParticipantIndex;
        Owner.Advisors.EarnTechnology(person, (short)this.audienceWantedTechnology, participantIndex);
        RestoreScreenStyle();
        Owner.Helpers.HaltHueCycling();
        King.Mood = 0;
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
        ShowKingMessage(participantIndex);
        LogAudience(participantIndex);
        // Stamping the current round keeps the third line of NegotiateUnderPeace's menu disabled
        // for the rest of this audience.
        this.audienceLastAudience = (ushort)Owner.World.RoundTally;
    }

    private void OfferGoldForPeace(short participantIndex)
    {
        // Price is (danger * 2 - 4) fifties capped by the leader's purse: danger 5 with 230 gold
        // gives clamp(6, 0, 4) * 50 = 200; danger 2 or less gives 0 and no offer.
        int amount = Owner.Helpers.ClampValue((short)this.audienceDanger * 2 - 4, 0, Leader(participantIndex).Gold / 50) * 50;
        if (amount == 0) return;
        EmptyMessage().Number((short)amount);
        Owner.Codes.Set(2, Owner.Words.ToString());
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicGiveCash);
        King.Mood = 0;
        King.Speaking = 12;
        if (ShowKingDialog(47622, 20, 139) != 1) return;
        ShowKingMessage(participantIndex);
        LogAudience(participantIndex);
        // The human gains the amount, and the same amount is subtracted from the data-segment word
        // at offset participantIndex * 16.
        Person.Gold += (short)amount;
        ushort incomeAddress = (ushort)(participantIndex << 4);
        Processor.EmitWord(Processor.SegmentData.Word, incomeAddress, (ushort)(Processor.PullWord(Processor.SegmentData.Word, incomeAddress) - amount));
        this.audienceLastAudience = (ushort)Owner.World.RoundTally;
    }

    private void OfferEverythingForPeace(short participantIndex)
    {
        short person = Owner.World.PersonParticipantIndex;
        // The leader offers its whole purse and, once accepted, each technology it knows that the
        // human lacks; the gold moves before the screen is saved for the grants.
        EmptyMessage().Number(Leader(participantIndex).Gold);
        Owner.Codes.Set(2, Owner.Words.ToString());
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicGrovel);
        King.Mood = 0;
        King.Speaking = 12;
        if (ShowKingDialog(47622, 20, 139) != 1) return;
        ShowKingMessage(participantIndex);
        LogAudience(participantIndex);
        Person.Gold += Leader(participantIndex).Gold;
        Leader(participantIndex).Gold = 0;
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        Owner.Startup.ShowMouseCursor();
        Owner.Helpers.HaltHueCycling();
        King.Mood = 0xFFFF;
        // Grants run in index order, with the no-pictures flag set before each one.
        for (short t = 0; t < 72; t++)
        {
            if (Owner.Advisors.PlayerKnowsTechnology(person, t) == 0
                && Owner.Advisors.PlayerKnowsTechnology(participantIndex, t) != 0)
            {
                Turn.CivilopediaWithoutPictures = 1;
                Owner.Advisors.EarnTechnology(person, t, participantIndex);
            }
        }
        RestoreScreenStyle();
        Owner.Helpers.HaltHueCycling();
        King.Mood = 0;
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
        this.audienceLastAudience = (ushort)Owner.World.RoundTally;
    }

    /// <summary>DeclareWar -- the leader declares war on the human with an alert.</summary>
    private void DeclareWar(short participantIndex)
    {
        // Returns without a message while bit 0x0002 is set; no relation bits are changed here.
        if ((Relation(participantIndex) & 0x0002) != 0)
        {
            return;
        }
        Owner.Services.PerformSound(33, 0);
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicMobilize);
        King.AudienceWelcomed = 1;
        King.Mood = 2;
        King.Speaking = 4;
        ShowKingDialog(47622, 20, 139);
    }

    /// <summary>WelcomeFriendship -- an exchange of welcomes when at peace.</summary>
    private void WelcomeFriendship(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        // Only for a non-hostile leader with bit 0x0002 set and a received emissary.
        if (HostileValue != 0 || (Relation(participantIndex) & 0x0002) != 2
            || WelcomeEmissary(participantIndex, horizontalLocation, verticalLocation) == 0xFFFF)
        {
            return;
        }
        // While demands are possible and none was put, the attitude topic is shown; otherwise the
        // formal welcome naming the human's civilization, title and leader.
        if (this.audienceDemand != 0 && this.audienceTribute != 0x03E7)
        {
            King.Mood = 1;
            King.Speaking = 4;
            Owner.Words.Clear();
            Owner.BlockText.ShowTextDialog(GameTexts.TopicAttitude);
        }
        else
        {
            short person = Owner.World.PersonParticipantIndex;
            King.Mood = 0;
            King.Speaking = 12;
            Message("We welcome the friendship of the\n").Text(Tables.CivilizationName(person))
                 .Text(" people and their most\nwise and munificent leader:\n")
                 .Text(Tables.GovernmentTitle(Person.RegimeKind)).Text(" ")
                 .Text(Tables.LeaderName(person)).Text(".\n");
        }
        ShowKingDialog(47622, 20, 139);
    }

    /// <summary>NegotiateUnderPeace -- the three-choice loop under peace.</summary>
    private void NegotiateUnderPeace(short participantIndex)
    {
        short person = Owner.World.PersonParticipantIndex;
        ushort choice;
        do
        {
            // The menu is rebuilt each pass because the sub-dialogs overwrite Words and Codes.
            Owner.Codes.Set(3, Tables.CivilizationPlural(participantIndex));
            Owner.Words.Clear();
            Owner.BlockText.ShowTextDialog(GameTexts.TopicThreat);
            if ((short)(Owner.World.RoundTally - this.audienceLastAudience) < 16
                || Person.RegimeKind >= 4)
            {
                Menu.DisabledLines = 0x0004;
            }
            if ((1 << participantIndex | 1 << person) == (ushort)Owner.World.LiveRealms)
            {
                Menu.DisabledLinesLow = (byte)((byte)Menu.DisabledLines | 0x02);
            }
            choice = ShowKingDialog(47622, 20, 139);
            // Answer 2 asks for gold once and ends the loop; answer 1 repeats only while
            // AskToAttack returns true.
            if (choice == 2)
            {
                DemandGoldUnderPeace(participantIndex);
            }
        }
        while (choice == 1 && AskToAttack(participantIndex));
    }

    /// <summary>DemandGoldUnderPeace -- get gold, be ignored, or be defied.</summary>
    private void DemandGoldUnderPeace(short participantIndex)
    {
        short person = Owner.World.PersonParticipantIndex;
        // Gold is danger fifties capped by the leader's purse: danger 3 with 120 gold gives
        // clamp(3, 0, 2) * 50 = 100.
        short amount = (short)(Owner.Helpers.ClampValue((short)this.audienceDanger, 0, Leader(participantIndex).Gold / 50) * 50);
        if (amount != 0)
        {
            EmptyMessage().Number(amount);
            Owner.Codes.Set(2, Owner.Words.ToString());
            Owner.Words.Clear();
            Owner.BlockText.ShowTextDialog(GameTexts.TopicGiveMore);
            King.Mood = 0;
            King.Speaking = 12;
            ShowKingDialog(47622, 20, 139);
            // Payment follows without a yes/no choice, and the leader's touch round is set to now.
            Person.Gold += amount;
            Leader(participantIndex).Gold -= amount;
            Leader(participantIndex).TouchParticipantTimeLeft = Owner.World.RoundTally;
            return;
        }
        // With nothing to pay, a leader that was hostile before WeighEnemies softened it is
        // provoked and bit 0x0002 is cleared; otherwise the threat is ignored.
        if (this.audienceWasHostile != 0)
        {
            Owner.Services.PerformSound(33, 0);
            Owner.Words.Clear();
            Owner.BlockText.ShowTextDialog(GameTexts.TopicProvoke);
            Owner.Politics.ClearDiplomacyFlags(person, participantIndex, 0x0002);
            King.Mood = 2;
            King.Speaking = 12;
        }
        else
        {
            Owner.Words.Set("We ignore your feeble threats.\n");
            King.Mood = 1;
            King.Speaking = 4;
        }
        ShowKingDialog(47622, 20, 139);
    }

    /// <summary>AskToAttack -- names a third realm for the leader to attack.</summary>
    private bool AskToAttack(short participantIndex)
    {
        short person = Owner.World.PersonParticipantIndex;
        Owner.Words.Set("You must attack the evil:\n ");
        // Mark maps each menu line to its realm: realms 1 to 7 other than the two parties and live
        // in LiveRealms are listed in order, so the answer indexes mark directly.
        short[] mark = new short[8];
        int count = 0;
        for (short r = 1; r < 8; r++)
        {
            if (r != person && r != participantIndex
                && (Owner.World.LiveRealms & (1 << r)) != 0)
            {
                mark[count++] = r;
                Owner.Words.Append(Tables.CivilizationPlural(r));
                Owner.Words.Append("\n ");
            }
        }
        ushort answer = ShowKingDialog(47622, 20, 139);
        King.Mood = 1;
        // An answer of 0xFFFF ends the loop without choosing.
        if (answer == 0xFFFF)
        {
            return false;
        }
        short enemy = mark[answer];
        Owner.Codes.Set(3, Tables.CivilizationPlural(enemy));
        King.Speaking = 4;
        // Bit 0x0001 clear on the leader's relation to the target ends the loop with the
        // no-contact reply; bit 0x0002 clear gives the at-war reply and returns true, so
        // NegotiateUnderPeace shows its menu again.
        if ((Leader(participantIndex).Relations[enemy] & 0x0001) == 0)
        {
            Owner.Words.Clear();
            Owner.BlockText.ShowTextDialog(GameTexts.TopicNoContact);
            ShowKingDialog(47622, 20, 139);
            return false;
        }
        if ((Leader(participantIndex).Relations[enemy] & 0x0002) == 0)
        {
            Owner.Words.Clear();
            Owner.BlockText.ShowTextDialog(GameTexts.TopicAtWar);
            ShowKingDialog(47622, 20, 139);
            return true;
        }
        // Price: enemy might halved, times whole hundreds of the leader's gold, over 50, clamped
        // to 2..9999, times 50; might 40 and 500 gold give 20 * 5 / 50 = 2, so 100 gold, the
        // minimum.
        short cost = (short)(Owner.Helpers.ClampValue(Leader(enemy).MartialMight / 2 * (Leader(participantIndex).Gold / 100) / 50,
                                                     2, 9999) * 50);
        EmptyMessage().Number(cost);
        Owner.Codes.Set(2, Owner.Words.ToString());
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicMercenary);
        if (ShowKingDialog(47622, 20, 139) != 1)
        {
            return false;
        }
        // The leader is paid only if the human has enough; the war is announced in text only, with
        // no relation bits changed, and the loop ends either way.
        if (Person.Gold < cost)
        {
            Owner.Words.Clear();
            Owner.BlockText.ShowTextDialog(GameTexts.TopicUnfortunate);
        }
        else
        {
            Leader(participantIndex).Gold += cost;
            Person.Gold -= cost;
            Message(Tables.CivilizationPlural(participantIndex)).Text(" declare war\non the ")
                 .Text(Tables.CivilizationPlural(enemy)).Text(".\n");
        }
        ShowKingDialog(47622, 20, 139);
        return false;
    }

    /// <summary>AdviseAboutLeader -- shows a help popup about a stronger leader not at peace with the human.</summary>
    private void AdviseAboutLeader(short participantIndex)
    {
        // Skipped when the emissary was refused, the leader has four or fewer towns, the leader's
        // Standing is not at least two above the human's, or the human holds bit 0x0002 toward the
        // leader.
        if (King.Answer == 0xFFFF || Leader(participantIndex).TownTally <= 4
            || Person.Standing + 1 >= Leader(participantIndex).Standing
            || (Person.Relations[participantIndex] & 0x0002) != 0)
        {
            return;
        }
        Owner.Codes.Set(1, Tables.CivilizationPlural(participantIndex));
        Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicSchism, false);
    }

    /// <summary>AskToReceiveEmissary -- asks whether to see the leader's emissary.</summary>
    private void AskToReceiveEmissary(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        // A horizontal location of -1 leaves the map view where it is.
        if (horizontalLocation != -1)
        {
            Owner.MapOperations.FocusMapView(Owner.World.PersonParticipantIndex,
                horizontalLocation - Viewport.MiddleColumn - 1, verticalLocation - 2);
        }
        // Answer is the negated menu index: Yes (0) stays 0, No (1) becomes 0xFFFF, and Check
        // Intelligence (2) becomes 0xFFFE, which shows the report and asks again.
        while (true)
        {
            Message("An emissary from the\n").Text(Tables.CivilizationPlural(participantIndex))
                 .Text(" wishes to\nspeak with you.\n")
                 .Text("Will you receive him?\n Yes.\n No.\n");
            // The intelligence line appears only with bit 0x0040 on the human's relation toward
            // the leader.
            if ((Owner.World.Participants[Owner.World.PersonParticipantIndex].Relations[participantIndex] & 0x0040) != 0)
            {
                Owner.Words.Append(" Check Intelligence\n");
            }
            Owner.Services.PerformSound(Tables.LeaderWord(Owner.World.Participants[participantIndex].ChiefVisuals, 54), 3);
            Owner.Startup.ShowMouseCursorFully();
            King.Answer = (ushort)-Owner.TurnHooks.ShowDialog(47622, 100, 80);
            Owner.Startup.HideMouseCursorToSavedLevel();
            if (King.Answer != 0xFFFE)
            {
                break;
            }
            Owner.Briefings.ShowIntelligenceReport(participantIndex);
        }
    }

    private void ReceiveEmissary(short participantIndex)
    {
        Owner.Startup.HideMouseCursor();
        // The portrait screen is built with the cursor hidden, then the leader's sound plays.
        ShowKingScreen(participantIndex);
        Owner.Services.PerformSound(Tables.LeaderWord(Owner.World.Participants[participantIndex].ChiefVisuals, 56), 3);
        Owner.Startup.ShowMouseCursor();
        // The typeface is a signed byte in segment 14074 at the leader's font offset, plus 8; a
        // result of 10 becomes 3, and the choice is kept in SavedScreenStyle for
        // RestoreScreenStyle.
        ushort fontIndex = (ushort)((sbyte)Processor.PullByte(14074,
                   (ushort)LeaderPortraits.FontLeader(Owner.World.Participants[participantIndex].ChiefVisuals)) + 8);
        King.SavedScreenStyle = fontIndex == 10 ? (ushort)3 : fontIndex;
        DrawingBox.TypefaceIndex = King.SavedScreenStyle;
        // King state is reset for a fresh animation: mood 1, no advisor pose shown, pose 0 and 12
        // speaking counts.
        King.AudienceInitialPrompt = 1;
        King.Mood = 1;
        King.AdvisorPoseShown = 0xFFFF;
        King.Pose = 0;
        King.Speaking = 12;
        ObtainKingSalutation(participantIndex);
        ShowKingDialog(47622, 20, 139);
    }

    /// <summary>ShowKingMessage -- announces the treaty between the two civilizations.</summary>
    public void ShowKingMessage(short participantIndex)
    {
        using var _ = Processor.Journal.Scope($"DisplayKingMessage({participantIndex})");
        // Codes slot 3 takes the leader's civilization name and slot 0 the human's before the
        // treaty topic text is built.
        Owner.Codes.Set(3, CivilizationNameAddress(participantIndex));
        Owner.Codes.Set(0, CivilizationNameAddress(Owner.World.PersonParticipantIndex));
        King.Speaking = 12;
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicTreaty);
        ShowKingDialog(47622, 20, 139);
    }

    /// <summary>ChoreographKingSpeaking -- one animation step of the leader's portrait.</summary>
    public void ChoreographKingSpeaking()
    {
        using var _ = Processor.Journal.Scope("ChoreographKingSpeaking()");
        // Pose 0xFFFF leaves the advisors alone unless AdvanceKingGesture picks a resting pose
        // below.
        King.Pose = 0xFFFF;
        short eyes, mouth;
        // While speaking at step 0 the mouth is frame 9 or 0 at random, frame 8 when the count is
        // a multiple of four, Speaking counts down and a 4-call pause follows; eyes come out -1
        // since Step is 0 here, so none are drawn.
        if (King.Speaking != 0 && King.Step == 0)
        {
            eyes = (short)(King.Step != 0 ? 5 : -1);
            mouth = Owner.Runtime.Dice.DrawInteger(2) != 0 ? (short)9 : (short)0;
            if (((byte)King.Speaking & 0x03) == 0) mouth = 8;
            King.Speaking = (ushort)(King.Speaking - 1);
            King.Pause = 4;
        }
        else
        {
            AdvanceKingGesture();
            // Otherwise the gesture advances, and at a resting entry with no pause a 1-in-12 draw
            // moves step 0 to 1, 6 to 10 or 14 to 17.
            if (King.Pause == 0
                && Owner.Runtime.Dice.DrawInteger(12) == 0
                && KingGestureStep() == 0)
            {
                switch (King.Step)
                {
                    case 0: King.Step = 1; break;
                    case 6: King.Step = 10; break;
                    case 14: King.Step = 17; break;
                }
            }
            ushort step = King.Step;
            // Eye and mouth frames come from two signed byte tables indexed by step; -1 in either
            // skips that part of the drawing.
            eyes = (sbyte)Processor.PullGlobalByte((ushort)(step + 14996));
            mouth = (sbyte)Processor.PullGlobalByte((ushort)(step + 15014));
        }
        // The pause counts down once per call; each call draws one frame and waits 10.
        if (King.Pause != 0) King.Pause = (ushort)(King.Pause - 1);
        ChoreographKingLikeness((ushort)eyes, (ushort)mouth, King.Pose);
        Owner.TextPainter.WaitForTime(10);
    }

    /// <summary>ShowKingScreen -- loads the leader's portrait, advisors and scenery.</summary>
    public void ShowKingScreen(short participantIndex)
    {
        using var _ = Processor.Journal.Scope($"DisplayKingScreen({participantIndex})");
        // AudiencePlayer is kept for ChoreographKingLikeness, which takes no participant argument.
        King.AudiencePlayer = (ushort)participantIndex;
        King.AudienceWithoutPictures = 0;
        // With session bit 0x0008 the disk is requested with second argument 1; otherwise a 0 from
        // AskForDisk(2, 0) falls back to the text-only ShowKingLine and loads no pictures.
        if ((Owner.World.SessionPreferenceMarkers & 0x0008) != 0)
        {
            Owner.Startup.AskForDisk(2, 1);
        }
        else if (Owner.Startup.AskForDisk(2, 0) == 0)
        {
            ShowKingLine(participantIndex);
            return;
        }
        string name = NameAdvisorsPicture(participantIndex, first: true);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, name, 0);
        // Four 78x99 advisor pictures are cut at 80-pixel steps into words 6 apart from 32846; the
        // second advisors picture later overwrites the same entries.
        for (int slot = 0; slot < 4; slot++)
        {
            Processor.EmitGlobalWord((ushort)(6 * slot + 32846),
                Owner.VideoCard.ScreenToPicture(1, (ushort)(80 * slot + 1), 101, 78, 99));
        }
        // The scenery byte is looked up by portrait, and LeaderPortraits.ForScenery combines it
        // with the government and the modern flag into a portrait number.
        short scenery = (sbyte)Processor.PullGlobalByte((ushort)((ushort)Owner.World.Participants[participantIndex].ChiefVisuals + 14648));
        King.Picture = (ushort)LeaderPortraits.ForScenery(scenery, Owner.World.Participants[participantIndex].RegimeKind, King.ModernPictures != 0);
        Owner.Startup.AskForDisk(LeaderPortraits.Disk((int)King.Picture), 1);
        scenery = (short)King.Picture;
        // The portrait number becomes two digits in the file name: 7 gives king07.pic; in video
        // mode 0 portraits 0 and 3 use the kink prefix instead.
        char hi = (char)('0' + scenery / 10), lo = (char)('0' + scenery % 10);
        string kingName = Screen.VideoGraphicsMode == 0 && (King.Picture == 0 || King.Picture == 3)
            ? $"kink{hi}{lo}.pic" : $"king{hi}{lo}.pic";
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, kingName, 0);
        // The 139x133 leader figure is cut before LoadKingScenery draws it; the king picture is
        // then loaded again for the face pieces.
        King.ScenePicture = Owner.VideoCard.ScreenToPicture(1, 181, 67, 139, 133);
        LoadKingScenery(participantIndex);
        Owner.Helpers.ReleaseResource(Icons.GovernmentPicture, 15086);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, kingName, 0);
        ushort row = 0;
        // Fourteen poses each get an eye piece (59x20) at 32510 + pose * 4 and a mouth piece
        // (59x29) at 32512 + pose * 4, the addresses ChoreographKingLikeness reads; rows 8, 9, 13
        // and 14 are skipped, so pose 8 uses row 10, giving vertical 1 and horizontal 100.
        for (ushort pose = 0; pose < 14; pose++)
        {
            if (pose == 8 || pose == 11) row += 2;
            ushort vertical = (ushort)((row % 5) * 60 + 1);
            ushort horizontal = (ushort)((row / 5) * 50);
            Processor.EmitGlobalWord((ushort)((pose << 2) + 32510),
                Owner.VideoCard.ScreenToPicture(1, vertical, (ushort)(horizontal + 1), 59, 20));
            Processor.EmitGlobalWord((ushort)((pose << 2) + 32512),
                Owner.VideoCard.ScreenToPicture(1, vertical, (ushort)(horizontal + 21), 59, 29));
            row++;
        }
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        // With the disk present, three 28x24 sprites per advisor replace the advisor entries at
        // words 2 apart, and ScreenKept = 1 lets ChoreographKingLikeness draw advisor poses.
        if (Owner.Startup.AskForDisk(2, 0) != 0)
        {
            string second = NameAdvisorsPicture(participantIndex, first: false);
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, second, 0);
            for (ushort advisor = 0; advisor < 4; advisor++)
            {
                for (ushort sprite = 0; sprite < 3; sprite++)
                {
                    Processor.EmitGlobalWord((ushort)((sprite << 1) + 6 * advisor + 32846),
                        Owner.VideoCard.ScreenToPicture(1, (ushort)(29 * sprite + 161), (ushort)(25 * advisor + 1), 28, 24));
                }
            }
            King.ScreenKept = 1;
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            Owner.Startup.AskForDisk(0, 1);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        }
        else
        {
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            King.ScreenKept = 0;
        }
        // PictureLoaded tells ReleaseKingResources to free the faces picture.
        King.PictureLoaded = 1;
    }

    /// <summary>LoadKingScenery -- the background picture and the palettes of the audience.</summary>
    public void LoadKingScenery(short participantIndex)
    {
        using var _ = Processor.Journal.Scope($"ImportKingScenery({participantIndex})");
        // Text-only audiences skip all drawing.
        if (King.AudienceWithoutPictures != 0)
        {
            return;
        }
        Owner.Startup.HideMouseCursor();
        short scenery = Owner.World.Participants[participantIndex].RegimeKind;
        // Regime 3 uses family '3'; others use regime / 2 as a digit, with 'm' for modern pictures
        // except at regime 3: regime 5 with modern pictures gives back2m.pic.
        char family = scenery == 3 ? (char)51 : (char)(scenery / 2 + 48);
        char style = scenery != 3 && King.ModernPictures != 0 ? 'm' : 'a';
        string backName = $"back{family}{style}.pic";
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, backName, 0);
        // (Standing + 1) / 2 advisors are drawn, Standing 4 giving 2; each uses the position word
        // at 15102 + man * 2 and the advisor picture chosen by (man + participant) & 3.
        for (int man = 0; (short)(Owner.World.Participants[participantIndex].Standing + 1 >> 1) > man; man++)
        {
            Owner.Services.DrawPictureToScreen(Screen.BackScreenBox,
                (short)Processor.PullGlobalWord((ushort)((man << 1) + 15102)), 34,
                Processor.PullGlobalWord((ushort)((man + participantIndex & 0x0003) * 6 + 32846)));
        }
        Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, 90, 0, King.ScenePicture);
        // Step 0 starts the gesture animation from rest.
        King.Step = 0;
        string paletteName = $"back{family}{style}.pal";
        short port = (short)King.Picture;
        char hi = (char)('0' + port / 10), lo = (char)('0' + port % 10);
        string kingName = $"king{hi}{lo}.pal";
        // The king palette is loaded into the buffer at 49622 and the background palette at 48622;
        // bytes 192 to 431 past 49628 are then copied to the same positions past 48628 before the
        // hues are assigned.
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, kingName, 49622);
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, paletteName, 48622);
        for (ushort slot = 192; slot < 432; slot++)
        {
            Processor.EmitGlobalByte((ushort)(slot + 48628),
                Processor.PullGlobalByte((ushort)(slot + 49628)));
        }
        Owner.Helpers.HaltHueCycling();
        // The visible screen is blanked before the new hues are set, then the back screen is
        // copied in.
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
        Owner.VideoCard.AssignHuesFromHueStructure(48622);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>ReleaseKingResources -- stops the sound and frees the portrait memory.</summary>
    public void ReleaseKingResources()
    {
        using var _ = Processor.Journal.Scope("ReleaseKingResources()");
        Owner.Services.PerformSound(1, 0);
        // The faces picture is freed only when ShowKingScreen finished; the flag is cleared either
        // way, so a second call frees nothing.
        if (King.PictureLoaded != 0)
        {
            Owner.Helpers.ReleaseResource(King.FacesPicture, 0);
        }
        King.PictureLoaded = 0;
    }

    /// <summary>ChoreographKingLikeness -- draws the eyes, mouth and advisor poses in the audience picture.</summary>
    public void ChoreographKingLikeness(ushort eyes, ushort mouth, ushort advisorPose)
    {
        using var _ = Processor.Journal.Scope($"ChoreographKingLikeness({eyes}, {mouth}, {advisorPose})");
        if (King.AudienceWithoutPictures != 0)
        {
            return;
        }
        Owner.Startup.HideMouseCursor();
        // Column is regime / 2 mod 3, plus 3 for modern pictures, or 6 for regime 3: regime 4 with
        // modern pictures gives 2 + 3 = 5.
        short scenery = Owner.World.Participants[King.AudiencePlayer].RegimeKind;
        short column = (short)(scenery / 2 % 3);
        if (scenery == 3)
        {
            column = 6;
        }
        else if (King.ModernPictures != 0)
        {
            column += 3;
        }
        // Advisor poses are redrawn only for a requested pose that differs from the one shown, and
        // only once the second advisors picture is loaded.
        if (advisorPose != 0xFFFF && advisorPose != King.AdvisorPoseShown && King.ScreenKept != 0)
        {
            for (short man = 0; man < (short)(Owner.World.Participants[King.AudiencePlayer].Standing + 1 >> 1); man++)
            {
                ushort adviser = (ushort)(man + King.AudiencePlayer & 0x0003);
                // Each advisor's entry sits at column * 16 + advisor * 4 in segment 14074; its
                // words at +128/+130 and +240/+242 give the drawing offsets, corrected by the
                // advisor's 80- and 25-pixel spacing.
                ushort slot = (ushort)((column << 4) + (adviser << 2));
                Processor.SegmentExtra.Word = 14074;
                short horizontal = (short)(Processor.PullGlobalWord((ushort)((man << 1) + 15102)) + (Processor.PullWord(14074, (ushort)(slot + 128)) - 80 * adviser) - (Processor.PullWord(14074, (ushort)(slot + 130)) - 160));
                short vertical = (short)(Processor.PullWord(14074, (ushort)(slot + 240)) - 100 - (Processor.PullWord(14074, (ushort)(slot + 242)) - 25 * adviser));
                Owner.Services.DrawPictureToScreen(Screen.Box, horizontal, vertical + 34,
                    Processor.PullGlobalWord((ushort)((advisorPose << 1) + 6 * adviser + 32846)));
                King.AdvisorPoseShown = advisorPose;
            }
        }
        // The face anchor comes from the portrait's words at Picture * 4 + 16/18 and +72/74,
        // replaced by LeaderPortraits.Face for added portraits.
        ushort face = (ushort)(King.Picture << 2);
        Processor.SegmentExtra.Word = 14074;
        short faceHorizontal = (short)(90 + (Processor.PullWord(14074, (ushort)(face + 16)) - 180) - Processor.PullWord(14074, (ushort)(face + 18)));
        short faceVertical = (short)(Processor.PullWord(14074, (ushort)(face + 72)) - 64 - Processor.PullWord(14074, (ushort)(face + 74)));
        if (LeaderPortraits.IsAdded((int)King.Picture))
        {
            (faceHorizontal, faceVertical) = LeaderPortraits.Face((int)King.Picture);
        }
        // Eyes are drawn 2 above and the mouth 18 below the anchor; 0xFFFF skips either one.
        if (eyes != 0xFFFF)
        {
            Owner.Services.DrawPictureToScreen(Screen.Box, faceHorizontal, faceVertical - 2,
                Processor.PullGlobalWord((ushort)((eyes << 2) + 32510)));
        }
        if (mouth != 0xFFFF)
        {
            Owner.Services.DrawPictureToScreen(Screen.Box, faceHorizontal, faceVertical + 18,
                Processor.PullGlobalWord((ushort)((mouth << 2) + 32512)));
        }
        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>ShowKingDialog -- shows a menu over the lower part of the audience screen.</summary>
    public ushort ShowKingDialog(ushort charactersAddress, ushort horizontalLocation, ushort verticalLocation)
    {
        using var _ = Processor.Journal.Scope($"DisplayKingDialog(0x{charactersAddress:x4}, {horizontalLocation}, {verticalLocation})");
        Owner.Startup.HideMouseCursor();
        // The bottom 72 rows, from row 128, are saved to the back screen before the menu and
        // copied back after it, so each dialog leaves the portrait area as it was.
        Owner.VideoCard.RenderImage(Screen.Box, 0, 128, 320, 72, Screen.BackScreenBox, 0, 128);
        // Every caller in this file passes 20, which is moved to 36.
        if (horizontalLocation == 20)
        {
            horizontalLocation = 36;
        }
        Owner.Startup.ShowMouseCursorFully();
        // The menu index is returned unchanged.
        ushort answer = Owner.Dialogs.ShowMenu(charactersAddress, (short)horizontalLocation, (short)verticalLocation, 1);
        Owner.Startup.HideMouseCursorToSavedLevel();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 128, 320, 72, Screen.Box, 0, 128);
        Owner.Startup.ShowMouseCursor();
        return answer;
    }

    /// <summary>RestoreScreenStyle -- restores the saved screen style.</summary>
    private void RestoreScreenStyle()
    {
        // Writes SavedScreenStyle, chosen in ReceiveEmissary, into the data-segment word 16 bytes
        // past Screen.Box.
        ushort panel = Screen.Box;
        Processor.EmitWord(Processor.SegmentData.Word, (ushort)(panel + 16), King.SavedScreenStyle);
    }

    /// <summary>
    /// Signed control byte for the current step: positive continues, negative jumps, 0 marks a
    /// resting step.
    /// </summary>
    private sbyte KingGestureStep() => (sbyte)Processor.PullGlobalByte((ushort)(King.Step + 15032));

    /// <summary>AdvanceKingGesture -- advances the gesture choreography.</summary>
    private void AdvanceKingGesture()
    {
        sbyte step = KingGestureStep();

        // Positive entries step forward by one; -3, -2 and -1 jump to steps 14, 6 and 0, and any
        // other negative value leaves the step unchanged.
        if (step > 0)
        {
            King.Step = (ushort)(King.Step + 1);
            return;
        }

        if (step < 0)
        {
            switch (step)
            {
                case -3:
                    King.Step = 14;
                    return;
                case -2:
                    King.Step = 6;
                    return;
                case -1:
                    King.Step = 0;
                    return;
            }
            return;
        }

        // At a resting step the mood picks a target: mood 0 aims for step 3 and sets the eye entry
        // of step 6 (15002) to 4 when welcomed or 2 otherwise; mood 1 aims for 0; mood 2 aims for
        // 12 and sets the mouth entries of steps 14 and 17 to 11 or 7.
        short wanted = -1;
        switch (King.Mood)
        {
            case 0:
                Processor.EmitGlobalByte(15002,
                   King.AudienceWelcomed != 0 ? (byte)4 : (byte)2);
                if (King.Step != 6)
                {
                    wanted = 3;
                }
                break;

            case 1:
                if (King.Step != 0)
                {
                    wanted = 0;
                }
                break;

            case 2:
                Processor.EmitGlobalByte(15028,
                   King.AudienceWelcomed != 0 ? (byte)11 : (byte)7);
                Processor.EmitGlobalByte(15031,
                   King.AudienceWelcomed != 0 ? (byte)11 : (byte)7);
                if (King.Step != 14)
                {
                    wanted = 12;
                }
                break;
        }

        // Speaking pulls the gesture back toward step 0.
        if (King.Speaking != 0 && King.Step != 0)
        {
            wanted = 0;
        }

        // With no target the step is held, and the advisor pose is 1 at step 14, 2 at step 6, else
        // 0.
        if (wanted == -1)
        {
            ushort shown = King.Step;
            King.Pose = shown == 14 ? (ushort)1 : shown == 6 ? (ushort)2 : (ushort)0;
            return;
        }

        // A target is only taken from step 0; from steps 6 or 14 the step moves on by one and
        // follows the table, so mood 1 at step 6 advances to 7.
        if (King.Step == 0)
        {
            King.Step = (ushort)wanted;
        }

        ushort current = King.Step;
        if (current == 6 || current == 14)
        {
            King.Step = (ushort)(King.Step + 1);
        }
    }

    /// <summary>
    /// NameAdvisorsPicture -- the file name of the advisors' picture for the
    /// leader's government, ancient or modern.
    /// </summary>
    private string NameAdvisorsPicture(short participantIndex, bool first)
    {
        // Only the first call refreshes ModernPictures from technology 20; the second call reuses
        // it, so both advisor pictures match.
        short scenery = Owner.World.Participants[participantIndex].RegimeKind;
        if (first)
        {
            King.ModernPictures = Owner.Advisors.PlayerKnowsTechnology(participantIndex, 20);
        }
        // Same naming as the background: regime 5 with modern pictures gives govt2m.pic.
        char family = scenery == 3 ? (char)51 : (char)(scenery / 2 + 48);
        char style = scenery != 3 && King.ModernPictures != 0 ? 'm' : 'a';
        return $"govt{family}{style}.pic";
    }

    /// <summary>ShowKingLine -- a one-line readout of the leader without the pictures.</summary>
    private void ShowKingLine(short participantIndex)
    {
        // AudienceWithoutPictures makes LoadKingScenery and ChoreographKingLikeness return at once
        // for this audience; the leader is shown as one line in a shadowed box over the bottom 72
        // rows.
        King.AudienceWithoutPictures = 1;
        Owner.Startup.HideMouseCursor();
        Owner.Helpers.FillBoxWithMotif(0, 128, 320, 72);
        Owner.Dialogs.DrawShadowBox(0, 128, 319, 71, 15, 8);
        Message(Tables.LeaderName(participantIndex)).Text(": ").Text(Tables.GovernmentTitle(Owner.World.Participants[participantIndex].RegimeKind))
             .Text(" of the ").Text(Tables.CivilizationPlural(participantIndex)).Text(".");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, 130, 15);
        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>WeighContinents -- weighs each continent's forces into danger and tribute.</summary>
    private void WeighContinents(short participantIndex)
    {
        var leader = Leader(participantIndex);
        // Landmasses 1 to 14 are visited.
        for (int area = 1; area < 15; area++)
        {
            var leaderArea = leader.Landmasses[area];
            var personArea = Person.Landmasses[area];
            // The town threshold is 1 when the leader has more than one town in all, otherwise 0,
            // so a leader with a single town counts it.
            short townCount = (short)(leader.TownTally > 1 ? 1 : 0);
            // Where the leader has towns and the human's guard beats the leader's assault, danger
            // grows by (4 at tier 0, else 2) * guard / (assault + 1): guard 6, assault 2 at tier 0
            // gives 24 / 3 = 8; such landmasses add nothing to tribute.
            if (leaderArea.TownTally > townCount && personArea.Guard > leaderArea.Assault)
            {
                short danger = CentralProcessor.SignedQuotient(
                    (short)((Owner.World.HardnessTier == 0 ? 4 : 2) * personArea.Guard), (short)(leaderArea.Assault + 1));
                this.audienceDanger = (ushort)(this.audienceDanger + danger);
                continue;
            }
            // Both sides having assault forces on one landmass makes the leader hostile.
            if (personArea.Assault != 0 && leaderArea.Assault != 0)
            {
                this.audienceHostile = 1;
            }
            short difference;
            // With human towns the difference is leader guard minus human guard, or the whole
            // leader guard when the leader has at most one town there; with only leader towns,
            // half of leader assault minus human guard; with none, a quarter of leader guard minus
            // human guard.
            if (personArea.TownTally != 0)
            {
                difference = leaderArea.TownTally > 1 ? (short)(leaderArea.Guard - personArea.Guard) : leaderArea.Guard;
            }
            else if (leaderArea.TownTally != 0)
            {
                difference = CentralProcessor.SignedQuotient((short)(leaderArea.Assault - personArea.Guard), 2);
            }
            else
            {
                difference = CentralProcessor.SignedQuotient((short)(leaderArea.Guard - personArea.Guard), 4);
            }
            this.audienceTribute = (ushort)(this.audienceTribute + difference);
        }
    }

    /// <summary>WeighNuclearWeapons -- the nuclear-threat and tribute arrangements.</summary>
    private void WeighNuclearWeapons(short participantIndex)
    {
        var leader = Leader(participantIndex);
        var person = Person;
        short personIndex = Owner.World.PersonParticipantIndex;
        // The threat needs human Standing 7, more than four human towns, more than one leader
        // town, no human troops at index 25 and RoundTally above 200.
        bool threat = person.Standing == 7 && person.TownTally > 4 && leader.TownTally > 1
            && person.LiveTroops[25] == 0
            && Owner.World.RoundTally > 200;
        this.audienceEnvyEase = (ushort)DiplomacyRules.EnvyEase(
            DiplomacyRules.AtPeace(Owner.World.Participants, participantIndex, personIndex),
            DiplomacyRules.PeaceUnits(Owner.World.Participants, participantIndex, personIndex));
        if (this.audienceEnvyEase >= 2)
        {
            threat = false;
        }
        this.audienceNuclearThreat = (ushort)(threat ? 1 : 0);
        // Under the threat, or with bit 0x08 and triple the leader's might above the human's, a
        // human without index-25 troops faces hostility, tribute of at least 10 * leader Standing
        // and danger 0.
        if (threat || ((Relation(participantIndex) & 0x08) != 0 && (short)(3 * leader.MartialMight) > person.MartialMight))
        {
            if (person.LiveTroops[25] == 0)
            {
                this.audienceHostile = 1;
                this.audienceTribute = (ushort)Owner.Helpers.ClampValue(
                    (short)this.audienceTribute, 10 * leader.Standing, 9999);
                this.audienceDanger = 0;
            }
        }
        // Records whether bit 0x0080 was clear before it is set below.
        bool firstNuclear = (leader.Relations[personIndex] & 0x0080) == 0;
        if (leader.LiveTroops[25] != 0)
        {
            leader.Relations[personIndex] |= 0x0080;
        }
        // Leader holding index-25 troops against a human without them: hostile, tribute at least
        // 100.
        if (leader.LiveTroops[25] != 0
            && person.LiveTroops[25] == 0)
        {
            this.audienceHostile = 1;
            this.audienceTribute = (ushort)Owner.Helpers.ClampValue(
                (short)this.audienceTribute, 100, 9999);
        }
        // If the human holds them: danger 4 when the leader has none, else half the tribute scaled
        // by leader count over human count; tribute 80 with counts 2 and 4 gives 2 * 40 / 4 = 20.
        if (person.LiveTroops[25] != 0)
        {
            if (leader.LiveTroops[25] == 0)
            {
                this.audienceDanger = 4;
            }
            else
            {
                short half = CentralProcessor.SignedQuotient((short)this.audienceTribute, 2);
                this.audienceTribute = (ushort)CentralProcessor.SignedQuotient(
                    (short)(leader.LiveTroops[25] * half),
                    person.LiveTroops[25]);
            }
        }
        // Any danger cancels hostility and demands.
        if (this.audienceDanger != 0)
        {
            this.audienceHostile = 0;
            this.audienceDemand = 0;
        }
        // Wonder effects 7 or 18 held by the human cancel the threat and hostility, and turn a
        // 0xFFFE stamp into 0xFFFF so the quartering below is skipped.
        if (Owner.CityOperations.PlayerEnjoysWonderEffect(personIndex, 7) != 0
            || Owner.CityOperations.PlayerEnjoysWonderEffect(personIndex, 18) != 0)
        {
            this.audienceNuclearThreat = 0;
            this.audienceHostile = 0;
            if (this.audienceLastAudience == 0xFFFE)
            {
                this.audienceLastAudience = 0xFFFF;
            }
        }
        // Bit 0x08 doubles the tribute; otherwise a 0xFFFE stamp quarters it.
        if ((Relation(participantIndex) & 0x08) != 0)
        {
            this.audienceTribute = (ushort)(this.audienceTribute << 1);
        }
        else if (this.audienceLastAudience == 0xFFFE)
        {
            this.audienceTribute = (ushort)CentralProcessor.SignedQuotient((short)this.audienceTribute, 4);
        }
        // Scaled to fifties from 0 to 1000: tribute 96 at HardnessTier 1 gives 96 * 2 / 32 = 6, so
        // 300 gold.
        this.audienceTribute = (ushort)(
            Owner.Helpers.ClampValue((short)this.audienceTribute * (Owner.World.HardnessTier + 1) / 32,
                                     0, 20) * 50);
        // A demand between one and two times the human's gold, with at least 50 gold, is cut to
        // that gold rounded down to fifties: 300 against 180 gold becomes 150.
        short cash = person.Gold;
        if ((short)this.audienceTribute > cash && (short)this.audienceTribute <= (short)(cash << 1) && cash >= 50)
        {
            this.audienceTribute = (ushort)(CentralProcessor.SignedQuotient(cash, 50) * 50);
        }
        // The first time the leader holds index-25 troops, the demand is capped at the human's
        // gold rounded down to fifties.
        if (leader.LiveTroops[25] != 0)
        {
            if (firstNuclear && person.Gold < (short)this.audienceTribute)
            {
                this.audienceTribute = (ushort)(CentralProcessor.SignedQuotient(person.Gold, 50) * 50);
            }
            leader.Relations[personIndex] |= 0x0080;
        }
        // No tribute, or a human with more than triple the leader's might, ends hostility;
        // hostility that remains sets demand level 2, while bit 0x0004 on a non-hostile leader
        // sets it to 0.
        if (this.audienceTribute == 0 || (short)(3 * leader.MartialMight) < person.MartialMight)
        {
            this.audienceHostile = 0;
        }
        if (this.audienceHostile != 0)
        {
            this.audienceDemand = 2;
        }
        if (this.audienceHostile == 0 && (Relation(participantIndex) & 0x0004) != 0)
        {
            this.audienceDemand = 0;
        }
    }

    /// <summary>WeighEnemies -- war and defiance against a common enemy.</summary>
    private void WeighEnemies(short participantIndex)
    {
        var leader = Leader(participantIndex);
        short personIndex = Owner.World.PersonParticipantIndex;
        this.audienceWasHostile = HostileValue;
        short assessment = 0;
        // The assessment starts at -2 when bit 0x08 is set.
        if ((Relation(participantIndex) & 0x08) != 0)
        {
            assessment = -2;
        }
        this.audienceCommonEnemy = 0xFFFF;
        // Each third realm with bit 0x0001 set and 0x0002 clear on the leader's side adds 1 if the
        // leader is weaker than four times it and 1 more if it is stronger than the leader; the
        // last such realm the human holds bit 0x0002 toward becomes the common enemy.
        for (short r = 1; r < 8; r++)
        {
            if (r != personIndex && (leader.Relations[r] & 0x0003) == 0x0001)
            {
                if (leader.MartialMight < (short)(Leader(r).MartialMight << 2))
                {
                    assessment++;
                }
                if (Leader(r).MartialMight > leader.MartialMight)
                {
                    assessment++;
                }
                if ((Person.Relations[r] & 0x0002) != 0)
                {
                    this.audienceCommonEnemy = (ushort)r;
                }
            }
        }
        // The value Tables.LeaderWord gives at 48 is subtracted, one more if the human is weaker,
        // and the peace bonus is added when the pair is at peace.
        ushort personality = Tables.LeaderWord(leader.ChiefVisuals, 48);
        assessment = (short)(assessment - personality);
        if (Person.MartialMight < leader.MartialMight)
        {
            assessment--;
        }
        if (DiplomacyRules.AtPeace(Owner.World.Participants, participantIndex, personIndex))
        {
            assessment = (short)(assessment + DiplomacyRules.PeaceAttitudeBonus(
                DiplomacyRules.PeaceUnits(Owner.World.Participants, participantIndex, personIndex)));
        }
        // An assessment above 1 (bit 0x0002 clear) or above 0 (set) drops hostility unless a
        // nuclear threat stands with audienceEnvyEase 0, and zeroes the tribute on a coin flip.
        if ((short)((Relation(participantIndex) & 0x0002) == 0 ? 1 : 0) < assessment)
        {
            if (this.audienceNuclearThreat == 0 || this.audienceEnvyEase >= 1)
            {
                this.audienceHostile = 0;
                if (Owner.Runtime.Dice.DrawInteger(2) != 0)
                {
                    this.audienceTribute = 0;
                }
            }
        }
        // A hostile leader at RegimeKind 4 or more without bit 0x08 ends hostility when 3 * human
        // might exceeds twice its own, under the same nuclear exception; otherwise it switches to
        // government 2.
        if (leader.RegimeKind >= 4 && HostileValue != 0 && (Relation(participantIndex) & 0x08) == 0)
        {
            if ((short)(3 * Person.MartialMight) > (short)(leader.MartialMight << 1)
                && (this.audienceNuclearThreat == 0 || this.audienceEnvyEase >= 1))
            {
                this.audienceHostile = 0;
            }
            else
            {
                Owner.Politics.SwitchGovernment(participantIndex, 2);
            }
        }
        // Bit 0x0002 set yet hostile: a weaker leader, or one with bit 0x08, drops hostility and
        // demands and raises the broken-peace flag for LaunchAudience.
        this.audiencePeaceBroken = 0;
        if ((Relation(participantIndex) & 0x0002) != 0 && HostileValue != 0)
        {
            if (leader.MartialMight < Person.MartialMight || (Relation(participantIndex) & 0x08) != 0)
            {
                this.audienceHostile = 0;
                this.audiencePeaceBroken = 1;
                this.audienceDemand = 0;
            }
        }
    }
}
