using System.Globalization;

namespace Civ_1_5_Remastered.GameModel.Rules;

/// Files the Embassy Report's Conditions page: one line for each diplomatic
/// condition, marked once settled, in the order they are weighed - envy, our
/// armies facing one another, their vendetta, nuclear weapons, army might against
/// 3x and 1.5x, the mood against calm, the treaty and its trust, their fear of our
/// troops, then the verdict. Every number comes from the forecast.
public static class DiplomacyConditions
{
    /// <summary>
    /// Each line carries 1 when the condition favours us, -1 when it counts against us and 0 for a
    /// plain reading; conditional lines are added only when they apply.
    /// </summary>
    public static List<(string Text, int Value)> Lines(DiplomacyForecast forecast)
    {
        List<(string Text, int Value)> found = [];

        if (!forecast.EnvyActive)
            found.Add(("Envy of the world leader: no.", 1));
        else if (forecast.EnvyEase >= 2)
            found.Add(("Envy of the leader: gone, 60+ turns of peace.", 1));
        else if (forecast.EnvyEase == 1)
            found.Add(("Envy of the leader: good mood can beat it.", 0));
        else
            found.Add(("Envy: we lead after turn 200 without nukes.", -1));

        found.Add(forecast.ArmiesFacing
            ? ("Our armies face each other on a continent.", -1)
            : ("No armies facing each other.", 1));

        found.Add(forecast.VendettaTurns > 0
            ? ("Vendetta: " + forecast.VendettaTurns + " turns left.", -1)
            : ("No vendetta against us.", 1));
        // When neither side holds nuclear weapons no line is added; when both do, the deterrence
        // line shows.
        if (forecast.TheirNukesOnly)
            found.Add(("They have nuclear weapons, we don't.", -1));
        else if (forecast.OurNukes)
            found.Add(("Our nuclear weapons deter them.", 1));

        found.Add(("Army: ours " + forecast.OurMight + ", theirs " + forecast.TheirMight
            + " (" + Ratio(forecast.OurMight, forecast.TheirMight) + ").", 0));
        // The bound is strictly more than three times: with their might 5 we need 16.
        int overwhelming = 3 * forecast.TheirMight + 1;
        found.Add(("  Over 3x ends all hostility (" + overwhelming + "+).",
            forecast.OurMight >= overwhelming ? 1 : -1));
        if (forecast.AtPeace)
        {
            // This is the same bound WeighBreakingPeace uses, 2 x ours >= 3 x theirs. With their
            // might 5 it gives 8, and 16 >= 15.
            int treaty = (3 * forecast.TheirMight + 1) / 2;
            bool keeps = forecast.VendettaTurns == 0 && forecast.OurMight >= treaty;
            string note = forecast.VendettaTurns > 0
                ? "  1.5x keeps treaty, not under vendetta."
                : "  1.5x keeps them to the treaty (" + treaty + "+).";
            found.Add((note, keeps ? 1 : -1));
        }

        // The mood must be strictly greater, so at Calm 1 a mood of exactly +1 still leaves the
        // demands standing.
        bool moodSettled = forecast.Attitude > forecast.Calm;
        found.Add(("Mood " + Signed(forecast.Attitude) + " must beat " + forecast.Calm
            + " to drop demands.", moodSettled ? 1 : -1));

        if (forecast.AtPeace)
        {
            // The age is kept in four-turn units and stops at fifteen, so fifteen reads as 60+.
            int units = forecast.PeaceUnits * 4;
            string span = forecast.PeaceUnits >= 15 ? "60+" : units.ToString(CultureInfo.InvariantCulture);
            found.Add(("Treaty " + span + " turns: trust "
                + Signed(DiplomacyRules.PeaceAttitudeBonus(forecast.PeaceUnits))
                + (forecast.PeaceUnits < 4 ? ", still protected." : "."), 1));
        }
        else
            found.Add(("No treaty: they may attack at any time.", -1));

        if (forecast.Fear > 0)
            found.Add(("Fear of our troops near their cities: " + forecast.Fear + ".", 1));

        found.Add((Verdict(forecast), forecast.Hostile || forecast.PlansBetrayal ? -1 : 1));
        return found;
    }

    /// An army against their army as a multiplier to one decimal ("2.4x"), or
    /// "no army" when they have none.
    public static string Ratio(int ours, int theirs)
    {
        if (theirs <= 0)
            return "no army";
        // The ratio truncates: 12 against 5 is 24 tenths, "2.4x"; 2 against 3 gives "0.6x".
        int tenths = ours * 10 / theirs;
        return (tenths / 10) + "." + (tenths % 10) + "x";
    }

    /// The line restating the engine's decision from the same forecast.
    private static string Verdict(DiplomacyForecast forecast)
    {
        if (forecast.Hostile)
            return "RESULT: hostile, tribute or war.";
        if (forecast.PlansBetrayal)
            return "RESULT: plotting to break the peace.";
        return forecast.AtPeace ? "RESULT: they keep the peace." : "RESULT: ready to sign peace.";
    }

    /// A value with its sign, "+" before a positive one.
    private static string Signed(int value)
        => value <= 0 ? value.ToString(CultureInfo.InvariantCulture) : "+" + value;
}
