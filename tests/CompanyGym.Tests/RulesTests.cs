/*
 * Checks the rule types on their own, without a running game: arrow input to a session, the
 * station tables and pass costs, throw speed by rank, perk replacement in a campaign, and how the
 * expedition book sums and pages its days.
 */
using System.Linq;
using CompanyGym;
using Xunit;

public class SessionTests
{
    /// <summary>
    /// Arrow codes passed to PressArrow.
    /// </summary>
    const int Left = 8592, Up = 8593, Right = 8594, Down = 8595;

    static GymSession Begin(int station, bool recovered = false)
    {
        var s = new GymSession { Station = station, Id = 7, Recovered = recovered };
        // Begins at time 0, so the set window is measured from 0.
        s.Begin(0);
        return s;
    }

    [Fact]
    public void ArrowsAnswerThePatternInsideTheSetWindow()
    {
        var s = Begin(0); // tier 1: "↑→↓"
        Assert.False(s.PressArrow(7, 1, Up, .2)); // the set opens 0.5 s after Begin
        Assert.True(s.PressArrow(7, 1, Up, 1));
        // A wrong arrow is still taken (true) but marks a mistake and resets the steps to 0.
        Assert.True(s.PressArrow(7, 1, Left, 1.1));
        Assert.True(s.Mistake);
        Assert.Equal(0, s.Steps);
        Assert.False(s.PressArrow(8, 1, Up, 1.2)); // another session id
        // The three pattern arrows in order solve the set, after which input is refused.
        foreach (int arrow in new[] { Up, Right, Down }) s.PressArrow(7, 1, arrow, 2);
        Assert.True(s.Solved);
        Assert.False(s.PressArrow(7, 1, Up, 2.5));
        Assert.False(Begin(0).PressArrow(7, 1, Up, 10.5)); // window closed
        Assert.False(Begin(0, recovered: true).PressArrow(7, 1, Up, 1)); // a recovered session takes no input
    }
}

public class RulesTests
{
    [Fact]
    public void StationTiersFollowTheBays()
    {
        for (int station = 0; station < GymRules.StationCount; station++)
        {
            // Tiers are 1-based, while the bay columns are 0-based.
            int tier = GymRules.StationTier(station);
            Assert.Equal(station, GymRules.Bays[(int)GymRules.Types[station] - 9, tier - 1]);
            // Each pattern holds two arrows more than the tier: 3 at tier 1, 5 at tier 3.
            Assert.Equal(2 + tier, GymRules.Sequence(station, 2).Length);
        }
        Assert.Equal(new[] { 20, 35, 20, -20 }, new[] { GymRules.PassCost(0, 1), GymRules.PassCost(1, 3), GymRules.PassCost(2, 3), GymRules.PassCost(3, 2) });
        Assert.Equal(0, GymRules.NextStation(GymPerk.Strongman, 0));
        // With station 0 done (mask 1), the next Strongman station is 2.
        Assert.Equal(2, GymRules.NextStation(GymPerk.Strongman, 1));
        // A full mask leaves no station, which reads as −1.
        Assert.Equal(-1, GymRules.NextStation(GymPerk.Strongman, GymRules.Mask(GymPerk.Strongman)));
    }

    [Fact]
    public void ThrowsScaleByRank()
    {
        // Rank 0, or a false flag, gives no speed.
        Assert.Equal(0, GymRewards.Speed(0, 1.25f, 1, true, 0, 1));
        Assert.Equal(0, GymRewards.Speed(3, 1.25f, 1, false, 0, 1));
        float full = GymRewards.Speed(3, 1.25f, 1, true, 0, 1);
        // Full rank gives 34 × √1.25 ≈ 38.013, checked to three decimals.
        Assert.Equal(34 * System.Math.Sqrt(1.25), full, 3);
        // Rank 1 must fall at least 1 inside the range between 1 and full speed.
        Assert.InRange(GymRewards.Speed(1, 1.25f, 1, true, 0, 1), 1, full - 1);
    }
}

public class CampaignTests
{
    [Fact]
    public void CompletingAnotherTypeReplacesThePerk()
    {
        var c = new GymCampaign();
        Assert.True(c.Complete("a", 0));
        Assert.True(c.Complete("a", 2));
        // Completing a station twice returns false and adds no level.
        Assert.False(c.Complete("a", 2));
        Assert.Equal(2, c.Player("a").Level);
        c.Complete("a", 6);
        var r = c.Player("a");
        // Station 6 is of another perk, so the level restarts at 1 and only bit 6 remains. Trips
        // is 3 after four calls, one of which was a repeat.
        Assert.Equal((GymPerk.Runner, 1, 1 << 6, 3), (r.Perk, r.Level, r.Stations, r.Trips));
    }
}

public class ExpeditionBookTests
{
    static ExpeditionBook TwoDays()
    {
        var book = new ExpeditionBook();
        var one = new ExpeditionDay { Day = 1, Moon = "Rock" };
        var a = one.Member("ka", "Ann");
        // Ann lands 12.5 with Bolt; 4 slides and 3 dodges give the later 3 / 4 and .75.
        a.Throws = 2; a.Land(12.5f, "Bolt"); a.Slides = 4; a.Dodges = 3;
        one.Member("kb", "Bob").Marches = 1;
        book.Finish(one);
        var two = new ExpeditionDay { Day = 2, Moon = "Dune" };
        var b = two.Member("kb", "Bob");
        b.Land(20, "Gear"); b.Stamina = 1.5f;
        book.Finish(two);
        return book;
    }

    [Fact]
    public void AnEmptyBookHasOnePage()
    {
        var page = new ExpeditionBook().Page(3, 2, false);
        // An empty book still reports one period and one person, but no cards.
        Assert.Equal((1, 1, null), (page.Periods, page.People, page.Cards));
        Assert.Equal("Return from a work moon to see the crew's results.", page.Empty);
    }

    [Fact]
    public void PagesSumTheCrewByDayAndByPerson()
    {
        var book = TwoDays();
        var all = book.Page(0, 0, false);
        // Two days give 3 periods and two people give 3 people, one more than each count.
        Assert.Equal((3, 3), (all.Periods, all.People));
        Assert.Equal("All expeditions (2)  /  Crew", all.Scope);
        // Bob's 20 beats Ann's 12.5 on the first card, and his 1.5 stamina shows as +1.5.
        Assert.Equal(new[] { "20.0 m", "3 / 4", "+1.5", "0" }, all.Cards.Select(c => c.Value));
        Assert.Equal("Bob\nGear", all.Cards[0].Detail);
        Assert.Equal(.75f, all.SlideSuccess);

        var first = book.Page(4, 1, true); // 4 wraps to day 1; Ann is first by name
        Assert.Equal("Dzień 1 · Rock  /  Ann", first.Scope);
        // With the flag set, labels are in Polish and decimals use a comma.
        Assert.Equal("12,5 m", first.Cards[0].Value);
        Assert.Equal("Rzuty 2  ·  Trafienia łopatą 0\nBolt", first.Cards[0].Detail);

        book.Returned = true;
        book.Finish(new ExpeditionDay { Day = 3, Moon = "Ice" });
        // Once Returned is set, finishing a third day leaves 2 periods rather than 4.
        Assert.Equal(2, book.Page(0, 0, false).Periods);
    }
}
