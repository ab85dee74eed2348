using System;
using System.IO;
using System.Linq;
using CompanyGym;
using Example;
using Xunit;

// Jobs 19-22 through the example host: save/load/reset, work days, death, the stats terminal and crew report.
public class CampaignHostTests
{
    const string Key = "CompanyGym.v1", Me = "player:Host";
    const string Book = "[{\"Day\":1,\"Moon\":\"Vow\",\"Crew\":{\"player:Host\":{\"Name\":\"Host\",\"Item\":\"Bolt\",\"Throws\":2,\"Range\":12.5,\"Slides\":4,\"Dodges\":3}}}]";

    static string NewGame() => Path.Combine(Path.GetTempPath(), "company-gym-" + Guid.NewGuid().ToString("N"));
    static Host Start(string game, StringWriter log) => new Host(new Options { Game = game, Port = 0 }, log);
    static GymCampaign Saved(string slot = Host.SaveFile) => GymJson.Read<GymCampaign>(ES3.Load<string>(Key, slot));

    // The host trained: Strongman I (bench press) with `trips` left, after one work day.
    static string Trained(int trips, string days = "[]") =>
        "{\"Schema\":2,\"WorkDays\":1,\"Players\":[{\"Key\":\"player:Host\",\"Perk\":9,\"Level\":1,\"Stations\":1,\"Trips\":" + trips + "}],\"Reports\":{\"Days\":" + days + "}}";

    static void Seed(string game, object entry, string slot = Host.SaveFile)
    {
        ES3.SaveFolder = Path.Combine(game, "Saves");
        ES3.Save(Key, entry, slot);
    }

    // What `show` prints after this command.
    static string After(Host host, StringWriter log, string command)
    {
        host.Run(command);
        int at = log.GetStringBuilder().Length;
        host.Run("show");
        return log.ToString().Substring(at);
    }

    [Fact]
    public void ACampaignSavedOnOneStartLoadsOnTheNextAndResetDeletesIt()
    {
        string game = NewGame();
        var log = new StringWriter();
        using (var host = Start(game, log)) { host.Run("land moon Vow"); host.Run("endday"); }
        using (var host = Start(game, log))
        {
            Assert.Contains("Gym campaign loaded: 1 work days, 1 players.", log.ToString());
            host.Run("resetsave");
            Assert.False(ES3.KeyExists(Key, Host.SaveFile));
            host.Run("save"); // the fresh campaign has nothing to write yet
            Assert.False(ES3.KeyExists(Key, Host.SaveFile));
        }
        Directory.Delete(game, true);
    }

    [Fact]
    public void AWorkDayAfterAMoonLandingLowersTripsAndRecordsTheDay()
    {
        string game = NewGame();
        Seed(game, Trained(2));
        var log = new StringWriter();
        using (var host = Start(game, log))
        {
            // Days without a work moon: in orbit, and at the company.
            host.Run("endday");
            host.Run("land company"); host.Run("endday");
            Assert.DoesNotContain("Gym decay", log.ToString());
            Assert.Equal((1, 2), (Saved().WorkDays, Saved().Player(Me).Trips));
            host.Run("land moon Vow"); host.Run("endday");
            Assert.Contains("Gym decay: completed work day 2", log.ToString());
            var saved = Saved();
            var day = Assert.Single(saved.Reports.Days);
            Assert.Equal((2, "Vow", "Host"), (day.Day, day.Moon, day.Crew[Me].Name));
            Assert.Equal((GymPerk.Strongman, 1), (saved.Player(Me).Perk, saved.Player(Me).Trips));
            host.Run("land moon Adamance"); host.Run("endday");
            var r = Saved().Player(Me);
            Assert.Equal((GymPerk.None, 0, 0, 0), (r.Perk, r.Level, r.Stations, r.Trips));
            Assert.Equal(2, Saved().Reports.Days.Count);
        }
        Directory.Delete(game, true);
    }

    [Fact]
    public void DeathTakesATrainedPlayersLevelAndWorkoutAndSaves()
    {
        string game = NewGame();
        var log = new StringWriter();
        using (var host = Start(game, log))
        {
            // An untrained player has nothing to forfeit: nothing is written.
            host.Run("die");
            Assert.False(ES3.KeyExists(Key, Host.SaveFile));
            host.Player.Revive(Host.Spawn);
            Seed(game, Trained(2), "Trained");
            GameNetworkManager.Instance.currentSaveFileName = "Trained";
            foreach (string command in new[] { "land company", "credit 20", "goto Pass 1", "interact", "goto bench press", "interact", "wait 1" }) host.Run(command);
            Assert.NotNull(GymPlugin.Instance.Sessions[0]);
            host.Run("die");
            Assert.Null(GymPlugin.Instance.Sessions[0]);
            var r = Saved("Trained").Player(Me);
            Assert.Equal((GymPerk.None, 0, 0, 0), (r.Perk, r.Level, r.Stations, r.Trips));
        }
        Directory.Delete(game, true);
    }

