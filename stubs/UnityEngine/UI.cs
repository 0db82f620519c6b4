// Stand-in for the Unity engine's UI module: the Slider component with its fill Direction.
namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }
    }
}
