// Stand-in for the plug-in maker's shared economy code (Galtavo.Economy): the personal wallet HUD (text only).
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace Galtavo.Economy
{
    public class WalletHud : IDisposable
    {
        readonly Func<long, string> formatCents;
        readonly Func<string> payoutFormat;
        long payout;
        float payoutUntil;
        // Stand-in only: what the HUD shows ("" when hidden): the balance, and for 5 s after a payout a second line.
        public string Text { get; private set; } = "";

        public WalletHud(Func<long, string> formatCents, Func<string> payoutFormat) { this.formatCents = formatCents; this.payoutFormat = payoutFormat; }

        // Payouts within the 5 s window add up.
        public void RecordPayout(long cents)
        {
            if (cents <= 0) return;
            payout = Time.unscaledTime < payoutUntil ? payout + cents : cents;
            payoutUntil = Time.unscaledTime + 5f;
        }

        public void Update(PlayerControllerB local, long cents)
        {
            if (!local) { Text = ""; return; }
            Text = formatCents(cents);
            if (Time.unscaledTime < payoutUntil) Text += "\n" + string.Format(payoutFormat(), formatCents(payout));
        }

        public void Clear() { Text = ""; payout = 0; payoutUntil = 0; }
        public void Dispose() => Clear();
    }
}
