namespace IxviTix.Sync.Engine
{
    // The watched-state switches. MpToServer/ServerToMp are the user-visible switches (default
    // both on); UnwatchToMp is a separate internal switch, off by default.
    public sealed class SyncSwitches
    {
        public bool MpToServer { get; set; } = true;
        public bool ServerToMp { get; set; } = true;
        /// <summary>
        /// Unwatch changes are not pushed unless this is set explicitly.
        /// </summary>
        public bool UnwatchToMp { get; set; }
    }
}
