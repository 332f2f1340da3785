// A small working replacement for S1API, written from the mod's calls: money and the clock, read from and done by the game.
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using GameClock = Il2CppScheduleOne.GameTime.TimeManager;

namespace S1API.Money
{
    public static class Money
    {
        private static MoneyManager M => NetworkSingleton<MoneyManager>.Instance ?? throw new InvalidOperationException("The game's money manager is not loaded.");

        public static float GetOnlineBalance() => M.onlineBalance;
        public static float GetCashBalance() => M.cashBalance;
        public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote) =>
            M.CreateOnlineTransaction(transactionName, unitAmount, quantity, transactionNote);
        public static void ChangeCashBalance(float change, bool visualizeChange, bool playCashSound) =>
            M.ChangeCashBalance(change, visualizeChange, playCashSound);
    }
}

namespace S1API.GameTime
{
    public static class TimeManager
    {
        private static GameClock T => NetworkSingleton<GameClock>.Instance ?? throw new InvalidOperationException("The game's clock is not loaded.");

        public static int CurrentTime => T.CurrentTime;
        public static bool IsNight => T.IsNight;
    }
}
