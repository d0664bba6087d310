// Stand-in for the suite's billing state (MSAppNS.AppMode): plain, the user is on the free, unpaid mode;
// nothing here changes it.
using System;

namespace MSAppNS.AppMode
{
    public sealed class AppModeState
    {
        public AppModeState(bool isFree, bool isPremium)
        {
            IsFree = isFree;
            IsPremium = isPremium;
        }

        public bool IsFree { get; }

        public bool IsPremium { get; }
    }

    public sealed class ApplicationModeChangedEventArgs : EventArgs
    {
        public ApplicationModeChangedEventArgs(AppModeState oldMode, AppModeState newMode)
        {
            OldMode = oldMode;
            NewMode = newMode;
        }

        public AppModeState OldMode { get; }

        public AppModeState NewMode { get; }
    }

    public interface IApplicationMode
    {
        bool IsPremium { get; }

        bool CanUpgrade { get; }

        /// <summary>The one-off edition the user bought, empty when none.</summary>
        string OneOffEdition { get; }

        event EventHandler<ApplicationModeChangedEventArgs> ModeChanged;
    }

    public sealed class ApplicationMode : IApplicationMode
    {
        private readonly AppModeState mode = new(isFree: true, isPremium: false);

        public bool IsPremium => mode.IsPremium;

        public bool CanUpgrade => !mode.IsPremium;

        public string OneOffEdition => string.Empty;

        public event EventHandler<ApplicationModeChangedEventArgs> ModeChanged { add { } remove { } }
    }
}
