namespace AnnoPro
{
    /// <summary>
    /// Tab indexes of the settings pane, in the order of its tabs (App.NavigateSettingsTo).
    /// </summary>
    public static class SettingsPage
    {
        public const int General = 0; // dimension settings
        public const int Spot = 1;
        public const int Railing = 2;
        public const int RoomFamilies = 3;
        public const int Batch = 4;
        public const int VGFilter = 5;
        public const int AIChat = 6;
    }
}
