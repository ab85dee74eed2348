using System.IO;
using System.Linq;
using CompanyGym;
using Example;
using Xunit;

// Jobs 19-22 through the example host: save/load/reset, work days, death, the stats terminal and crew report.
public class CampaignHostTests : HostTest
{
    const string Key = "CompanyGym.v1", Me = "player:Host";
    const string Book = "[{\"Day\":1,\"Moon\":\"Vow\",\"Crew\":{\"player:Host\":{\"Name\":\"Host\",\"Item\":\"Bolt\",\"Throws\":2,\"Range\":12.5,\"Slides\":4,\"Dodges\":3}}}]";

    static GymCampaign Saved(string slot = Host.SaveFile) => GymJson.Read<GymCampaign>(ES3.Load<string>(Key, slot));

    // The host trained: Strongman I (bench press) with `trips` left, after one work day.
    static string Trained(int trips, string days = "[]") =>
        "{\"Schema\":2,\"WorkDays\":1,\"Players\":[{\"Key\":\"player:Host\",\"Perk\":9,\"Level\":1,\"Stations\":1,\"Trips\":" + trips + "}],\"Reports\":{\"Days\":" + days + "}}";

    void Seed(object entry, string slot = Host.SaveFile)
    {
        ES3.SaveFolder = Path.Combine(Game, "Saves");
        ES3.Save(Key, entry, slot);
    }

    [Fact]
    public void ACampaignSavedOnOneStartLoadsOnTheNextAndResetDeletesIt()
    {
        Start();
        Run("land moon Vow", "endday");
        Start();
        Assert.Contains("Gym campaign loaded: 1 work days, 1 players.", Log.ToString());
        Run("resetsave");
        Assert.False(ES3.KeyExists(Key, Host.SaveFile));
        Run("save"); // the fresh campaign has nothing to write yet
        Assert.False(ES3.KeyExists(Key, Host.SaveFile));
    }

    [Fact]
    public void AWorkDayAfterAMoonLandingLowersTripsAndRecordsTheDay()
    {
        Seed(Trained(2));
        Start();
        // Days without a work moon: in orbit, and at the company.
        Run("endday");
        Run("land company"); Run("endday");
        Assert.DoesNotContain("Gym decay", Log.ToString());
        Assert.Equal((1, 2), (Saved().WorkDays, Saved().Player(Me).Trips));
        Run("land moon Vow"); Run("endday");
        Assert.Contains("Gym decay: completed work day 2", Log.ToString());
        var saved = Saved();
        var day = Assert.Single(saved.Reports.Days);
        Assert.Equal((2, "Vow", "Host"), (day.Day, day.Moon, day.Crew[Me].Name));
        Assert.Equal((GymPerk.Strongman, 1), (saved.Player(Me).Perk, saved.Player(Me).Trips));
        Run("land moon Adamance"); Run("endday");
        var r = Saved().Player(Me);
        Assert.Equal((GymPerk.None, 0, 0, 0), (r.Perk, r.Level, r.Stations, r.Trips));
        Assert.Equal(2, Saved().Reports.Days.Count);
    }

    [Fact]
    public void DeathTakesATrainedPlayersLevelAndWorkoutAndSaves()
    {
        Start();
        // An untrained player has nothing to forfeit: nothing is written.
        Run("die");
        Assert.False(ES3.KeyExists(Key, Host.SaveFile));
        Host.Player.Revive(Host.Spawn);
        Seed(Trained(2), "Trained");
        GameNetworkManager.Instance.currentSaveFileName = "Trained";
        Run("land company", "credit 20", "goto Pass 1", "interact", "goto bench press", "interact", "wait 1");
        Assert.NotNull(GymPlugin.Instance.Sessions[0]);
        Run("die");
        Assert.Null(GymPlugin.Instance.Sessions[0]);
        var r = Saved("Trained").Player(Me);
        Assert.Equal((GymPerk.None, 0, 0, 0), (r.Perk, r.Level, r.Stations, r.Trips));
    }

