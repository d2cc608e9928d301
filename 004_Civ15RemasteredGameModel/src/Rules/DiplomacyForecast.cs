/*
 * Replays one polity's (the holder's) negotiation decision toward another (the person) and stores
 * every intermediate score, reason and flag for the Embassy Report pages. Compute first sums fear
 * and a raw tribute over the landmasses, then applies envy, vendetta, nuclear and might overrides
 * in a fixed order. Next it adds up an attitude score that can cancel hostility, and finally
 * prices the tribute and peace offers. Locals named ours/theirs belong to the holder and person,
 * while forecast fields such as OurMight and OurNukes are worded from the person's side, the
 * reader of the report.
 */
using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.GameModel.Rules;

/// How hostile a polity is to another, and why, replaying its negotiation
/// decision once - for the Embassy Report's attitude page.
public sealed class DiplomacyForecast
{
    public int Attitude { get; private set; }
    public int CharacterScore { get; private set; }
    public int VendettaScore { get; private set; }
    public int RivalWarsScore { get; private set; }
    public int MightScore { get; private set; }
    public int PeaceScore { get; private set; }
    public bool AtPeace { get; private set; }
    public List<string> HostileReasons { get; } = [];
    public List<string> CalmingReasons { get; } = [];

    public bool Hostile { get; private set; }
    /// At peace and hostile: they plot to break the treaty, unless we are at least
    /// 1.5x stronger and free of vendetta.
    public bool PlansBetrayal { get; private set; }
    public int Fear { get; private set; }
    public int Tribute { get; private set; }
    public int PeaceGold { get; private set; }
    public int UnderPeaceGold { get; private set; }
    public bool OffersPeace { get; private set; }
    public bool OffersExchange { get; private set; }
    public bool EnvyActive { get; private set; }
    public int EnvyEase { get; private set; }
    public bool ArmiesFacing { get; private set; }
    public bool TheirNukesOnly { get; private set; }
    public bool OurNukes { get; private set; }
    public int OurMight { get; private set; }
    public int TheirMight { get; private set; }
    public int PeaceUnits { get; private set; }
    public int VendettaTurns { get; private set; }
    public int Calm { get; private set; }

