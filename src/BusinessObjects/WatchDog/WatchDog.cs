/*
 * Data exchanged with the Kiosk API about watchdog commands: each command's kind and status, the
 * count of waiting commands, and the version that a SendInfo command reports.
 */
namespace Garvifen.BusinessObjects.WatchDog
{
    public enum WatchDogCommandType
    {
        SendLogs,
        SendInfo
    }

    public enum WatchDogCommandStatus
    {
        New,
        Executed,
        Failed
    }

    public class WatchDogCommand
    {
        public long Id { get; set; }

        public WatchDogCommandType Type { get; set; }

        public WatchDogCommandStatus Status { get; set; }
    }

    public class WatchDogCommandCount
    {
        public int Count { get; set; }
    }

    public class WatchDogInfo
    {
        public string Version { get; set; }
    }
}
