/*
 * Tracks one player's workout at a station as a timed state machine of sets, rests and attempts.
 * Begin sets the first start time. PressArrow checks each key against the set's arrow sequence.
 * Tick advances sets and rests as time passes and returns true once the workout ends.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace CompanyGym
{
    [Serializable]
    public sealed class GymSession
    {
        public int Station, Series;
        public int Attempt = 1;
        public uint Id;
        public ulong Player;
        public double Started;
        public int Steps, Inputs;
        public bool Coffee, Recovered, Mistake, Solved, Resting;
        /// <summary>
        /// Coffee shortens sets to 4 seconds unless the session is Recovered.
        /// </summary>
        public double SetSeconds => Coffee && !Recovered ? 4.0 : GymRules.SeriesSeconds;
        public int Tempo => Coffee ? 5 : (Recovered ? 3 : 1);
        internal double EntryGraceUntil { get; private set; }
        internal void Begin(double now)
        {
            // Half a second of grace before a normal first set opens; coffee or recovered sessions
            // start at once.
            EntryGraceUntil = now + 0.5;
            Started = Recovered || Coffee ? now : EntryGraceUntil;
        }
        public bool PressArrow(uint id, int attempt, int arrow, double now)
        {
            // Presses carrying an old Id or Attempt, or arriving outside the set window, are
            // ignored.
            if (Recovered || Id != id || Attempt != attempt || Resting || Solved
                || now < Started || now >= Started + SetSeconds || arrow < 8592 || arrow > 8595)
                return false;
            string pattern = GymRules.Sequence(Station, Series);
            Inputs++;
            Mistake = pattern[Steps] != arrow;
            // A wrong key restarts the sequence from its first arrow.
            Steps = Mistake ? 0 : Steps + 1;
            Solved = Steps == pattern.Length;
            return true;
        }
        public bool Tick(double now)
        {
            // A recovered session ends after one set length.
            if (Recovered) return now >= Started + SetSeconds;
            if (Resting)
            {
                // Once the rest ends, Attempt goes up so that presses sent for the previous
                // attempt are rejected.
                if (now >= Started) { Resting = false; Solved = false; Attempt++; Inputs = 0; }
                return false;
            }
            if (now < Started + SetSeconds) return false;
            if (Solved && ++Series == GymRules.SeriesCount) return true;
            Steps = 0; Mistake = false;
            if (Coffee && Solved)
            {
                // Coffee sets run back to back; adding SetSeconds keeps the schedule fixed instead
                // of resting.
                Started += SetSeconds;
                Solved = false; Attempt++; Inputs = 0;
                return false;
            }
            Resting = true; Started = now + GymRules.RestSeconds;
            return false;
        }
    }
}
