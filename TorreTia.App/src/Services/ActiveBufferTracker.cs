using TorreTia.App.ViewModels;

namespace TorreTia.App.Services
{
    public static class ActiveBufferTracker
    {
        // The buffer that is currently selected in the UI
        public static BufferViewModel? Current { get; set; }

        // The buffer that is currently visible in the UI.
        public static BufferViewModel? VisibleCurrent { get; set; }

        public static BufferViewModel? CurrentVisibleOrSelected
        {
            get
            {
                // The visible buffer wins over the selected one; retired buffers are skipped,
                // giving null when neither is still open.
                if (VisibleCurrent is { IsRetired: false }) return VisibleCurrent;
                if (Current is { IsRetired: false }) return Current;
                return null;
            }
        }
    }
}
