/*
 * Serializable save state for the gym, with per-player records held in a list, and constants
 * supplying the protocol number and radio defaults used when a snapshot is created.
 */
using System.Collections.Generic;

namespace CompanyGym;
[System.Serializable]
internal sealed class GymSnapshot
{
    internal const int CurrentProtocol=12;
    internal const int DefaultRadioPercent=90;
    internal const float DefaultRadioBase=.28f;
    public byte[] FinishedSets;public long Balance;public uint Epoch;public bool Placed,CheckingSite;
    public float PositionX,PositionY,PositionZ,Yaw;public int Track;
    public double TrackStart;public bool Fridge,LongVisit;public double PassSoldAt,CoffeeStarted,LastCupBreak;
    public List<GymSession> Sessions=new();public List<GymPlayerState> Players=new();
    public double ToiletStarted,ToiletLeaving,LastFlush;public ulong[] Coffee,Occupants;
    public double HandWashStarted;public ulong HandWasher=ulong.MaxValue;
    /// <summary>
    /// New snapshots are stamped with CurrentProtocol; a deserialized snapshot carries whatever
    /// value was stored.
    /// </summary>
    public int Protocol=CurrentProtocol;
    public int RadioPercent=DefaultRadioPercent;
    public float RadioBase=DefaultRadioBase;
}
[System.Serializable]
internal sealed class GymPlayerState
{
    public ulong Id;public int Level,Completed,Trips,Pass;public GymPerk Perk;
}