    /// Replays the holder's negotiation decision toward the person from both
    /// players' state, the holder's aggression, the difficulty and the technology counts.
    public static DiplomacyForecast Compute(Player[] participants,
        int holder, int person, int aggression, int hardnessTier, int roundTally,
        bool wonderShield, int holderTechnologies, int personTechnologies,
        bool holderKnowsNewTechnology)
    {
        Player ours = participants[holder];
        Player theirs = participants[person];
        // Bit 0x08 of the holder's relation marks a vendetta and bit 0x02 marks peace; bit 0x20 is
        // read further down to block technology exchange.
        ushort relation = ours.Relations[person];
        bool vendetta = (relation & 0x08) != 0;
        // Slot 25 of LiveTroops is the count that stands for nuclear weapons, both here and in the
        // tribute scaling below.
        bool ourNukes = ours.LiveTroops[25] != 0;
        bool theirNukes = theirs.LiveTroops[25] != 0;

        DiplomacyForecast forecast = new DiplomacyForecast
        {
            AtPeace = (relation & 2) != 0,
        };

        // Fear and tribute are accumulated over landmasses 1 to 14; slot 0 is never read.
        int fear = 0;
        int tribute = 0;
        bool ourForces = false;
        bool hostile = false;
        for (int otherContinent = 1;
             otherContinent < 15;
             otherContinent++)
        {
            PlayerContinent ownLandmass = ours.Landmasses[otherContinent];
            PlayerContinent theirLandmass = theirs.Landmasses[otherContinent];
            // The holder counts as having towns on a landmass only above this threshold: one town
            // there is enough unless it owns more than one town overall, in which case two are
            // needed.
            int ownTowns = ours.TownTally > 1 ? 1 : 0;

            // Fear arises where the holder has towns and the person's guard beats the holder's
            // assault. For example, on difficulty 0 with guard 6 and assault 2, fear gains
            // 4*6/(2+1) = 8.
            if (ownLandmass.TownTally > ownTowns && theirLandmass.Guard > ownLandmass.Assault)
                fear += ((hardnessTier == 0 ? 4 : 2) * theirLandmass.Guard) / (ownLandmass.Assault + 1);
            else
            {
                // Attack units from both sides on one landmass make the holder hostile and set
                // ArmiesFacing.
                if (theirLandmass.Assault != 0 && ownLandmass.Assault != 0)
                {
                    ourForces = true;
                    hostile = true;
                }
                // Raw tribute is weighed by who holds towns on the landmass; any of these terms
                // can be negative.
                if (theirLandmass.TownTally != 0)
                    tribute += ownLandmass.TownTally > 1
                        ? ownLandmass.Guard - theirLandmass.Guard : ownLandmass.Guard;
                else if (ownLandmass.TownTally != 0)
                    tribute += (ownLandmass.Assault - theirLandmass.Guard) / 2;
                else
                    tribute += (ownLandmass.Guard - theirLandmass.Guard) / 4;
            }
        }

        // Envy: we lead with more than four towns and no nuclear weapons after turn two hundred.
        bool envyActive = theirs.Standing == 7 && theirs.TownTally > 4 && ours.TownTally > 1
            && !theirNukes
            && roundTally > 200;
        // How soon they let the envy go: 0 not at all, 1 a good mood still beats it,
        // 2 gone after sixty turns of peace.
        forecast.PeaceUnits = forecast.AtPeace ? DiplomacyRules.PeaceUnits(participants, holder, person) : 0;
        forecast.EnvyActive = envyActive;
        forecast.EnvyEase = DiplomacyRules.EnvyEase(forecast.AtPeace, forecast.PeaceUnits);
        forecast.ArmiesFacing = ourForces;
        forecast.TheirNukesOnly = ourNukes && !theirNukes;
        forecast.OurNukes = theirNukes;
        forecast.OurMight = theirs.MartialMight;
        forecast.TheirMight = ours.MartialMight;
        forecast.VendettaTurns = DiplomacyRules.GrudgeTurns(relation);
        // Calm is the attitude the holder must exceed to drop its demands: 0 at peace, 1
        // otherwise.
        forecast.Calm = forecast.AtPeace ? 0 : 1;
        // Sixty turns of peace end the envy.
        if (forecast.EnvyActive && forecast.EnvyEase >= 2)
        {
            envyActive = false;
            forecast.CalmingReasons.Add("60+ turns of peace ended their envy.");
        }
        // Computed after sixty turns of peace may have cleared the envy, so a cleared envy always
        // yields.
        bool envyYields = !envyActive || forecast.EnvyEase >= 1;
        // A vendetta only drives hostility while the holder's might is more than a third of the
        // person's.
        bool vendettaHolds = vendetta && 3 * ours.MartialMight > theirs.MartialMight;
        if ((envyActive || vendettaHolds) && !theirNukes)
        {
            hostile = true;
            // Envy or vendetta forces a minimum demand of 10 times the holder's standing; fear is
            // zeroed so it cannot cancel this hostility at the fear check below.
            tribute = Math.Clamp(tribute, 10 * ours.Standing, 9_999);
            fear = 0;
        }
        if (ourNukes && !theirNukes)
        {
            hostile = true;
            tribute = Math.Clamp(tribute, 100, 9_999);
            forecast.HostileReasons.Add("They have nuclear weapons, we don't.");
        }
        if (theirNukes)
        {
            if (!ourNukes)
            {
                // If the person alone has nuclear weapons, fear is set to 4, which undoes any
                // hostility set above.
                fear = 4;
                forecast.CalmingReasons.Add("They fear our nuclear weapons.");
            }
            else
                tribute = (ours.LiveTroops[25] * (tribute / 2)) / theirs.LiveTroops[25];
        }
        if (fear != 0)
            hostile = false;
        if (wonderShield)
        {
            envyActive = false;
            hostile = false;
            forecast.CalmingReasons.Add("Our wonders keep them peaceful.");
        }
        if (vendetta)
            tribute *= 2;
        // Tribute becomes a multiple of 50 between 0 and 1,000. For example, raw 200 on tier 1
        // gives 400/32 = 12, so the demand is 600.
        tribute = Math.Clamp(tribute * (hardnessTier + 1) / 32, 0, 20) * 50;
        // A demand above the person's gold but within twice it is cut to that gold, rounded down
        // to fifties. For example, gold 430 turns a demand of 600 into 400.
        if (tribute > theirs.Gold && tribute <= 2 * theirs.Gold && theirs.Gold >= 50)
            tribute = (theirs.Gold / 50) * 50;
        // When the holder has under a third of the person's might, no demand stands; a calming
        // reason is added only if one would have.
        if (3 * ours.MartialMight < theirs.MartialMight)
        {
            if (hostile)
                forecast.CalmingReasons.Add("Our army is over 3x stronger.");
            hostile = false;
        }
        // A demand rounded to nothing is not a hostile act.
        if (tribute == 0)
            hostile = false;

        forecast.CharacterScore = -aggression;
        forecast.VendettaScore = vendetta ? -2 : 0;
        // Each third party at war with the holder (relation low bits equal to 1) adds up to two
        // points: one if the holder is under four times its might, one if it is stronger outright.
        for (int rival = 1; rival < participants.Length; rival++)
            if (rival != person && rival != holder && (ours.Relations[rival] & 3) == 1)
            {
                if (ours.MartialMight < participants[rival].MartialMight * 4)
                    forecast.RivalWarsScore++;
                if (participants[rival].MartialMight > ours.MartialMight)
                    forecast.RivalWarsScore++;
            }
        forecast.MightScore = theirs.MartialMight < ours.MartialMight ? -1 : 0;
        // A long peace raises their mood.
        forecast.PeaceScore = forecast.AtPeace
            ? DiplomacyRules.PeaceAttitudeBonus(DiplomacyRules.PeaceUnits(participants, holder, person)) : 0;
        // Attitude is the sum of the five scores: aggression, vendetta, rival wars, might and
        // peace trust.
        forecast.Attitude =
            forecast.CharacterScore + forecast.VendettaScore + forecast.RivalWarsScore
            + forecast.MightScore + forecast.PeaceScore;

        int peaceCalm = forecast.AtPeace ? 0 : 1;
        // Even a good attitude cannot calm the holder while envy is active and has no ease yet.
        if (hostile && peaceCalm < forecast.Attitude && envyYields)
        {
            hostile = false;
            forecast.CalmingReasons.Add("Their good attitude outweighs it.");
        }
        // A republic or better avoids war with a foe more than two-thirds as strong,
        // unless it holds a vendetta.
        if (hostile && ours.RegimeKind >= 4 && !vendetta
            && 3 * theirs.MartialMight > 2 * ours.MartialMight && envyYields)
        {
            hostile = false;
            forecast.CalmingReasons.Add("Their republic avoids a war with us.");
        }
        // Hostile at peace against a stronger foe, or under vendetta: they plot to
        // break the treaty, unless that foe is 1.5x stronger without a vendetta.
        if (hostile && forecast.AtPeace
            && (ours.MartialMight < theirs.MartialMight || vendetta))
        {
            hostile = false;
            // Hostility at peace turns into a betrayal plan unless the person is 1.5x stronger
            // without a vendetta. Results 0 and 1 both count as plotting.
            if (DiplomacyRules.WeighBreakingPeace(DiplomacyRules.PeaceUnits(participants, holder, person),
                    ours.MartialMight, theirs.MartialMight, vendetta) >= 0)
                forecast.PlansBetrayal = true;
            else
                forecast.CalmingReasons.Add("Our army is 1.5x stronger: they keep the treaty.");
        }
        if (ourForces)
            forecast.HostileReasons.Add("Our armies face each other.");
        if (vendettaHolds)
            forecast.HostileReasons.Add("Vendetta: they want revenge.");
        if (envyActive)
            forecast.HostileReasons.Add("We lead the world without nukes.");
        if (fear > 0)
            forecast.CalmingReasons.Add("Our troops near their cities.");
        if (forecast.RivalWarsScore > 0)
            forecast.CalmingReasons.Add("They are busy fighting rivals.");
        if (forecast.PeaceScore > 0)
            forecast.CalmingReasons.Add("They trust our long peace.");

        forecast.Hostile = hostile;
        forecast.Fear = fear;
        // Tribute is reported only while hostile, so a calmed holder shows 0.
        forecast.Tribute = hostile ? tribute : 0;
        forecast.OffersPeace = !hostile && !forecast.AtPeace;
        // Gold paid to buy peace: (2 * fear - 4) fifties, capped by the holder's gold. For
        // example, fear 4 with 500 gold gives 200.
        forecast.PeaceGold = forecast.AtPeace || vendetta ? 0
            : Math.Clamp(fear * 2 - 4, 0, ours.Gold / 50) * 50;
        forecast.UnderPeaceGold = forecast.AtPeace && theirs.RegimeKind < 4
            ? Math.Clamp(fear, 0, ours.Gold / 50) * 50 : 0;
        // Only a holder with more than six advances refuses an exchange while hostile or while bit
        // 0x20 is set.
        bool exchangeBlocked = ((relation & 0x20) != 0 || hostile)
            && holderTechnologies > 6;
        forecast.OffersExchange = !exchangeBlocked
            && personTechnologies >= holderTechnologies
            && holderKnowsNewTechnology;
        return forecast;
    }
}
