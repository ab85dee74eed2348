/*
 * Records each expedition day's per-crew results and turns them into a paged report. Each
 * ExpeditionDay holds one ExpeditionResult per crew key, filled through Member. Finish appends the
 * day to the book, first clearing the stored days when Returned is set. Page picks a period (all
 * days or one day) and a person (the whole crew or one member). It then merges each key's results
 * across the chosen days, sorts members by name, and builds four report cards. Each card either
 * names the leading member for a measure or shows the chosen member's own numbers, in Polish or
 * English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CompanyGym
{
    internal sealed class ExpeditionResult
    {
        public string Name;
        public string Item;
        public int Throws, Hits, Slides, Dodges;
        public int Climbs, Ropes, Rides, Marches;
        public float Range, Stamina;
        public HashSet<string> Riders = new HashSet<string>();
        public HashSet<string> Followers = new HashSet<string>();

        internal void Land(float metres, string item)
        {
            // Keeps only the farthest throw. The first call always sets it, even at 0 metres, so a
            // non-null Item is what marks "has a throw"; after that only a strictly longer
            // distance replaces it.
            if (Item != null && metres <= Range) return;
            Range = metres; Item = item;
        }

        /// <summary>
        /// Counters and Stamina add, the rider and follower sets union, and the longest throw wins
        /// through Land. Name is overwritten, so the last merged day's label is the one shown.
        /// </summary>
        internal void Add(ExpeditionResult other)
        {
            Throws += other.Throws; Hits += other.Hits;
            Slides += other.Slides; Dodges += other.Dodges;
            Climbs += other.Climbs; Ropes += other.Ropes;
            Rides += other.Rides; Marches += other.Marches;
            Stamina += other.Stamina;
            Riders.UnionWith(other.Riders);
            Followers.UnionWith(other.Followers);
            // Only a result that actually holds a throw may compete for the longest one.
            if (other.Item != null) Land(other.Range, other.Item);
            Name = other.Name;
        }
    }

    internal sealed class ExpeditionDay
    {
        public int Day;
        public string Moon;
        public Dictionary<string, ExpeditionResult> Crew =
            new Dictionary<string, ExpeditionResult>();

        /// <summary>
        /// Creates the key's result on first use and refreshes its Name on every call. A null or
        /// empty key yields null, so callers must check the return value.
        /// </summary>
        internal ExpeditionResult Member(string key, string name)
        {
            if (string.IsNullOrEmpty(key)) return null;
            ExpeditionResult result;
            if (!Crew.TryGetValue(key, out result))
                Crew[key] = result = new ExpeditionResult();
            result.Name = Label(name);
            return result;
        }

        /// <summary>
        /// A null or whitespace name becomes a dash. Otherwise control characters and angle
        /// brackets are dropped, at most 30 characters are kept, and the rest is trimmed. For
        /// example, "  &lt;b&gt;Ann&lt;/b&gt;" becomes "bAnn/b".
        /// </summary>
        internal static string Label(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "—";
            return new string(value
                    .Where(c => !char.IsControl(c) && c != '<' && c != '>')
                    .Take(30).ToArray()).Trim();
        }
    }

    internal sealed class ExpeditionBook
    {
        public List<ExpeditionDay> Days = new List<ExpeditionDay>();
        /// <summary>
        /// When true, the next Finish discards every stored day before adding the new one, and then
        /// clears the flag.
        /// </summary>
        public bool Returned;

        internal void Finish(ExpeditionDay day)
        {
            if (day == null) return;
            if (Returned) Days.Clear();
            Returned = false;
            Days.Add(day);
        }

        /// <summary>
        /// Period 0 means all days and k means Days[k-1]; person 0 means the whole crew and k means
        /// members[k-1]. Negative values clamp to 0 and large ones wrap. With 3 days, Periods is 4,
        /// so period 5 shows day 1 and period -2 shows all days.
        /// </summary>
        internal ReportPage Page(int period, int person, bool pl)
        {
            ReportPage page = new ReportPage { Periods = Days.Count + 1 };
            if (Days.Count == 0)
            {
                page.Scope = T("Pierwsza wyprawa przed wami", "Your first expedition awaits");
                page.Empty = T(
                    "Wyniki załogi pojawią się tu po powrocie.",
                    "Return from a work moon to see the crew's results.");
                return page;
            }

            period = Math.Max(0, period) % page.Periods;
            Dictionary<string, ExpeditionResult> totals =
                new Dictionary<string, ExpeditionResult>();
            // A single day is taken as a one-element range, so the same merge loop serves both
            // cases.
            IEnumerable<ExpeditionDay> source = period == 0 ?
                Days : Days.GetRange(period - 1, 1);
            foreach (ExpeditionDay day in source)
                foreach (var item in day.Crew)
                {
                    ExpeditionResult total;
                    if (!totals.TryGetValue(item.Key, out total))
                        totals[item.Key] = total = new ExpeditionResult();
                    total.Add(item.Value);
                }

            // Sorted by name without regard to case; the ordinal key breaks ties, so equal names
            // keep the same pager position on every call.
            List<ExpeditionResult> members = totals
                .OrderBy(p => p.Value.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Value).ToList();
            page.People = members.Count + 1;
            person = Math.Max(0, person) % page.People;

            string period_name = period == 0 ?
                T("Wszystkie wyprawy", "All expeditions") + " (" + Days.Count + ")" :
                T("Dzień ", "Day ") + Days[period - 1].Day + " · " + Days[period - 1].Moon;
            CultureInfo culture = pl ? CultureInfo.GetCultureInfo("pl-PL") : CultureInfo.InvariantCulture;
            bool crew = person == 0;
            page.Scope = period_name + "  /  " +
                (crew ? T("Załoga", "Crew") : members[person - 1].Name);

            // Ranking by -1 for "no throw" makes any member with a throw, even one of 0 m, beat
            // members without one. Throws plus hits then decides among equals.
            ExpeditionResult longest = Focus(
                r => r.Item == null ? -1 : r.Range, r => r.Throws + r.Hits);
            ExpeditionResult shield = Focus(r => r.Dodges, r => r.Slides);
            ExpeditionResult walker = Focus(r => r.Stamina, r => r.Marches);
            ExpeditionResult rider = Focus(r => r.Rides, r => r.Climbs + r.Ropes);
            // Only the crew view can be empty. This happens when the leader of every card shows no
            // throw, no counts and no stamina.
            if (crew && longest.Item == null &&
                longest.Throws + longest.Hits + shield.Slides + walker.Marches +
                    rider.Climbs + rider.Rides + rider.Ropes == 0 &&
                walker.Stamina <= 0)
            {
                page.Empty = T(
                    "Brak zarejestrowanych umiejętności w tym okresie.",
                    "No build abilities recorded for this period.");
                return page;
            }

            // Dodges per slide of the shown row, so 3 dodges on 4 slides gives 0.75. It is 0 when
            // there are no slides, which avoids a division by zero.
            page.SlideSuccess = shield.Slides > 0 ?
                (float)shield.Dodges / shield.Slides : 0;
            // When nobody in the crew rode a rope but someone climbed, the fourth card re-ranks by
            // climbs and shows climbs instead of rides.
            bool mantles = crew && rider.Rides == 0 && members.Any(m => m.Climbs > 0);
            if (mantles) rider = Focus(r => r.Climbs, r => r.Ropes);
            // Cards in order are longest throw, protected slides, crew stamina, and rope rides or
            // mantles. In the crew view, the throw card shows the item under the leader's name.
            // Otherwise it shows throw and hit counts, and the member view adds the item on its
            // own line.
            page.Cards = new[]
            {
                new ReportCard(
                    T("Najdalszy rzut", "Longest throw"),
                    longest.Item == null ? "—" :
                        longest.Range.ToString("0.0", culture) + " m",
                    Detail(longest, longest.Item != null ||
                        longest.Throws + longest.Hits > 0,
                        crew && longest.Item != null ?
                            longest.Item : T("Rzuty ", "Throws ") +
                            longest.Throws + "  ·  " + T("Trafienia łopatą ", "Shovel hits ") +
                            longest.Hits) +
                        (!crew && longest.Item != null ? "\n" + longest.Item : "")),
                new ReportCard(T("Wślizgi z unikiem", "Protected slides"),
                    shield.Dodges + " / " + shield.Slides,
                    Detail(shield, shield.Slides > 0,
                        T("Skuteczne / wszystkie", "Protected / total"))),
                new ReportCard(T("Stamina dla załogi", "Crew stamina"),
                    "+" + walker.Stamina.ToString("0.#", culture),
                    Detail(walker, walker.Marches > 0 || walker.Stamina > 0,
                        T("Marsze ", "Marches ") + walker.Marches + "  ·  " +
                        T("Osoby ", "Crew ") + walker.Followers.Count)),
                new ReportCard(mantles ? T("Udane wspięcia", "Mantles") :
                        T("Wejścia po linie", "Crew rope rides"),
                    (mantles ? rider.Climbs : rider.Rides).ToString(culture),
                    Detail(rider, rider.Climbs + rider.Ropes + rider.Rides > 0,
                        T("Osoby ", "Riders ") + rider.Riders.Count +
                        (crew ? "  ·  " + T("Liny ", "Ropes ") + rider.Ropes :
                            "\n" + T("Wspięcia ", "Mantles ") + rider.Climbs +
                            "  ·  " + T("Liny ", "Ropes ") + rider.Ropes)))
            };
            return page;

            string T(string pol, string eng)
            {
                return pl ? pol : eng;
            }

            // In the crew view this returns the top member by primary, then secondary. When the
            // member list is empty, it returns a blank result so the cards can still read fields.
            // In the member view it returns the selected member.
            ExpeditionResult Focus(
                Func<ExpeditionResult, float> primary,
                Func<ExpeditionResult, int> secondary)
            {
                return crew ?
                    members.OrderByDescending(primary)
                        .ThenByDescending(secondary).FirstOrDefault() ??
                    new ExpeditionResult() : members[person - 1];
            }

            // The leader's name goes above the detail only in the crew view and only when that
            // card has data.
            string Detail(ExpeditionResult row, bool active, string detail)
            {
                return crew && active ? row.Name + "\n" + detail : detail;
            }
        }
    }
}