    [Fact]
    public void TheStatsTerminalShowsTheRecordAndPagesTheCrewReport()
    {
        Seed(Trained(2, Book));
        Start();
        Run("land company");
        Run("goto Your stats");
        string stats = Run("interact", "show");
        foreach (string label in new[] { "Strongman  1/3", "Expeditions left: 2", "HP   100 / 100", "-33.3%  Load penalty / +33.3%  Shovel damage / -5%  Walk speed / ≈16 m  Scrap throw range", "[x]  Bench press / [ ]  Shoulder press / [ ]  Deadlift" })
            Assert.Contains("label: " + label + "\n", stats);
        Run("goto Crew report");
        string crew = Run("interact", "show");
        // The Book's one day: Host threw the Bolt 12.5 m and was protected in 3 of 4 slides.
        foreach (string label in new[] { "All expeditions (1)  /  Crew", "Longest throw", "12.5 m", "Host / Bolt", "Protected slides", "3 / 4", "Marches 0  ·  Crew 0" })
            Assert.Contains("label: " + label + "\n", crew);
        Run("goto Expedition");
        Assert.Contains("label: Day 1 · Vow  /  Crew\n", Run("interact", "show"));
        Run("goto Player");
        Assert.Contains("label: Day 1 · Vow  /  Host\n", Run("interact", "show"));
        // Walking away closes it: back at the terminal, the welcome face shows.
        Run("walk -1 0 3");
        string back = Run("goto Your stats", "show");
        Assert.Contains("label: View your training record\n", back);
        Assert.DoesNotContain("CREW REPORT", back);
    }

    [Fact]
    public void AnUnreadableOrInconsistentGymEntryIsRefusedAndNeverOverwritten()
    {
        const string bad = "{\"Schema\":2,\"Players\":[{\"Key\":\"player:Host\",\"Perk\":9,\"Level\":2,\"Stations\":1,\"Trips\":3}]}";
        Seed(bad);
        int Refusals() => Log.ToString().Split("Gym save could not be read; refusing to overwrite it.").Length - 1;
        Start();
        Assert.Equal(1, Refusals());
        Run("land moon Vow", "endday", "save", "die");
        Assert.DoesNotContain("Gym decay", Log.ToString());
        Assert.Equal(bad, ES3.Load<string>(Key, Host.SaveFile));
        Host.Player.Revive(Host.Spawn);
        // The same load path (a change of save file) refuses every other unreadable form: not JSON, null, not a string,
        // nested deeper than 16, a null or nameless record, a key twice, an unknown schema, more trips than a perk holds, a station of another perk.
        var forms = new object[] { "not json", "null", new { Schema = 2 }, string.Concat(Enumerable.Repeat("{\"X\":", 20)) + "0" + new string('}', 20),
            "{\"Players\":[null]}", "{\"Players\":[{\"Key\":\"\"}]}", "{\"Players\":[{\"Key\":\"a\"},{\"Key\":\"a\"}]}", "{\"Schema\":3,\"Players\":[]}",
            "{\"Players\":[{\"Key\":\"a\",\"Perk\":9,\"Level\":1,\"Stations\":1,\"Trips\":4}]}", "{\"Players\":[{\"Key\":\"a\",\"Perk\":9,\"Level\":1,\"Stations\":64,\"Trips\":3}]}" };
        for (int i = 0; i < forms.Length; i++)
        {
            Seed(forms[i], "Bad" + i);
            GameNetworkManager.Instance.currentSaveFileName = "Bad" + i;
            Host.Frames(3);
            Assert.Equal(i + 2, Refusals());
        }
        // A schema-1 entry is migrated on load.
        Seed("{\"Schema\":1,\"WorkDays\":2,\"Players\":[{\"Key\":\"player:Host\",\"Perk\":5,\"Level\":3}]}", "Old");
        GameNetworkManager.Instance.currentSaveFileName = "Old";
        Host.Frames(3);
        Assert.Contains("Gym campaign loaded: 2 work days, 1 players.", Log.ToString());
        Assert.Equal((GymPerk.Runner, 3, 3), (GymPlugin.Instance.PerkOf(0), GymPlugin.Instance.LevelOf(0), GymPlugin.Instance.TripsOf(0)));
        // Reset deletes a refused entry; a fresh campaign then loads.
        GameNetworkManager.Instance.currentSaveFileName = Host.SaveFile;
        Run("resetsave");
        Assert.False(ES3.KeyExists(Key, Host.SaveFile));
        Assert.EndsWith("Gym campaign loaded: 0 work days, 0 players.", Log.ToString().Split('\n').Last(l => l.Contains("Gym campaign")).TrimEnd());
    }
}
