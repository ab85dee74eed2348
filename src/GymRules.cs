/*
 * Holds the gym's fixed rules and the saved per-player progress that those rules check. Twelve
 * stations are split across four perks by Types, and Bays orders each perk's three stations into
 * tiers; the tier sets how long each station's arrow sequence is. GymBonus scales effect values by
 * a rank out of MaxLevel. GymCampaign keeps one GymRecord per key: Complete grants a station and
 * its perk, EndWorkDay counts down the perk's remaining trips, and Death and EndGymVisit reset
 * state. Validate upgrades schema 1 saves and rejects records whose level, station bits, perk and
 * trips disagree.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CompanyGym;

public static class GymRules
    {
        public const int MaxLevel = 3, StationCount = 12, SeriesCount = 3, PerkTrips = 3;
        public const double SeriesSeconds = 10, RestSeconds = 1.25;

        /// <summary>
        /// True once at least five seconds have passed since seatedAt; both values must come from
        /// the same clock.
        /// </summary>
        public static bool HasRested(double seatedAt, double now)
        {
            return now - seatedAt >= 5;
        }

        /// <summary>
        /// Display names indexed by station number, like Types; NamesEn holds the same twelve
        /// entries in English.
        /// </summary>
        public static readonly string[] NamesPl =
        {
            "Wyciskanie sztangi", "Martwy ciąg", "Maszyna na barki",
            "Hantle — oba ramiona", "Przysiady ze sztangą", "Podciąganie", "Bieżnia",
            "Równoważnia", "Wskoki na skrzynię", "Ergometr wioślarski",
            "Rower stacjonarny", "Orbitrek"
        };

        public static readonly string[] NamesEn =
        {
            "Bench press", "Deadlift", "Shoulder press", "Dumbbell curls",
            "Barbell squats", "Pull-ups", "Treadmill",
            "Balance beam", "Box jumps", "Rowing machine", "Exercise bike",
            "Elliptical"
        };
        /// <summary>
        /// Perk of each station, indexed by station number 0 to 11. Mask, Complete and the schema 1
        /// migration all read it, and each of the four perks appears exactly three times.
        /// </summary>
        public static readonly GymPerk[] Types =
        {
            GymPerk.Strongman, GymPerk.Strongman, GymPerk.Strongman,
            GymPerk.Agile, GymPerk.Runner, GymPerk.Agile,
            GymPerk.Runner, GymPerk.Agile, GymPerk.Runner,
            GymPerk.Distance, GymPerk.Distance, GymPerk.Distance
        };
        /// <summary>
        /// One row per perk, each listing that perk's three stations in tier order, with the first
        /// column as tier 1. Rows are chosen by the perk's numeric value minus 9, so the row order
        /// must follow the perk values. Every station must appear in its own perk's row, or
        /// StationTier throws.
        /// </summary>
        public static readonly int[,] Bays = { { 0, 2, 1 }, { 6, 4, 8 }, { 10, 9, 11 }, { 3, 7, 5 } };
        /// <summary>
        /// Cumulative price of pass tiers 0 to 3, so an upgrade is charged by the difference.
        /// </summary>
        static readonly int[] PassPrices = { 0, 20, 35, 55 };

        public static int StationTier(int station)
        {
            // Finds the station's column in its perk's row. For example, station 4 sits second in
            // row {6, 4, 8}, which gives tier 2.
            var bay = (int)Types[station] - 9;
            for (var tier = 0; tier < 3; tier++)
                if (Bays[bay, tier] == station) return tier + 1;
            throw new InvalidOperationException("Station missing from its training bay.");
        }
        /// <summary>
        /// Price to go from the current tier to the requested one: 1 to 3 costs 55 - 20 = 35. A
        /// lower requested tier gives a negative result, and tiers outside 0 to 3 throw from the
        /// array index.
        /// </summary>
        public static int PassCost(int current, int requested)
        { return PassPrices[requested] - PassPrices[current]; }
        /// <summary>
        /// Returns the lowest-tier station of the perk whose bit is clear in completed, or -1 once
        /// all three are set. With Strongman and only station 0 done, it returns 2.
        /// </summary>
        internal static int NextStation(GymPerk type, int completed)
        {
            var bay = (int)type - 9;
            for (var tier = 0; tier < 3; tier++)
            {
                var station = Bays[bay, tier];
                if ((completed & 1 << station) == 0) return station;
            }
            return -1;
        }

        public static string PassName(int tier, bool pl)
        {
            switch (tier)
            {
                case 1: return pl ? "Podstawowy" : "Beginner";
                case 2: return pl ? "Średniozaawansowany" : "Intermediate";
                case 3: return pl ? "Zaawansowany" : "Advanced";
                default: return pl ? "Brak" : "None";
            }
        }
        public static string TypeName(GymPerk type, bool pl)
        {
            switch (type)
            {
                case GymPerk.Strongman: return pl ? "Siłacz" : "Strongman";
                case GymPerk.Runner: return pl ? "Sprinter" : "Sprinter";
                case GymPerk.Distance: return pl ? "Długodystansowiec" : "Endurance athlete";
                case GymPerk.Agile: return pl ? "Atleta" : "Athlete";
                default: return pl ? "Brak typu" : "Untrained";
            }
        }

        /// <summary>
        /// Bit mask of every station whose perk equals type. Strongman covers stations 0 to 2,
        /// value 7; a perk that owns no station gives 0.
        /// </summary>
        public static int Mask(GymPerk type)
        {
            var mask = 0;
            for (var station = 0; station < StationCount; station++)
                if (Types[station] == type) mask |= 1 << station;
            return mask;
        }
        public static int Count(int mask)
        {
            var count = 0;
            // Counts set bits by shifting right. A negative mask skips the loop and counts as 0,
            // which is why Validate checks Stations < 0 separately.
            for (; mask > 0; mask >>= 1) count += mask & 1;
            return count;
        }
        public static bool IsType(GymPerk perk)
        {
            // Numeric range test between Strongman and Agile; any perk value outside that range
            // returns false.
            return perk >= GymPerk.Strongman && perk <= GymPerk.Agile;
        }

        /// <summary>
        /// Built through StationTier, which reads Types and Bays. Static fields initialise in text
        /// order, so this line must stay below those two arrays, or they would still be null here.
        /// </summary>
        static readonly string[,] sequences = BuildSequences();
        static string[,] BuildSequences()
        {
            var built = new[,]
            {
                { "↑→↓←↑", "←↑→↓←", "↓←↑→↓" }, { "↓↑→←↑", "←→↓↑←", "→↓←↑→" },
                { "↑←↓→↑", "→↑↓←→", "↓→↑←↓" }, { "←→↑↓←", "↓↑←→↓", "→↓↑←→" },
                { "↓↑↓→←", "↑→←↓↑", "←↓→↑←" }, { "↑↑↓←→", "→←↑↓↑", "↓→→↑←" },
                { "→↑←↓→", "↓→←↑↓", "↑↓→←↑" }, { "←↑↓→←", "→↓↑←→", "↑←→↓↑" },
                { "↑→↑←↓", "↓←→↑↑", "←↑↓→↑" }, { "←↓↑→←", "↑↓←→↑", "→↑←↓→" },
                { "↑↓←→↑", "→←↓↑→", "↓↑→←↓" }, { "→↑↓←→", "←↓←↑→", "↑←↓→↓" }
            };
            for (var station = 0; station < StationCount; station++)
            {
                // Each arrow sequence keeps 2 + tier characters, so tier 1 stations get 3 arrows
                // and tier 3 stations keep all 5.
                var length = 2 + StationTier(station);
                for (var set = 0; set < SeriesCount; set++)
                    built[station, set] = built[station, set].Substring(0, length);
            }
            return built;
        }
        public static bool ValidStation(int station)
        {
            return station >= 0 && station < StationCount;
        }
        public static string Sequence(int station, int set)
        {
            // No bounds check here: station must be 0 to 11 (see ValidStation) and set must be 0
            // to 2.
            return sequences[station, set];
        }
    }
    internal static class GymBonus
    {
        internal const int
            WeightRelief = 100, WalkPenalty = 15, Sprint = 21, SlopeRelief = 45,
            SprintExpense = 12, JumpHeight = 30, QuietSteps = 45, LoadPenalty = 15,
            StaminaSaving = 52, UnderwaterTime = 100;
        internal const float
            AbilityCost = .06f, SlideCooldown = 24, MarchCooldown = 45,
            SlideGain = .2f, RecoveryLoss = .4f;

        internal static float SlideSeconds(int rank)
        {
            // Zero at rank 0 or below, otherwise 0.8 s plus 0.4 s per rank: rank 1 gives 1.2 s and
            // rank 3 gives 2.0 s.
            return rank <= 0 ? 0 : .8f + RecoveryLoss * rank;
        }
        internal static int MarchSeconds(int rank) { return 4 * rank; }
        internal static float AccelerationDelay(int rank) { return .1f * rank; }
        internal static float LedgeReach(int rank) { return .25f * rank; }
        internal static int ThrowRange(int rank) { return 16 * rank; }
        internal static float Part(int rank, int percent)
        {
            // Scales a percentage by rank over MaxLevel into a fraction: rank 2 with 21 gives 0.21
            // * 2/3 = 0.14.
            return percent / 100f * (rank / (float)GymRules.MaxLevel);
        }
    }
    /// <summary>
    /// Level, Stations, Perk, Trips and Key are saved. Pass and FinishedSets carry JsonIgnore and
    /// live only for the current visit. Stations holds one bit per station number.
    /// </summary>
    [Serializable]
    public sealed class GymRecord
    {
        public int Level;
        public int Stations;
        [JsonIgnore] public int Pass;
        public GymPerk Perk;
        public int Trips;
        public string Key = "";
        /// <summary>
        /// One byte per station. Complete clears its own station's entry, while EndGymVisit and
        /// Death clear all of them.
        /// </summary>
        [JsonIgnore] internal readonly byte[] FinishedSets = new byte[GymRules.StationCount];
    }
    [Serializable]
    public sealed class GymCampaign
    {
        /// <summary>
        /// Schema 2 is the current layout; Validate migrates schema 1 and rejects anything else.
        /// </summary>
        public int Schema = 2, WorkDays;
        public List<GymRecord> Players = new List<GymRecord>();
        /// <summary>
        /// JsonProperty makes Newtonsoft serialize this internal field along with the public ones.
        /// </summary>
        [JsonProperty] internal ExpeditionBook Reports = new ExpeditionBook();
        public GymRecord Player(string key)
        {
            // A null or empty key throws. Otherwise the record is found by exact key with a linear
            // scan, and an empty record is created and appended when none matches.
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Missing player identity.", nameof(key));
            foreach (var player in Players) if (player.Key == key) return player;
            var added = new GymRecord { Key = key };
            Players.Add(added);
            return added;
        }
        public bool Complete(string key, int station)
        {
            // Invalid stations return false before any record is looked up or created.
            if (!GymRules.ValidStation(station)) return false;
            var player = Player(key);
            var type = GymRules.Types[station];
            // Finishing a station of a different perk discards the old station bits first, so a
            // record only ever holds one perk's stations.
            if (player.Perk != type) player.Stations = 0;
            player.Perk = type;
            var added = (player.Stations & 1 << station) == 0;
            player.Stations |= 1 << station;
            player.Level = GymRules.Count(player.Stations);
            // Trips refill to PerkTrips even when the station was already done; the result is true
            // only when the bit was new.
            player.Trips = GymRules.PerkTrips;
            player.FinishedSets[station] = 0;
            return added;
        }
        public void EndGymVisit()
        {
            foreach (var player in Players)
            {
                // Only the per-visit fields are reset here; saved progress is untouched.
                player.Pass = 0;
                Array.Clear(player.FinishedSets, 0, player.FinishedSets.Length);
            }
        }
        public void EndWorkDay()
        {
            // Spends one trip per player that has trips left. The player whose count reaches zero
            // loses perk, stations and level: after Complete sets 3 trips, the third call clears
            // the perk unless Complete runs again in between.
            WorkDays++;
            foreach (var player in Players)
            {
                if (player.Trips <= 0) continue;
                if (--player.Trips == 0)
                {
                    player.Perk = GymPerk.None;
                    player.Stations = 0;
                    player.Level = 0;
                }
            }
        }
        public void Death(string key)
        {
            // Creates the record if it is missing, then wipes progress, trips and finished sets;
            // Pass is left as it is.
            var player = Player(key);
            player.Level = 0;
            player.Stations = 0;
            player.Perk = GymPerk.None;
            player.Trips = 0;
            Array.Clear(player.FinishedSets, 0, player.FinishedSets.Length);
        }
        public static bool ValidPerk(GymPerk perk, int trips)
        {
            // None must have zero trips; a trained perk needs between 1 and PerkTrips trips.
            return perk == GymPerk.None ? trips == 0 :
                   GymRules.IsType(perk) && trips > 0 && trips <= GymRules.PerkTrips;
        }
        public void Validate()
        {
            // Schema 1 data is rewritten in place and Schema becomes 2; the checks below then
            // throw on the first bad record instead of repairing it.
            if (Schema == 1 && Players != null)
            {
                foreach (var player in Players)
                {
                    if (player == null) throw new InvalidOperationException("Missing legacy gym record.");
                    var old = (int)player.Perk;
                    // A schema 1 perk value of 1 to 8 is read here as a station number plus one.
                    // Other values fall back to Strongman when the player had a level, otherwise
                    // to None.
                    var perk = old > 0 && old <= 8 ? GymRules.Types[old - 1] :
                               player.Level > 0 ? GymPerk.Strongman : GymPerk.None;
                    // Trained players get their level clamped to 1..MaxLevel; None gets 0.
                    var level = perk == GymPerk.None ? 0 : Math.Max(1, Math.Min(GymRules.MaxLevel, player.Level));
                    player.Stations = 0;
                    player.Level = level; player.Perk = perk;
                    // Trips are zero when there is no level. Otherwise the saved count is capped
                    // at PerkTrips, or set to full PerkTrips when none was saved.
                    player.Trips = level == 0 ? 0 : player.Trips > 0 ? Math.Min(GymRules.PerkTrips, player.Trips) : GymRules.PerkTrips;
                    // Rebuilds Stations so that the bit count equals the level: the old station's
                    // bit goes in first, then the lowest-numbered stations of the perk. Old value
                    // 5 maps to station 4 (Runner), and level 2 then sets bits 4 and 6. Each perk
                    // has three stations and level is at most 3, so the fill always completes.
                    if (old > 0 && old <= 8 && level > 0) { player.Stations = 1 << (old - 1); level--; }
                    for (var station = 0; station < GymRules.StationCount && level > 0; station++)
                        if (GymRules.Types[station] == perk && (player.Stations & 1 << station) == 0)
                        { player.Stations |= 1 << station; level--; }
                }
                Schema = 2;
            }
            // Any schema other than 2 that reaches here is rejected, as are negative days, a
            // missing list or more than 1024 players.
            if (Schema != 2 || WorkDays < 0 || Players == null || Players.Count > 1024)
                throw new InvalidOperationException("Unsupported or invalid gym save.");
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var player in Players)
            {
                // Each record needs a unique, non-empty key under ordinal comparison and a pass of
                // 0 to 3. Its level must equal its bit count and stay within MaxLevel, its bits
                // must come only from its perk's stations within twelve bits, its perk must be
                // None exactly when level is 0, and ValidPerk must accept its trips.
                if (player == null || string.IsNullOrEmpty(player.Key) || !keys.Add(player.Key) ||
                    player.Pass < 0 || player.Pass > 3 || player.Level < 0 || player.Level > GymRules.MaxLevel ||
                    player.Level != GymRules.Count(player.Stations) ||
                    (player.Stations & ~GymRules.Mask(player.Perk)) != 0 ||
                    (player.Perk == GymPerk.None) != (player.Level == 0) ||
                    player.Stations < 0 || player.Stations >= 1 << GymRules.StationCount ||
                    !ValidPerk(player.Perk, player.Trips))
                    throw new InvalidOperationException("Invalid gym player record.");
            }
        }
    }
