// Stand-in for the InControl input library: an action set bound to an input device (none means mouse and keyboard).
namespace InControl
{
    /// <summary>A controller.</summary>
    public class InputDevice
    {
        /// <summary>Whether its fire trigger is held.</summary>
        public bool ShootHeld;
    }

    public abstract class PlayerActionSet
    {
        /// <summary>The device driving these actions; null means mouse and keyboard.</summary>
        public InputDevice Device { get; set; }
    }
}
