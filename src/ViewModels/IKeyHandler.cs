using System.Windows.Input;

namespace PosDesk.ViewModels
{
    /// <summary>
    /// Implemented by view-models that want raw key events from the host window.
    /// </summary>
    public interface IKeyHandler
    {
        /// <summary>
        /// Returns true when the key was consumed and should not go further.
        /// </summary>
        bool HandleKey(Key key, ModifierKeys mods);
    }
}