    [Fact]
    public void TheStatsTerminalShowsTheRecordAndPagesTheCrewReport()
    {
        string game = NewGame();
        Seed(game, Trained(2, Book));
        var log = new StringWriter();
        using (var host = Start(game, log))
        {
            host.Run("land company");
            host.Run("goto Your stats");
            string stats = After(host, log, "interact");
            foreach (string label in new[] { "Strongman  1/3", "Expeditions left: 2", "HP   100 / 100", "-33.3%  Load penalty / +33.3%  Shovel damage / -5%  Walk speed / ≈16 m  Scrap throw range", "[x]  Bench press / [ ]  Shoulder press / [ ]  Deadlift" })
                Assert.Contains("label: " + label + "\n", stats);
            host.Run("goto Crew report");
            string crew = After(host, log, "interact");
            var page = Saved().Reports.Page(0, 0, false);
            foreach (string label in page.Cards.SelectMany(c => new[] { c.Title, c.Value, c.Detail.Replace("\n", " / ") }).Append(page.Scope))
                Assert.Contains("label: " + label + "\n", crew);
            Assert.Contains("label: 12.5 m\n", crew);
            host.Run("goto Expedition");
            Assert.Contains("label: Day 1 · Vow  /  Crew\n", After(host, log, "interact"));
            host.Run("goto Player");
            Assert.Contains("label: Day 1 · Vow  /  Host\n", After(host, log, "interact"));
            // Walking away closes it: back at the terminal, the welcome face shows.
            host.Run("walk -1 0 3");
            string back = After(host, log, "goto Your stats");
            Assert.Contains("label: View your training record\n", back);
            Assert.DoesNotContain("CREW REPORT", back);
        }
        Directory.Delete(game, true);
    }

    [Fact]
    public void AnUnreadableOrInconsistentGymEntryIsRefusedAndNeverOverwritten()
    {
        string game = NewGame();
        const string bad = "{\"Schema\":2,\"Players\":[{\"Key\":\"player:Host\",\"Perk\":9,\"Level\":2,\"Stations\":1,\"Trips\":3}]}";
        Seed(game, bad);
        var log = new StringWriter();
        int Refusals() => log.ToString().Split("Gym save could not be read; refusing to overwrite it.").Length - 1;
        using (var host = Start(game, log))
        {
            Assert.Equal(1, Refusals());
            foreach (string command in new[] { "land moon Vow", "endday", "save", "die" }) host.Run(command);
            Assert.DoesNotContain("Gym decay", log.ToString());
            Assert.Equal(bad, ES3.Load<string>(Key, Host.SaveFile));
            host.Player.Revive(Host.Spawn);
            // The same load path (a change of save file) refuses every other unreadable form: not JSON, null, not a string,
            // nested deeper than 16, a null or nameless record, more trips than a perk holds.
            var forms = new object[] { "not json", "null", new { Schema = 2 }, string.Concat(Enumerable.Repeat("{\"X\":", 20)) + "0" + new string('}', 20),
                "{\"Players\":[null]}", "{\"Players\":[{\"Key\":\"\"}]}", "{\"Players\":[{\"Key\":\"a\",\"Perk\":9,\"Level\":1,\"Stations\":1,\"Trips\":4}]}" };
            for (int i = 0; i < forms.Length; i++)
            {
                Seed(game, forms[i], "Bad" + i);
                GameNetworkManager.Instance.currentSaveFileName = "Bad" + i;
                host.Frames(3);
                Assert.Equal(i + 2, Refusals());
            }
            // A schema-1 entry is migrated on load.
            Seed(game, "{\"Schema\":1,\"WorkDays\":2,\"Players\":[{\"Key\":\"player:Host\",\"Perk\":5,\"Level\":3}]}", "Old");
            GameNetworkManager.Instance.currentSaveFileName = "Old";
            host.Frames(3);
            Assert.Contains("Gym campaign loaded: 2 work days, 1 players.", log.ToString());
            Assert.Equal((GymPerk.Runner, 3, 3), (GymPlugin.Instance.PerkOf(0), GymPlugin.Instance.LevelOf(0), GymPlugin.Instance.TripsOf(0)));
            // Reset deletes a refused entry; a fresh campaign then loads.
            GameNetworkManager.Instance.currentSaveFileName = Host.SaveFile;
            host.Run("resetsave");
            Assert.False(ES3.KeyExists(Key, Host.SaveFile));
            Assert.EndsWith("Gym campaign loaded: 0 work days, 0 players.", log.ToString().Split('\n').Last(l => l.Contains("Gym campaign")).TrimEnd());
        }
        Directory.Delete(game, true);
    }
}
